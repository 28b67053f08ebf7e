// Stand-in for the DecimalMath.DecimalEx package (not served here): the four functions the
// biquad designs call, computed in double precision (the coefficients are processed as double).
using System;

namespace DecimalMath
{
    public static class DecimalEx
    {
        public static decimal Sin(decimal x) => (decimal)Math.Sin((double)x);

        public static decimal Cos(decimal x) => (decimal)Math.Cos((double)x);

        public static decimal Sqrt(decimal x) => (decimal)Math.Sqrt((double)x);

        public static decimal Pow(decimal x, decimal y) => (decimal)Math.Pow((double)x, (double)y);
    }
}
