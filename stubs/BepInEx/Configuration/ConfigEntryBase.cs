// Stand-in for BepInEx's configuration API (ConfigEntryBase), written for this plugin.

using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            // A null configFile is accepted here, and OnSettingChanged then does nothing; BepInEx
            // throws ArgumentNullException instead.
            ConfigFile = configFile;
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;

            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("AcceptableValues are for type " + Description.AcceptableValues.ValueType.Name + " but the setting is of type " + settingType.Name);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Could not read value \"" + value + "\" for setting " + Definition + " (" + SettingType.Name + "), keeping current value: " + e.Message);
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile?.OnSettingChanged(sender, this);
        }
    }
}
