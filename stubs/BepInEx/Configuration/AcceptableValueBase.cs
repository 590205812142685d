// Stand-in for BepInEx's configuration API (AcceptableValueBase), written for this plugin.

using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Base rule that clamps and checks a setting's value.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType ?? throw new ArgumentNullException(nameof(valueType));
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }
}
