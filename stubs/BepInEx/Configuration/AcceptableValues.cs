// Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange<T>: a setting's allowed range, which clamps values.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest accepted value to <paramref name="value"/>.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlText.Write(MinValue, typeof(T)) + " to " + TomlText.Write(MaxValue, typeof(T));
    }
}
