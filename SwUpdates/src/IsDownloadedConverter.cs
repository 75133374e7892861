/*
 * Multi-binding converter that yields true only when the first bound value's text parses as
 * boolean true and the second is a SwUpdate with a non-null DataId whose package file exists. A
 * null array or fewer than two values yields false.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PrivotixXmlData;

namespace SwUpdates
{
    public class IsDownloadedConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) {
                return false;
            }
            bool downloadedComplete = false;
            // Parsing the string form accepts both a boxed bool and text such as "True".
            if (!bool.TryParse(values[0].ToString(), out downloadedComplete) || !downloadedComplete) {
                return false;
            }
            SwUpdate pkg = values[1] as SwUpdate;
            if (pkg == null || pkg.DataId == null) {
                return false;
            }
            return SwUpdatesPlugin.DoesPackageFileExist(pkg);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
