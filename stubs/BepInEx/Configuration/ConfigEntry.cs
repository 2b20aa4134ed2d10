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

        /// <summary>The value as an object.</summary>
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>The value the way the .cfg file writes it.</summary>
        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value (clamped, not saved) from .cfg text; text that does not parse leaves it alone.</summary>
        internal bool TryLoad(string text, out string error)
        {
            try
            {
                SetClamped(TomlText.Read(text, SettingType));
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Sets the value, clamped by the description's acceptable values; true when it changed.</summary>
        private protected abstract bool SetClamped(object value);

        private protected object Clamp(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            SetClamped(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                if (SetClamped(value) && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue => _value;

        private protected override bool SetClamped(object value)
        {
            T clamped = (T)Clamp(value);
            if (Equals(_value, clamped)) return false;
            _value = clamped;
            return true;
        }
    }
}
