/*
 * Keeps named value slots, or pins. Each pin holds a current value, its default value and its data
 * type. Values stored through the indexer that are not already pins are wrapped in a new Pin<T> of
 * the value's runtime type by reflection. Add uses the static type instead. Typed Get and Set go
 * through the indexer and cast the stored value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Syvidor.Daltavia.Stubble
{
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public class Pins : IEnumerable<KeyValuePair<string, Pin>>
    {
        readonly Dictionary<string, Pin> _pins = new Dictionary<string, Pin>();

        /// <summary>
        /// The getter turns a missing name into an ArgumentException that names the pin.
        /// </summary>
        public object this[string name]
        {
            get
            {
                try
                {
                    return _pins[name];
                }
                catch (KeyNotFoundException ex)
                {
                    throw new ArgumentException($"The pin '{name}' cannot be found.", ex);
                }
            }
            // A Pin is stored as it is. Any other value replaces the entry with a new pin whose
            // default is that value, for example 5 becomes Pin<int>(5). A null value throws,
            // because GetType is called on it.
            set => _pins[name] = value as Pin ?? Reflection.CreateInstanceOf<Pin>().WithBaseType(typeof(Pin<>)).WithCreationArguments(value).WithGenericTypes(value.GetType()).Value;
        }

        /// <summary>
        /// Overwrites an existing pin of the same name; the pin type comes from the compile-time
        /// TValue, not the value's runtime type.
        /// </summary>
        public void Add<TValue>(string name, TValue defaultValue) => _pins[name] = defaultValue as Pin ?? new Pin<TValue>(defaultValue);
        public bool ContainsKey(string key) => _pins.ContainsKey(key);
        /// <summary>
        /// Throws InvalidCastException when the stored value is not a TValue.
        /// </summary>
        public TValue Get<TValue>(string name) => (TValue) ((Pin) this[name]).Value;
        /// <summary>
        /// The value is stored without a type check, so a mismatched value only fails later, when
        /// the typed Value getter casts it.
        /// </summary>
        public void Set<TValue>(string name, TValue value) => ((Pin) this[name]).Value = value;
        public IEnumerator<KeyValuePair<string, Pin>> GetEnumerator() => _pins.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ComVisible(false)]
    public abstract class Pin
    {
        /// <summary>
        /// The current value starts equal to the default.
        /// </summary>
        protected Pin(object defaultValue, Type dataType)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
            DataType = dataType;
        }

        public object DefaultValue { get; }

        public object Value { get; set; }

        public Type DataType { get; }
    }

    [DebuggerDisplay("{GetDisplayValue()}")]
    [ComVisible(false)]
    public class Pin<TValue> : Pin
    {
        public Pin(TValue defaultValue) : base(defaultValue, typeof(TValue))
        {
        }

        /// <summary>
        /// Hides the base members with typed views that cast the same stored objects.
        /// </summary>
        public new TValue DefaultValue => (TValue) base.DefaultValue;

        public new TValue Value
        {
            get => (TValue) base.Value;
            set => base.Value = value;
        }

        /// <summary>
        /// Used by the DebuggerDisplay attribute to show the current value next to the default.
        /// </summary>
        private string GetDisplayValue() => $"{Value} (default: {DefaultValue})";
    }
}
