// Stand-in for BepInEx's configuration API (AcceptableValueRange), written for this plugin.

using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Inclusive range rule: Clamp returns the nearer bound for an out-of-range value, IsValid
    /// rejects values of another type, and the description prints both bounds.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null)
                throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null)
                throw new ArgumentNullException(nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue must not be lower than minValue", nameof(maxValue));

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T typed = (T)value;
            if (MinValue.CompareTo(typed) > 0)
                return MinValue;
            if (MaxValue.CompareTo(typed) < 0)
                return MaxValue;
            return typed;
        }

        public override bool IsValid(object value)
        {
            if (!(value is T typed))
                return false;
            return MinValue.CompareTo(typed) <= 0 && MaxValue.CompareTo(typed) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From "
                + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to "
                + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }
}
