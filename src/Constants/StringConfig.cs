using System.Globalization;

namespace BusinessLayer.Snapshots.Constants
{
    public static class StringConfig
    {
        /// <summary>
        /// The culture that snapshot dates and numbers are written and read in.
        /// </summary>
        public static readonly CultureInfo FormattingCulture = CultureInfo.InvariantCulture;
    }
}
