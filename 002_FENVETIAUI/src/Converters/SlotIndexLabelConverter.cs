using System;
using System.Globalization;
using System.Windows.Data;

namespace FENVETIA.UI.Converters
{
    /// <summary>
    /// Slot index to the label its grid button shows: 0-9 as the digit, 10 on as a letter
    /// (10 → "A", 35 → "Z"), the same rule as GridButton.SlotIndex. Anything that is not an int
    /// returns null, so callers fall back to the item's own text.
    /// </summary>
    public sealed class SlotIndexLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not int idx) return null;
            return idx < 10 ? idx.ToString(CultureInfo.InvariantCulture) : ((char)('A' + (idx - 10))).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
