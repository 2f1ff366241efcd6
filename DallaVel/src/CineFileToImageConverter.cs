/*
 * Turns a cine file name into an image source for a binding. "none" maps to a placeholder bitmap,
 * and any other string passes through unchanged for WPF to load as a path. A non-string value
 * yields UnsetValue. Conversion back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;


namespace DallaVel
{
    class CineFileToImageConverter : IValueConverter
    {
        public ResourceDictionary ImageResources { set; get; }
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {

            string cineFileName = value as string;
            if (cineFileName == null)
            {
                return DependencyProperty.UnsetValue;
            }

            switch (cineFileName)
            {
                case "none":
                    return ImageResources["none"] as BitmapImage;
                 default: 
                    // Returned as a string, so the target's type converter must resolve it.
                    return cineFileName;

            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
