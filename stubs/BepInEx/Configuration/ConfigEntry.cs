// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting; setting Value clamps it and may save the file.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it clamps and may save like Value does.</summary>
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        /// <summary>The value the way the .cfg file writes it.</summary>
        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from .cfg text; text that does not parse leaves the value alone.</summary>
        internal bool TrySetSerializedValue(string text, out string error)
        {
            try
            {
                BoxedValue = TomlText.Read(text, SettingType);
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                error = ex.Message;
                return false;
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public new T DefaultValue => (T)base.DefaultValue;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
