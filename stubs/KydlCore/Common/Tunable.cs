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
            Section = section;
            Key = key;
            Min = min;
            Max = max;
            Description = description;
            Default = Clamp(defaultValue);
            _value = Default;
        }

        public string Section { get; }
        public string Key { get; }
        public T Default { get; }
        public T Min { get; }
        public T Max { get; }
        public string Description { get; }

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

        public override string ToString() => Section + "." + Key + " = " + _value;
    }
}
