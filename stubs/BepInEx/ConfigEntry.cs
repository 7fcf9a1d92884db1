// Stand-in for the mod loader's config entries, descriptions and acceptable values (BepInEx.Configuration).
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key, Type type, ConfigDescription description)
        {
            Section = section;
            Key = key;
            SettingType = type;
            Description = description;
        }

        public string GetSerializedValue()
            => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

        public void SetSerializedValue(string text)
        {
            try
            {
                // Only format, argument and overflow errors are swallowed here, silently. BepInEx
                // catches any exception from the conversion and logs a warning.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), description)
        {
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Only the entry's own SettingChanged is raised here. BepInEx also raises the
                // ConfigFile's SettingChanged and saves the file when SaveOnConfigSet is on.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("no acceptable values");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => value is T t && AcceptableValues.Contains(t) ? value : AcceptableValues[0];
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
