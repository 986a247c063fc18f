/*
 * Three metadata value converters that reshape raw property values: one parses a disc number from
 * text, one reports which date key supplied an item's creation time, and one turns a dimension
 * into a WPF size.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;

namespace Ellemex.Framework.MediaLibrary
{
    internal class DiskNumberConverter : IMetadataValueConverter
    {
        #region IMetadataValueConverter Members

        public object Convert(object value)
        {
            Int32 result = 0;

            // MP3: with reader-MF as value-type is VT_BSTR, eg. 3, 7/9
            string disk = value as string;
            // Values that are not strings, or are empty, skip parsing and return 0; only the first
            // run of digits counts, so "7/9" gives 7 and text without digits gives 0.
            if (!string.IsNullOrEmpty(disk))
            {
                Regex reg = new Regex(@"(\d+)");
                Match match = reg.Match(disk);

                // A digit run too large for Int32 fails TryParse, which logs a warning and leaves
                // result at 0.
                if (match.Success
                    && !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    Logger.Warn("Invalid DiscNumber: " + disk);
                }
            }

            return result;
        }

        #endregion


    }

    internal class TakenTimeSourceConverter : IMetadataValueConverterWithKey
    {
        #region IMetadataValueConverter Members

        public object Convert(object value)
        {
            // Without a key the source cannot be told, so the single-argument form reports None.
            return ItemCreateTimeSource.None;
        }

        #endregion

        #region IMetadataValueConverterWithKey Members

        public object Convert(object value, IPropertyKey key)
        {
            ItemCreateTimeSource takenTimeSource = ItemCreateTimeSource.None;

            if (key != null)
            {
                // A null key, or any key not listed below, leaves the source at None.
                switch ((int)key.Key)
                {
                    case (int)PredefinedPropertyKey.GeneralItemDate:
                        takenTimeSource = ItemCreateTimeSource.ExifDateTimeOriginal;
                        break;

                    case (int)PredefinedPropertyKey.MediaDateTaken:
                        takenTimeSource = ItemCreateTimeSource.ExifDateTime;
                        break;

                    case (int)ExtendedPropertyKey.MediaDateEncoded:
                        takenTimeSource = ItemCreateTimeSource.MP4CreationTime;
                        break;
                }
            }

            return takenTimeSource;
        }

        #endregion
    }

    internal class DimensionToSizeConverter : IMetadataValueConverter
    {
        #region IMetadataValueConverter Members

        public object Convert(object value)
        {
            // The cast fails for any value that is not a Dimension; width and height pass through
            // unchanged.
            Dimension dimension = (Dimension)value;
            return new System.Windows.Size(dimension.Width, dimension.Height);
        }

        #endregion
    }
}
