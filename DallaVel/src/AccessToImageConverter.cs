/*
 * One-way converter that maps a string key to a bitmap in ImageResources, falling back to the
 * "right femoral" entry when the key is absent.
 */
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System;
using System.Windows;

namespace DallaVel
{
  public class AccessToImageConverter : IValueConverter
  {
    public ResourceDictionary ImageResources { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      string path = value as string;
      // ImageResources must be assigned before any binding uses this converter.
      if (ImageResources.Contains(path))
        return ImageResources[path] as BitmapImage;
      else
        return ImageResources["right femoral"] as BitmapImage;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return null;
    }
  }
}
