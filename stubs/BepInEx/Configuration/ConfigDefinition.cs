// Stand-in for BepInEx's configuration API (ConfigDefinition), written for this plugin.

using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // BepInEx also rejects section and key names holding '=', '[' or ']' or starting or
            // ending with whitespace; this stub only checks for null.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            if (other is null)
                return false;
            return string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            return HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right)
        {
            if (left is null)
                return right is null;
            return left.Equals(right);
        }

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;
    }
}
