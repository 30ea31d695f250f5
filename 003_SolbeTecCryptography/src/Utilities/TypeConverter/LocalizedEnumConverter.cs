/*
 * Converts enum values to and from display texts stored in the EnumStrings resources under the key
 * "{enum type name}_{member name}", falling back to the member name when no text exists. The
 * static helpers go through TypeDescriptor, so they reach this converter only for enum types that
 * have it registered. Parsing accepts either a member name or a localized text for the given
 * culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using SolbeTec.Cryptography;

namespace SolbeTec.Cryptography.Utilities.TypeConverter
{
    public class LocalizedEnumConverter : EnumConverter
    {
        /// <summary>
        /// The enum type given to the constructor; ConvertFrom uses it to list the members and
        /// build the resource keys.
        /// </summary>
        private Type _type;

        public LocalizedEnumConverter(Type type)
            : base(type)
        {
            _type = type;
        }

        public static string GetString(object enumValue)
        {
            return TypeDescriptor
                .GetConverter(enumValue)
                .ConvertToString(enumValue);
        }

        public static string GetString(Type enumType, object enumValue)
        {
            return TypeDescriptor
                .GetConverter(enumType)
                .ConvertToString(enumValue);
        }

        /// <summary>
        /// The texts come in the order that Enum.GetValues returns the members.
        /// </summary>
        public static string[] GetStrings(Type enumType) 
        {
            Array values = System.Enum.GetValues(enumType);
            string[] descriptions = new string[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                descriptions[i] = TypeDescriptor.GetConverter(enumType).ConvertToString(values.GetValue(i));
            }

            return descriptions;
        }

        public static object GetValueFromString(object enumValue, string localizedString)
        {
            return TypeDescriptor
                .GetConverter(enumValue)
                .ConvertFromString(localizedString);
        }

        public static object GetValueFromString(Type enumType, string localizedString)
        {
            return TypeDescriptor
                .GetConverter(enumType)
                .ConvertFromString(localizedString);
        }

        /// <summary>
        /// Throws a plain Exception when the converted value is not a T, including when the
        /// conversion yields null.
        /// </summary>
        public static T GetValueFromString<T>(string localizedString)
        {
            object result;
            if ((result = TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(localizedString)) is T)
            {
                return (T)result;
            }

            throw new Exception();
        }

        public override Boolean CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override Boolean CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Example: EncryptionStatus.Decrypted looks up "EncryptionStatus_Decrypted", and a missing
        /// or empty text returns "Decrypted". value must not be null, as its type name builds the
        /// key.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                string result = base.ConvertTo(context, culture, value, typeof(string)).ToString();
                string resourceKey = $"{value.GetType().Name}_{result}";
                string localizedString = EnumStrings.ResourceManager.GetString(resourceKey, culture);

                return string.IsNullOrEmpty(localizedString) ? result : localizedString;
            }
            
            return base.ConvertTo(context, culture, value, destinationType);
        }
        
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string && _type.IsEnum)
            {
                // Enum.IsDefined with a string compares member names exactly, including case.
                if (System.Enum.IsDefined(_type, value))
                {
                    return System.Enum.Parse(_type, value.ToString());
                }
                else
                {
                    string sourceValue = (string)value;

                    // The public static fields of an enum type are its members. GetValue ignores
                    // its argument for static fields and returns the member value, whose name
                    // forms the key.
                    var fields = _type.GetFields(BindingFlags.Static | BindingFlags.Public);
                    foreach (FieldInfo field in fields)
                    {
                        var resourceKey = $"{_type.Name}_{field.GetValue(field)}";
                        // The first member whose localized text equals the input exactly wins; if
                        // none does, the string goes on to the base EnumConverter.
                        if (sourceValue.Equals(EnumStrings.ResourceManager.GetString(resourceKey, culture)))
                        {
                            return field.GetValue(field);
                        }
                    }
                }
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
