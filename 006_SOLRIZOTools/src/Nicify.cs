/*
 * Formats a frequency as a short string with a G, M or k suffix, showing fewer decimals as the
 * value grows within each thousand so the digit count stays roughly constant.
 */
namespace SOLRIZO.Tools
{
    public static class Nicify
    {
        public static string NicifyHz(double val)
        {
            return NicifyHz(val, 3);
        }

        public static string NicifyHz(double val, int precision)
        {
            string digits = "1";
            string digmin = "2";
            string digmax = "3";
            // Precision 0, 1 and 3 set the decimal counts; any other precision keeps the defaults,
            // which match 3.
            if (precision == 0) { digits = "0"; digmin = "0"; digmax = "1"; }
            if (precision == 1) { digits = "0"; digmin = "1"; digmax = "2"; }
            if (precision == 3) { digits = "1"; digmin = "2"; digmax = "3"; }

            // With precision 3, 4700 takes the 1000 branch and prints 4.70k, while 15000 prints
            // 15.0k.
            if (val >= 1000000000) { return System.String.Format("{0:F" + digmax + "}G", val / 1000000000); }
            else if (val >= 100000000) { return System.String.Format("{0:F" + digits + "}M", val / 1000000); }
            else if (val >= 10000000) { return System.String.Format("{0:F" + digits + "}M", val / 1000000); }
            else if (val >= 1000000) { return System.String.Format("{0:F" + digmin + "}M", val / 1000000); }
            else if (val >= 100000) { return System.String.Format("{0:F" + digits + "}k", val / 1000); }
            else if (val >= 10000) { return System.String.Format("{0:F" + digits + "}k", val / 1000); }
            else if (val >= 1000) { return System.String.Format("{0:F" + digmin + "}k", val / 1000); }
            else if (val >= 100) { return System.String.Format("{0:F" + digits + "}", val); }
            else if (val >= 10) { return System.String.Format("{0:F" + digmin + "}", val); }
            else if (val >= 1) { return System.String.Format("{0:F" + digmax + "}", val); }
            // Values below 1, negatives included, fall through to here with the smallest decimal
            // count, so 0.5 prints as 0.5.
            return System.String.Format("{0:F" + digits + "}", val);
        }


    }
}
