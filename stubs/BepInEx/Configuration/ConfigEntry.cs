// Stand-in for BepInEx's configuration API (ConfigEntry<T>), written for this plugin.

using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>
        /// This stub raises this event itself, with the entry as sender and empty args; BepInEx
        /// forwards the file's SettingChanged with SettingChangedEventArgs.
        /// </summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                lock (ConfigFile.SyncRoot)
                {
                    T clamped = ClampValue(value);
                    if (EqualityComparer<T>.Default.Equals(_value, clamped))
                        return;

                    _value = clamped;

                    try
                    {
                        SettingChanged?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception e)
                    {
                        ConfigFile.Log.LogError("A SettingChanged handler for " + Definition + " threw: " + e);
                    }

                    OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
