using BepInEx.Configuration;

namespace BrasaVo.Core
{
    public static class Settings
    {
        /// <summary>
        /// Wraps a plugin's config entry as a setting.
        /// </summary>
        public static Setting<T> Register<T>(string pluginName, ConfigEntry<T> entry)
        {
            return new Setting<T>(entry);
        }
    }

    public class Setting<T>
    {
        private readonly ConfigEntry<T> _entry;

        public Setting(ConfigEntry<T> entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// Read from the entry each time, so a changed setting takes effect at once.
        /// </summary>
        public T Value { get { return _entry.Value; } }
    }
}
