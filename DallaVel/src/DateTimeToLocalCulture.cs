/*
 * One-way converter that formats a DateTime with the thread's current culture rather than the
 * binding's culture argument.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DallaVel
{
  public class DateTimeToLocalCulture : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Any non-DateTime value throws here.
      DateTime d = (DateTime)value;

      return d.ToString(CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }
  }
}
