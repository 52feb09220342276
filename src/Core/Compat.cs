namespace BrasaVo.Core
{
    public static class Compat
    {
        /// <summary>
        /// Claims a ZDO for this peer unless another peer owns it. True when this peer owns it
        /// now.
        /// </summary>
        public static bool TakeOwnership(ZDO zdo)
        {
            if (zdo.IsOwner())
                return true;

            if (zdo.HasOwner())
                return false;

            zdo.SetOwner(ZNet.instance.GetUID());
            return true;
        }
    }
}
