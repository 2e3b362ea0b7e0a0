/*
 * Maps a bool or nullable bool to Visible or Collapsed and back, inverting the result when an
 * optional string parameter parses as true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelveLix.LicenseServer.AddLicense
{
  [ValueConversion(typeof(bool), typeof(Visibility))]
  public sealed class BooleanToVisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      bool isVisible = false;

      // Any other value, null included, counts as false and so gives Collapsed unless inverted.
      if (value is bool)
      {
        isVisible = (bool)value;
      }
      else if (value is bool?)
      {
        bool? tmp = (bool?)value;
        isVisible = tmp.GetValueOrDefault();
      }

      if (parameter != null)
      {
        // The parameter must be a string reading True or False, in any letter case; anything else
        // throws.
        if (bool.Parse((string)parameter))
        {
          isVisible = !isVisible;
        }
      }
      if (isVisible)
        return Visibility.Visible;
      else
        return Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Hidden converts back to false, the same as Collapsed.
      bool result = value is Visibility && (Visibility)value == Visibility.Visible;

      if (parameter != null)
        if (bool.Parse(parameter.ToString()))
          result = !result;

      return result;
    }
  }
}
