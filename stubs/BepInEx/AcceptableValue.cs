// Stand-in for BepInEx's AcceptableValueBase, AcceptableValueRange<T> and AcceptableValueList<T>
// (BepInEx loader, not available here): the values a setting takes, which its entry holds it to.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>The values a setting may hold.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>The nearest value the setting may hold.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The line written under the description in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from a least to a greatest.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The greatest value is below the least.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
        }
    }

    /// <summary>One of a list of values; anything else falls back to the first.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("The list of values is empty.");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(a => a.Equals(v));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigText.Write(a, typeof(T))));
        }
    }
}
