// Replacement of the core library (KydlCore), written from the mod's calls: an in-code tuning value
// with a default and a range; setting it keeps it inside the range, Reset puts the default back.
using System;
using System.Collections.Generic;

namespace KydlCore.Common
{
    public class Tunable<T> where T : IComparable<T>
    {
        private T _value;

        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
        {
            Min = min;
            Max = max;
            Default = Clamp(defaultValue);
            _value = Default;
        }

        public T Default { get; }
        public T Min { get; }
        public T Max { get; }

        public T Value
        {
            get => _value;
            set => _value = Clamp(value);
        }

        public void Reset() => _value = Default;

        private T Clamp(T v)
        {
            if (Comparer<T>.Default.Compare(v, Min) < 0) return Min;
            if (Comparer<T>.Default.Compare(v, Max) > 0) return Max;
            return v;
        }
    }
}
