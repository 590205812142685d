/*
 * Three nullable hint fields, each left null when a setting doesn't set it.
 */
namespace AshlandsDvergrMod {
    class ConfigurationManagerAttributes {
        public int? Order;
        public bool? Browsable;
        public bool? ReadOnly;
    }
}
