/*
 * Provides WPF binding helpers for the client views. Three one-way value converters map
 * SignatureStatus and EncryptionStatus values to a flag or a brush. A template selector picks a
 * DataTemplate by the resource key stored in the SelectedIndicator setting. Each ConvertBack
 * ignores its input and returns NotSet.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SolbeTec.Client.Properties;
using SolbeTec.Cryptography;

namespace SolbeTec.Client.Controls
{
    [ValueConversion(typeof(SignatureStatus), typeof(bool))]
    public class StateConverter : IValueConverter
    {
        /// <summary>
        /// Returns true only for Empty or Ignored. Null and every other status give false, and a
        /// value that is not a SignatureStatus makes the cast throw.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            SignatureStatus val = (SignatureStatus)value;
            if (val == SignatureStatus.Empty || val == SignatureStatus.Ignored)
            {
                return true;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SignatureStatus.NotSet;
        }
    }

    [ValueConversion(typeof(SignatureStatus), typeof(Color))]
    public class SignatureStatusColorConverter : IValueConverter
    {
        /// <summary>
        /// Returns Brush objects. Null gives Red, Empty and NotImplemented give Yellow, and Ignored
        /// gives GreenYellow. Every other status, NotSet included, falls to OrangeRed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Brushes.Red;
            }

            SignatureStatus val = (SignatureStatus)value;
            
            switch (val)
            {
                case SignatureStatus.Empty:
                case SignatureStatus.NotImplemented:
                    return Brushes.Yellow;
                case SignatureStatus.Ignored:
                    return Brushes.GreenYellow;
                default:
                    return Brushes.OrangeRed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SignatureStatus.NotSet;
        }
    }

    [ValueConversion(typeof(EncryptionStatus), typeof(Color))]
    public class EncryptionStatusColorConverter : IValueConverter
    {
        /// <summary>
        /// Uses the same colour mapping as SignatureStatusColorConverter, applied to
        /// EncryptionStatus. For example, Ignored yields GreenYellow and NotSet yields OrangeRed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Brushes.Red;
            }

            EncryptionStatus val = (EncryptionStatus)value;

            switch (val)
            {
                case EncryptionStatus.Empty:
                case EncryptionStatus.NotImplemented:
                    return Brushes.Yellow;
                case EncryptionStatus.Ignored:
                    return Brushes.GreenYellow;
                default:
                    return Brushes.OrangeRed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return EncryptionStatus.NotSet;
        }
    }

    public class IndicatorItemDataTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        /// <summary>
        /// Looks up the resource named by Settings.Default.SelectedIndicator, searching upward from
        /// the container. It falls back to the base selection when the container is not a
        /// FrameworkElement or the key does not name a DataTemplate.
        /// </summary>
        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            System.Windows.FrameworkElement element = container as System.Windows.FrameworkElement;  
            if (element != null)
            {
                System.Windows.DataTemplate template = element.TryFindResource(Settings.Default.SelectedIndicator) as System.Windows.DataTemplate;
                if (template != null)
                {
                    return template;
                }
            }

            return base.SelectTemplate(item, container);
        }
    }
}
