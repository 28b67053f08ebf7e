/*
 * Builds lookup tables of values that can be made from one or two parts taken from a fixed list of
 * 36 base values. It can then find the closest combination for a given part value, or draw a
 * random table value. The static constructor fills DB under the keys "R", "L" and "C", then copies
 * the values into DBR, DBL and DBC, which Randomize indexes using the cached lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIZO.Tools
{
    public static class ComponentsDB
    {
        /// <summary>
        /// Set to true only as the last step of the static constructor, after every table and
        /// length has been filled.
        /// </summary>
        public static bool isInitialized = false;
        /// <summary>
        /// One table entry: Value is the combined value in table units, Expression is the printable
        /// form with "|" or "+" between two parts, Cost is the sum of the part values and Count is
        /// the number of parts.
        /// </summary>
        public class ComponentExpression
        {
            public double Value;
            public string Expression;
            public double Cost;
            public int Count;
        }

        public static Dictionary<string, List<ComponentExpression>> DB = new Dictionary<string, List<ComponentExpression>>();

        public static double[] DBR;
        public static double[] DBC;
        public static double[] DBL;

        public static int DBR_L;
        public static int DBC_L;
        public static int DBL_L;

        static Random R = new Random();

        /// <summary>
        /// Lazily yields the first element seen for each key in source order, so earlier entries
        /// win over later ones that share a key.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
        this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (var element in source)
            {

                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// Gets the expression for component of given designator with given value
        /// </summary>
        public static string GetExpression(string designator, string value)
        {
            double R;
            string expression = "";
            if (double.TryParse(  FriendlyValue.Parse(value), out R)) { 
                if (DB.ContainsKey(designator[0].ToString())) {
                    // DB stores C and L values scaled up by 1e6 and 1000, so a parsed 4.7e-6 for
                    // C1 becomes 4.7 before the search.
                    if (designator.StartsWith("C")) R *= 1000000;
                    if (designator.StartsWith("L")) R *= 1000;

                    // Keeps entries within 1% relative error and sorts them closest first; for R
                    // at 4.7, the single 4.7 has zero error and is chosen.
                    var V = DB[designator[0].ToString()].Where(a => Math.Abs(a.Value - R) / a.Value < 0.01).OrderBy(a => Math.Abs(a.Value - R) / a.Value).ToList();

                    if (V.Count() > 0) {
                        expression = V.First().Expression;
                    }
                }
            }
            // Empty when the value does not parse, the first letter has no table, or no entry lies
            // within 1%.
            return expression;
        }

        /// <summary>
        /// Picks a uniformly random value from the R, L or C array; any other letter gives 0.
        /// </summary>
        public static double Randomize(char D)
        {
            if (D == 'R') return DBR[R.Next(DBR_L)];
            if (D == 'L') return DBL[R.Next(DBL_L)];
            if (D == 'C') return DBC[R.Next(DBC_L)];
            return 0;
        }

        static ComponentsDB ()
        {
            if (DB.Count > 0) return;
            // The twelve digits become 1.0 to 8.2; multiplied by 1, 10 and 100 and divided by 10,
            // DBBase runs from 0.1 to 82 in 36 values.
            var DV = "10,12,15,18,22,27,33,39,47,56,68,82".Split(',').Select(a => double.Parse(a) / 10).ToArray();
            var DM = new double[] { 1, 10, 100 };

            // R and C entries are deduplicated by value rounded to two decimals, and singles come
            // first in each union, so a single part is kept over a pair with the same rounded
            // value; L holds only singles.
            double[] DBBase = (from v in DV
                               join m in DM on 1 equals 1
                               select (v * m) / 10).ToArray();

            //Select every value in the given didgit range multiplied by every multiplier
            var A = from d in DBBase
                    select new ComponentExpression { Value = (d), Expression = String.Format("{0:0.##}", d), Cost =  d, Count = 1 };

            //Perform a combination selection of two components - parallel
            var B = from d in DBBase
                    join d1 in DBBase on 1 equals 1
                    select new ComponentExpression { Value = (d * d1) / (d + d1), Expression = String.Format("{0:0.##}", d) + "|" + String.Format("{0:0.##}", d1), Cost = ( d + d1 ) , Count = 2 };

            //Perform a combination selection of two components - series
            var C = from d in DBBase
                    join d1 in DBBase on 1 equals 1
                    select new ComponentExpression { Value = (d + d1) , Expression = String.Format("{0:0.##}", d) + "+" + String.Format("{0:0.##}", d1), Cost =  ( d + d1 ), Count = 2 };

            //Perform a combination selection of two capacitors - parallel
            var D = from d in DBBase
                    join d1 in DBBase on 1 equals 1
                    select new ComponentExpression { Value = (d + d1), Expression = String.Format("{0:0.##}", d) + "|" + String.Format("{0:0.##}", d1), Cost =  ( d + d1 ), Count = 2 };

            //Perform a combination selection of two capacitors - series
            var E = from d in DBBase
                    join d1 in DBBase on 1 equals 1
                    select new ComponentExpression { Value = (d * d1) / (d + d1), Expression = String.Format("{0:0.##}", d) + "+" + String.Format("{0:0.##}", d1), Cost =  ( d + d1 ), Count = 2 };

            //Build R database
            DB.Add("R", A.Union(C).Union(B).ToList().DistinctBy(a=> String.Format("{0:0.##}", a.Value)).ToList() );

            //Build L database
            DB.Add("L", (new List<ComponentExpression>(A)).ToList());

            //Build C database
            DB.Add("C", (new List<ComponentExpression>(A.Union(D))).ToList().DistinctBy(a=> String.Format("{0:0.##}", a.Value)).ToList());

            

            //Store final DBs into arrays
            DBR = (from a in DB["R"] select a.Value).ToArray();
            // Undoes the table scaling, so an entry of 4.7 in DB["C"] is returned by Randomize as
            // 4.7e-6.
            DBL = (from a in DB["L"] select a.Value / 1000).ToArray();
            DBC = (from a in DB["C"] select a.Value / 1000000).ToArray();

            DBR_L = DBR.Length;
            DBL_L = DBL.Length;
            DBC_L = DBC.Length;

            isInitialized = true;
        }
    }
}
