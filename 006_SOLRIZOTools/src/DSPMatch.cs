/*
 * Identifies a digital biquad by searching for the filter class and the dB, frequency and Q
 * settings whose coefficients best reproduce it. BiquadFindType evaluates the target's magnitude
 * response and lets ResponseAnalyzer mark its start and stop, extrema, -3/-6 dB crossings and
 * midpoint crossings. It turns the counts of those points into seed guesses. SeqGen builds
 * parameter grids around each seed, and FindFast scores every combination on the grid, keeping the
 * lowest rank. FindMatch then runs twenty refinement rounds that re-grid around the best matches
 * with a shrinking width, and returns the overall winner with a text report. A second
 * FindMatch/FindFast pair instead scores candidates by their magnitude distance from a
 * TransferFunction.
 */
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOLRIZO.Tools;
using SOLRIZO.Tools.Filters;
using static SOLRIZO.Tools.Filters.DigiBiquadFilters;

namespace SOLRIZO.Tools
{
    /// <summary>
    /// Holds the sample rate and one filter object per matchable class; every search method reads
    /// both, so construct it with the rate used for the target coefficients.
    /// </summary>
    public class DSPMatch
    {
        /// <summary>
        /// Only TransferFunction changes behaviour, in SeqGen, where it enables the -6..6 dB PEQ
        /// sweep on a first run with no dB seed; the biquad search always passes Biquad.
        /// </summary>
        public enum MatchMode { Biquad = 1, TransferFunction = 2 }

        /// <summary>
        /// Scans a magnitude curve once for threshold crossings and extrema, then again for
        /// crossings of the level halfway between its absolute max and min. It stores every feature
        /// as a ResponsePoint, plus per-type counts that BiquadFindType uses to classify the
        /// filter.
        /// </summary>
        public class ResponseAnalyzer
        {
            /// <summary>
            /// Values run from 1 to 11, so each fits in one hex digit in Hash.
            /// </summary>
            public enum PointType { Start = 1, Stop = 2, LocalMax = 3, LocalMin = 4, AbsMax = 5, AbsMin = 6, P3dB = 7, P6dB = 8, MidPoint = 9, StartAtZero = 10, StopAtZero = 11 }
            /// <summary>
            /// One detected feature: its kind, grid index, frequency and level.
            /// </summary>
            public class ResponsePoint
            {
                public PointType PType;
                /// <summary>
                /// Index into the mag and F arrays; -1 appears only on the initial AbsMax/AbsMin
                /// placeholders, which are never stored.
                /// </summary>
                public int Pos;
                public double F;
                public double dB;
            }

            /// <summary>
            /// Points are in detection order, not frequency order: start/stop, threshold and
            /// extremum points from the first pass, then midpoints, then AbsMax and AbsMin last.
            /// </summary>
            public List<ResponsePoint> Points;
            /// <summary>
            /// Replaced by CalcStats with one entry per PointType, including zero counts, so
            /// callers can index any type without a missing-key check.
            /// </summary>
            public Dictionary<PointType, int> Stats = new Dictionary<PointType, int>();

            /// <summary>
            /// Encodes the features in frequency order as one hex digit per point; points Start(1),
            /// LocalMax(3) and Stop(2) at rising frequencies give "132". OrderBy is stable, so
            /// points sharing a frequency keep their insertion order. Aggregate without a seed
            /// throws InvalidOperationException when Points is empty.
            /// </summary>
            public string Hash()
            {
                return Points
                    .OrderBy(a => a.F).Select(a => (int)a.PType)
                    .Select(a => string.Format("{0:X1}", a))
                    .Aggregate((a, b) => a + b);
            }

            /// <summary>
            /// Counts the points of each enum value; Stats[LocalMax] == 1 means exactly one
            /// interior peak was found.
            /// </summary>
            void CalcStats()
            {
                Stats = new Dictionary<PointType, int>();

                foreach (PointType typ in Enum.GetValues(typeof(PointType)))
                {
                    Stats.Add(typ, (Points.Where(a => a.PType == typ).Count()));
                }
            }

            /// <summary>
            /// Returns the earliest-detected point of that type, or null when none exists; when a
            /// type appears more than once, such as two P3dB points, the later ones are not
            /// returned here.
            /// </summary>
            public ResponsePoint GetPoint(PointType typ)
            { 
                return (Points.Where(a => a.PType == typ).FirstOrDefault());
            }

            /// <summary>
            /// mag is read as dB at each F index and must be at least as long as F; values are
            /// compared against 0, -3 and -6. An empty F yields no points and all counts zero.
            /// </summary>
            public ResponseAnalyzer(double[] mag, double[] F)
            {
                List<ResponsePoint> points = new List<ResponsePoint>();

                double c_val = 0;
                double p_val = 0;
                double pp_val = 0;

                // Sentinels far outside real dB values, so the first sample replaces them; Pos -1
                // marks a sentinel that was never replaced.
                ResponsePoint p_max = new ResponsePoint() { PType = PointType.AbsMax, Pos = -1, F = 0, dB = -100000 };
                ResponsePoint p_min = new ResponsePoint() { PType = PointType.AbsMin, Pos = -1, F = 0, dB = 100000 };

                for (int i = 0; i < F.Length; i++)
                {
                    if (i == 0)
                    {
                        points.Add(new ResponsePoint() { PType = PointType.Start, dB = mag[i], F = F[i], Pos = i });                    
                        // A start within 0.1 dB of zero counts as unity gain at the low end, which
                        // BiquadFindType reads as the flat side of a high shelf.
                        if (Math.Abs(mag[i]) < 0.1)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.StartAtZero, dB = mag[i], F = F[i], Pos = i });
                        }
                    }

                    // Not an else: with a single sample, both Start and Stop are added for index
                    // 0.
                    if (i == F.Length - 1)
                    {
                        points.Add(new ResponsePoint() { PType = PointType.Stop, dB = mag[i], F = F[i], Pos = i });
                        if (Math.Abs(mag[i]) < 0.1)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.StopAtZero, dB = mag[i], F = F[i], Pos = i });
                        }
                    }

                    // The crossing and extremum tests need indexes i-1 and i-2; starting at i = 4
                    // means the earliest crossing tested lies between indexes 3 and 4, and the
                    // earliest extremum is at index 3.
                    if (i > 3)
                    {
                        c_val = mag[i];
                        p_val = mag[i - 1];
                        pp_val = mag[i - 2];

                        // Rising through -3 dB; the stored point is the last sample below the
                        // threshold. Example: mag[i-1] = -3.4 and mag[i] = -2.8 record -3.4 dB at
                        // F[i-1]. A dip that goes below -3 dB and comes back yields two P3dB
                        // points.
                        if (p_val < -3 && c_val >= -3)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.P3dB, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }
                        if (p_val < -6 && c_val >= -6)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.P6dB, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }


                        // Falling through -3 dB; the stored sample is the last one still at or
                        // above -3 dB.
                        if (c_val < -3 && p_val >= -3)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.P3dB, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }

                        if (c_val < -6 && p_val >= -6)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.P6dB, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }

                        // Strict comparisons on both sides, so a flat-topped peak with equal
                        // neighbours is not reported as a LocalMax.
                        if (p_val > c_val && p_val > pp_val)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.LocalMax, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }
                        if (p_val < c_val && p_val < pp_val)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.LocalMin, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }
                    }

                    // The strict comparison keeps the first index on ties, for both AbsMax and
                    // AbsMin.
                    if (p_max.dB < mag[i])
                    {
                        p_max = new ResponsePoint() { PType = PointType.AbsMax, dB = mag[i], F = F[i], Pos = i };
                    }

                    if (p_min.dB > mag[i])
                    {
                        p_min = new ResponsePoint() { PType = PointType.AbsMin, dB = mag[i], F = F[i], Pos = i };
                    }
                }

                // Level halfway between the extremes in dB; for example, a max of 6 dB and a min
                // of 0 dB give 3 dB, which a shelf crosses once.
                double mid = (p_max.dB + p_min.dB) / 2.0;

                for (int i = 0; i < F.Length; i++)
                {
                    // Starts at i = 3, one sample earlier than the first pass, so the earliest mid
                    // crossing tested lies between indexes 2 and 3.
                    if (i > 2)
                    {
                        c_val = mag[i];
                        p_val = mag[i - 1];

                        bool crossSense = false;

                        // The two tests catch rising and falling crossings. A sample exactly on
                        // mid counts as the end of a crossing, and the stored point is the sample
                        // before it. A perfectly flat curve has max = min = mid, so neither test
                        // fires and no MidPoint is added.
                        if (p_val < mid && mid <= c_val)
                        {
                            crossSense = true;
                        }

                        if (p_val > mid && mid >= c_val)
                        {
                            crossSense = true;
                        }

                        if (crossSense)
                        {
                            points.Add(new ResponsePoint() { PType = PointType.MidPoint, dB = mag[i - 1], F = F[i - 1], Pos = i - 1 });
                        }

                    }
                }

                // Skipped only when no sample beat the sentinel, for example on an empty grid.
                if (p_max.Pos > -1)
                {
                    points.Add(p_max);
                }
                if (p_min.Pos > -1)
                {
                    points.Add(p_min);
                }
                Points = points;
                // Must follow the assignment of Points, because CalcStats reads it.
                CalcStats();
            }
        }

        /// <summary>
        /// Treats the denominator and the normalised numerator as second-order polynomials with a
        /// complex-conjugate root pair. From a1 = -2c·cos f and a2 = c², c2 is the radius and f2
        /// the angle in radians; c1 and f1 do the same for b1/b0 and b2/b0. Example: a1 = -0.5 and
        /// a2 = 0.25 give c2 = 0.5 and f2 = acos(0.5) ≈ 1.047. Real roots push the Acos argument
        /// outside [-1, 1], and a negative ratio under Sqrt also returns NaN.
        /// </summary>
        public Tuple<double, double, double, double> Roots(double a1, double a2, double b0, double b1, double b2)
        {
            double c1 = Math.Sqrt(b2 / b0);
            double f1 = Math.Acos(b1 / b0 / (-2 * c1));

            double c2 = Math.Sqrt(a2);
            double f2 = Math.Acos(a1 / (-2 * c2));

            return new Tuple<double, double, double, double>(c1, f1, c2, f2);
        }

        /// <summary>
        /// Evaluates the biquad at 5000 frequencies from Sequences.Log(20, 22000, 5000) and returns
        /// the detected response features; fs is truncated to a whole number for
        /// GenericBiquadFunction.
        /// </summary>
        public ResponseAnalyzer Analyze(FilterBiquad b, double fs)
        {
            List<BiquadMatch> mm = new List<BiquadMatch>();

            GenericBiquadFunction bfi = new GenericBiquadFunction(b, (long)fs);
            double[] F = Sequences.Log(20, 22000, 5000);

            TransferFunction Ret = new TransferFunction(bfi, F);

            double[] magResp = Ret.Magnitude;

            double[] phaseResp = Ret.Magnitude;

            ResponseAnalyzer ra = new ResponseAnalyzer(magResp, F);

            return ra;
        }

        /// <summary>
        /// Turns the feature counts of a 10000-point response into seed guesses for FindMatch.
        /// Several rules can fire for one response, so the list may hold several candidate types,
        /// or be empty when no rule applies. Q = -10000 marks an unknown Q, which SeqGen answers
        /// with its full 0.3..5 sweep, and F = -1000 likewise forces a full frequency sweep.
        /// </summary>
        public List<BiquadMatch> BiquadFindType(FilterBiquad b, double fs)
        {
            List<BiquadMatch> rt = new List<BiquadMatch>();

            GenericBiquadFunction bfi = new GenericBiquadFunction(b, (long)fs);
            double[] F = Sequences.Log(20, 22000, 10000);

            TransferFunction Ret = new TransferFunction(bfi, F);

            double[] magResp = Ret.Magnitude;

            double[] phaseResp = Ret.Magnitude;

            ResponseAnalyzer ra = new ResponseAnalyzer(magResp, F);

            // cPoint and nPoint are the lowest and highest grid frequencies; their dB values
            // decide the shelf side and low-pass versus high-pass below.
            ResponseAnalyzer.ResponsePoint cPoint = ra.GetPoint(ResponseAnalyzer.PointType.Start);
            ResponseAnalyzer.ResponsePoint nPoint = ra.GetPoint(ResponseAnalyzer.PointType.Stop);
            ResponseAnalyzer.ResponsePoint maxPoint = ra.GetPoint(ResponseAnalyzer.PointType.AbsMax);
            ResponseAnalyzer.ResponsePoint minPoint = ra.GetPoint(ResponseAnalyzer.PointType.AbsMin);

            // A single dip with no peak, or a single peak with no dip, seeds a PEQ at that point.
            // SeqGen then keeps F fixed and searches dB only ±0.6 around it, so the detected
            // frequency carries straight into the result.
            if (ra.Stats[ResponseAnalyzer.PointType.LocalMin] == 1 && ra.Stats[ResponseAnalyzer.PointType.LocalMax] == 0)
            {
                var p = ra.GetPoint(ResponseAnalyzer.PointType.LocalMin);
                rt.Add(new BiquadMatch() { FilterType = FilterClass.PEQ, F = p.F, dB = p.dB, Q = -10000 });
            }

            if (ra.Stats[ResponseAnalyzer.PointType.LocalMin] == 0 && ra.Stats[ResponseAnalyzer.PointType.LocalMax] == 1)
            {
                var p = ra.GetPoint(ResponseAnalyzer.PointType.LocalMax);
                rt.Add(new BiquadMatch() { FilterType = FilterClass.PEQ, F = p.F, dB = p.dB, Q = -10000 });
            }

            // One extremum together with a single mid crossing seeds a shelf with Q 5, which sets
            // SeqGen's first Q range to 0.8..5. Responses whose minimum is at or below -60 dB are
            // excluded from this rule.
            if (ra.Stats[ResponseAnalyzer.PointType.LocalMin] == 1 || ra.Stats[ResponseAnalyzer.PointType.LocalMax] == 1)
            {
                if
                    (
                    ra.Stats[ResponseAnalyzer.PointType.MidPoint] == 1
                    && minPoint.dB > -60
                    )
                {
                    ResponseAnalyzer.ResponsePoint mp = ra.GetPoint(ResponseAnalyzer.PointType.MidPoint);
                    // A flat 0 dB start puts the gain change at the top end, so a high shelf is
                    // seeded with the stop level; a flat stop seeds a low shelf with the start
                    // level.
                    if (ra.Stats[ResponseAnalyzer.PointType.StartAtZero] == 1)
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.HighShelf, F = mp.F, dB = nPoint.dB, Q = 5 });
                    }
                    else if (ra.Stats[ResponseAnalyzer.PointType.StopAtZero] == 1)
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.LowShelf, F = mp.F, dB = cPoint.dB, Q = 5 });
                    }
                    else
                    {
                        // When neither end is at 0 dB, the end farther from 0 dB is taken as the
                        // shelf side. Example: start -1 dB and stop +8 dB give a1 = 1 and a2 = 8,
                        // so a high shelf with 8 dB gain.
                        FilterClass dint = FilterClass.Unknown;

                        double a1 = Math.Abs(cPoint.dB);
                        double a2 = Math.Abs(nPoint.dB);

                        if (a1 > a2)
                        {
                            dint = FilterClass.LowShelf;
                        }
                        else
                        {
                            dint = FilterClass.HighShelf;
                        }

                        if (dint == FilterClass.LowShelf)
                        {
                            rt.Add(new BiquadMatch() { FilterType = FilterClass.LowShelf, F = mp.F, dB = cPoint.dB, Q = 5 });
                        }
                        else
                        {
                            rt.Add(new BiquadMatch() { FilterType = FilterClass.HighShelf, F = mp.F, dB = nPoint.dB, Q = 5 });
                        }
                    }
                }
            }

            // Monotonic case with no extrema: the same side choice as above, but seeded with Q
            // 0.5, which gives SeqGen's 0.3..1 first Q range.
            if
                (
                ra.Stats[ResponseAnalyzer.PointType.LocalMin] == 0
                && ra.Stats[ResponseAnalyzer.PointType.LocalMax] == 0
                && ra.Stats[ResponseAnalyzer.PointType.MidPoint] == 1
                && minPoint.dB > -60
                )
            {
                ResponseAnalyzer.ResponsePoint mp = ra.GetPoint(ResponseAnalyzer.PointType.MidPoint);
                if (ra.Stats[ResponseAnalyzer.PointType.StartAtZero] == 1)
                {
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.HighShelf, F = mp.F, dB = nPoint.dB, Q = 0.5 });
                }
                else if (ra.Stats[ResponseAnalyzer.PointType.StopAtZero] == 1)
                {
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.LowShelf, F = mp.F, dB = cPoint.dB, Q = 0.5 });
                }
                else
                {
                    FilterClass dint = FilterClass.Unknown;

                    double a1 = Math.Abs(cPoint.dB);
                    double a2 = Math.Abs(nPoint.dB);

                    if (a1 > a2)
                    {
                        dint = FilterClass.LowShelf;
                    }
                    else
                    {
                        dint = FilterClass.HighShelf;
                    }

                    if (dint == FilterClass.LowShelf)
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.LowShelf, F = mp.F, dB = cPoint.dB, Q = 0.5 });
                    }
                    else
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.HighShelf, F = mp.F, dB = nPoint.dB, Q = 0.5 });
                    }
                }
            }


            //Low/High Pass
            if (ra.Stats[ResponseAnalyzer.PointType.P3dB] == 1)
            {
                // Exactly one -3 dB crossing is treated as a pass-filter edge. Gain falling with
                // frequency (start louder than stop) means low-pass, otherwise high-pass, which is
                // seeded at half the crossing frequency. Q starts at 5 when a single resonant peak
                // exists, otherwise at 0.5.
                ResponseAnalyzer.ResponsePoint mp = ra.GetPoint(ResponseAnalyzer.PointType.P3dB);
                ResponseAnalyzer.ResponsePoint mp2 = ra.GetPoint(ResponseAnalyzer.PointType.P6dB);
                double Q = 0.5;
                if (ra.Stats[ResponseAnalyzer.PointType.LocalMax] == 1)
                {
                    Q = 5;
                }
                if (cPoint.dB > nPoint.dB)
                {
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.LowPass, F = mp.F, dB = 0, Q = Q });
                }
                else
                {
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.HighPass, F = mp.F / 2, dB = 0, Q = Q });
                }

                // A second seed at the -6 dB crossing is added only when one exists; GetPoint
                // returns null otherwise.
                if (mp2 != null)
                {
                    if (cPoint.dB > nPoint.dB)
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.LowPass, F = mp2.F, dB = 0, Q = Q });
                    }
                    else
                    {
                        rt.Add(new BiquadMatch() { FilterType = FilterClass.HighPass, F = mp2.F, dB = 0, Q = Q });
                    }
                }
            }

            // Flat response: both ends lie within 0.1 dB of each other and the total ripple is
            // under 0.1 dB. Near 0 dB, magnitude alone cannot tell all-pass from polarity
            // inversion, so both are seeded, and a Gain seed at the stop level is always added.
            // AllPass has no entry in Funcs, so FindMatch drops that seed.
            if (
                Math.Abs(cPoint.dB - nPoint.dB) < 0.1
                && Math.Abs(ra.GetPoint(ResponseAnalyzer.PointType.AbsMin).dB - ra.GetPoint(ResponseAnalyzer.PointType.AbsMax).dB) < 0.1
                )
            {
                if (Math.Abs(cPoint.dB) < 0.1)
                {
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.AllPass, F = -1000, dB = -1000, Q = -10000 });
                    rt.Add(new BiquadMatch() { FilterType = FilterClass.Invert, F = -1000, dB = -1000, Q = -10000 });
                }
                rt.Add(new BiquadMatch() { FilterType = FilterClass.Gain, F = -1000, dB = nPoint.dB, Q = -10000 });
            }

            return (rt);
        }

        /// <summary>
        /// Exhaustive grid search: for every frequency, dB and Q combination it builds candidate
        /// coefficients with FastCalc and ranks them by the sum of absolute coefficient
        /// differences. It compares b0 directly, b1 and b2 as ratios to b0, and a1 and a2 directly;
        /// a0 is not compared. The cost is |fseq|·|dbseq|·|qseq| FastCalc calls.
        /// </summary>
        public BiquadMatch FindFast(FilterBiquad targetBiquad, FilterClass funcType, BaseDigiFilter func, double fs, double[] dbseq, double[] fseq, double[] qseq)
        {
            double tA1 = (double)targetBiquad.a1;
            double tA2 = (double)targetBiquad.a2;

            double tB0 = (double)targetBiquad.b0;
            double tB1 = (double)targetBiquad.b1;
            double tB2 = (double)targetBiquad.b2;

            Tuple<double, double, double, double> R = Roots(tA1, tA2, tB0, tB1, tB2);

            // Rank 100000 is the starting bar; if no candidate scores below it, the returned match
            // keeps the default FilterType, Biquad and parameters.
            BiquadMatch bestMatch = new BiquadMatch() { Rank = 100000 };
            foreach (double f in fseq)
            {
                // Angular frequency in radians per sample, computed once per frequency and reused
                // for all dB and Q values; f = 1000 Hz at fs = 48000 gives w ≈ 0.1309.
                double w = 2 * Math.PI * f / fs;
                foreach (double dB in dbseq)
                {
                    foreach (double q in qseq)
                    {
                        FilterBiquadFast tb = func.FastCalc(dB, f, q, w);

                        // Example: target b0 = 1.02 against candidate 1.00 adds 0.02, and b1/b0
                        // ratios of -1.90 against -1.88 add another 0.02, so gain errors (b0) and
                        // shape errors (the ratios) each count.
                        double r =
                            Math.Abs(tB0 - tb.b0) +
                            Math.Abs(tB1 / tB0 - tb.b1 / tb.b0) +
                            Math.Abs(tB2 / tB0 - tb.b2 / tb.b0) +
                            Math.Abs(tA1 - tb.a1) +
                            Math.Abs(tA2 - tb.a2);

                        // Strict comparison: on equal rank, the earliest combination in f, dB, q
                        // loop order is kept.
                        if (bestMatch.Rank > r)
                        {
                            bestMatch = new BiquadMatch()
                            {
                                Rank = r,
                                FilterType = funcType,
                                Biquad = tb,
                                Fs = fs,
                                dB = dB,
                                Q = q,
                                F = f
                            };
                        }
                    }
                }
            }

            return (bestMatch);
        }

        /// <summary>
        /// A value type, so copies made by LINQ or by assignment are independent, and the search
        /// builds a new match rather than updating one. Rank is FindFast's score, where lower is
        /// better; in seeds with no estimate, F, dB and Q hold negative sentinels.
        /// </summary>
        public struct BiquadMatch
        {
            public double Rank;
            public FilterClass FilterType;
            public double F;
            public double Q;
            public double dB;
            public FilterBiquadFast Biquad;
            public double Fs;

            /// <summary>
            /// Converts the double coefficients to decimal; a NaN, infinite or out-of-range
            /// coefficient makes the cast throw OverflowException.
            /// </summary>
            public FilterBiquad BiquadSlow
            {
                get
                {
                    return new FilterBiquad()
                    {
                        a0 = (decimal)Biquad.a0,
                        a1 = (decimal)Biquad.a1,
                        a2 = (decimal)Biquad.a2,
                        b0 = (decimal)Biquad.b0,
                        b1 = (decimal)Biquad.b1,
                        b2 = (decimal)Biquad.b2
                    };
                }
            }

            /// <summary>
            /// Builds a new filter object from the decimal coefficients on every access, with Fs
            /// truncated to a whole number.
            /// </summary>
            public IFilter Filter
            {
                get
                {
                    return new GenericBiquadFunction(BiquadSlow, (long)Fs);
                }
            }
        }

        /// <summary>
        /// The placeholder parameters only initialise the filter objects; the searches call
        /// FastCalc with each candidate's own dB, F, Q and w. AllPass has no entry, so AllPass
        /// seeds are skipped, and FindMatch(TransferFunction) with AllPass throws
        /// KeyNotFoundException.
        /// </summary>
        public DSPMatch(double fs)
        {
            Fs = fs;
            FilterParam p = new FilterParam() { dB = -1, F = 100, Q = 0.1 };

            Funcs = new Dictionary<FilterClass, BaseDigiFilter>()
            {
                {FilterClass.LowPass, new LowPass12Function(p, (long)fs)},
                {FilterClass.HighPass, new HighPass12Function(p, (long)fs)},
                {FilterClass.HighShelf, new HighShelfFunction(p, (long)fs)},
                {FilterClass.LowShelf, new LowShelfFunction(p, (long)fs)},
                {FilterClass.PEQ, new PEQFunction(p, (long)fs)},
                {FilterClass.Invert, new InvertFunction(p, (long)fs)},
                {FilterClass.Gain, new GainFunction(p, (long)fs)}
            };
        }

        /// <summary>
        /// Tries the type-guided seeds first. A rank above 0.01 triggers a second search seeded
        /// with every class in Funcs, and the lower rank wins, with ties going to the first search.
        /// An empty seed list leaves the first result at rank 1000, so the broad search then always
        /// runs.
        /// </summary>
        public Tuple<string, BiquadMatch> FindMatch(FilterBiquad targetBiquad)
        {
            Tuple<string, BiquadMatch> main = FindMatch(targetBiquad, false);
            if (main.Item2.Rank > 0.01)
            {
                Tuple<string, BiquadMatch> second = FindMatch(targetBiquad, true);
                if (main.Item2.Rank > second.Item2.Rank)
                {
                    return (second);
                }
            }
            return (main);
        }

        /// <summary>
        /// Keyed by filter class; FindMatch skips seeds whose class is missing here, and
        /// FindMatch(TransferFunction) indexes it directly.
        /// </summary>
        public Dictionary<FilterClass, BaseDigiFilter> Funcs;

        /// <summary>
        /// Works in two stages: a coarse grid around each seed, then 20 rounds that re-grid around
        /// the best matches so far with a shrinking width. Returns a report and the best match. The
        /// report shows target against matched coefficients, the parameters, the elapsed time, the
        /// number of combinations scored (N) and the rate in millions per second.
        /// </summary>
        public Tuple<string, BiquadMatch> FindMatch(FilterBiquad targetBiquad, bool forceAllFunctions)
        {
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();

            List<BiquadMatch> funcList;

            if (forceAllFunctions)
            {
                // The sentinel values make SeqGen sweep full dB (-50..20), frequency and Q ranges
                // for every class. The exceptions are parameters SeqGen pins: pass filters and
                // Invert use 0 dB, and Gain and Invert use Q 0.7.
                funcList = Funcs.Select(a => new BiquadMatch()
                {
                    FilterType = a.Key,
                    F = -10000,
                    Q = -100000,
                    dB = -1000000,                
                }).ToList();
            }
            else
            {
                funcList = BiquadFindType(targetBiquad, Fs);
            }

            // Span factor handed to SeqGen; 1 gives the widest windows: shelf dB ±6, frequency
            // F/2..2F, and Q halved to doubled.
            double width = 1;

            int steps = 3;
            if (forceAllFunctions)
            {
                steps = 3;
            }

            List<BiquadMatch> fastMatches = new List<BiquadMatch>();

            double Combos = 0;

            int th = 0;
            foreach (BiquadMatch b in funcList)
            {
                if (Funcs.ContainsKey(b.FilterType))
                {
                    BaseDigiFilter f = Funcs[b.FilterType];

                    // First pass: run = 0 and res = steps·4 = 12. For a shelf this gives r = 24
                    // points around the seed and r2 = 84 for full sweeps; pass, gain, invert and
                    // PEQ classes triple both, to 72 and 252.
                    SeqGen seq = new SeqGen(b, th, steps * 4, width, MatchMode.Biquad);
                    fastMatches.Add(FindFast(targetBiquad, b.FilterType, f, Fs, seq.dbr, seq.fr, seq.qr));
                    Combos += seq.dbr.Length * seq.fr.Length * seq.qr.Length;
                }
            }
            // Every refinement uses run ≥ 1, so SeqGen narrows Q around the match instead of
            // re-selecting a first-run Q range.
            th++;

            int precision = 20;
            // Per-candidate shrink factor 0.1^(1/20) ≈ 0.891; twenty shrinks cut the width
            // tenfold.
            double method = Math.Pow(0.1, 1.0 / precision);

            for (int i = 0; i < precision; i++)
            {
                // Takes up to five of the best matches found so far, including earlier
                // refinements; copying them into a new list fixes the set before the loop appends
                // to fastMatches.
                foreach (BiquadMatch b in new List<BiquadMatch>(fastMatches.Where(a => true).OrderBy(a => a.Rank).Take(5)))
                {
                    BaseDigiFilter f = Funcs[b.FilterType];

                    // The shrink is applied per candidate, not per round: with five candidates the
                    // width falls tenfold every four rounds, reaching 1e-5 after 100 refinements.
                    // Example: the first refinement uses width ≈ 0.891, so a shelf's dB window is
                    // ±5.35 dB.
                    width *= method;
                    // res = steps = 3 gives r = 6 points (18 for tripled classes), plus the
                    // centre, for each refined axis.
                    SeqGen seq = new SeqGen(b, th, steps, width, MatchMode.Biquad);
                    fastMatches.Add(FindFast(targetBiquad, b.FilterType, f, Fs, seq.dbr, seq.fr, seq.qr));
                    Combos += seq.dbr.Length * seq.fr.Length * seq.qr.Length;
                    th++;
                }
            }

            sw.Stop();

            // Fallback when no seed had a class in Funcs: Unknown type with rank 1000 and a
            // default biquad.
            BiquadMatch m = new BiquadMatch() { FilterType = FilterClass.Unknown, Rank = 1000 };

            if (fastMatches.Count > 0)
            {
                m = fastMatches
                    .Select(a => a)
                    .OrderBy(a => a.Rank)
                    .FirstOrDefault();
            }

            string bL = string.Format(
                            "R={0}\r\nTYP={1}\r\nF={2}\r\ndB={3}\r\nQ={4}",
                            m.Rank, m.FilterType, m.F, m.dB, m.Q
                       );

            // Elapsed time is read in whole milliseconds, so a search under 1 ms gives an infinite
            // or NaN rate.
            return (
                new Tuple<string, BiquadMatch>(
                            string.Format(
                                "{0}=\t{5}\r\n{1}=\t{6}\r\n{2}=\t{7}\r\n{3}=\t{8}\r\n{4}=\t{9}\r\n",
                                targetBiquad.a1, targetBiquad.a2, targetBiquad.b0, targetBiquad.b1, targetBiquad.b2,
                                m.Biquad.a1, m.Biquad.a2, m.Biquad.b0, m.Biquad.b1, m.Biquad.b2
                            ) +
                            bL
                            +
                            "\r\n\r\n" +
                            string.Format("T={0:F}ms\r\nN={1:F}\r\nP={2:F10} MC/s",
                                sw.ElapsedMilliseconds, Combos, (Combos / 1000000) / (sw.ElapsedMilliseconds / 1000D)
                            ),
                            m
                        )
             );
        }

        /// <summary>
        /// Builds the dB, frequency and Q grids for one search around a seed match. precision
        /// scales every window: the dB span is 12·precision, and the relative frequency and Q spans
        /// are 0.5·precision. res sets the point counts (r = 2·res, r2 = 7·res, tripled for pass,
        /// all-pass, invert, gain and PEQ classes), and run = 0 selects the first-pass rules. Each
        /// narrowed grid also contains the seed value itself, so the centre is always tested.
        /// </summary>
        public class SeqGen
        {
            public double[] dbr;
            public double[] fr;
            public double[] qr;

            public SeqGen(BiquadMatch m, int run, int res, double precision, MatchMode mode)
            {
                double dbr_z = 12 * precision;
                double fr_prec = 0.5 * precision;
                double qr_prec = 0.5 * precision;
                int r = res * 2;
                int r2 = res * 7;
                int fc = 1;

                if (m.FilterType == FilterClass.LowPass
                    || m.FilterType == FilterClass.HighPass
                    || m.FilterType == FilterClass.AllPass
                    || m.FilterType == FilterClass.Invert
                    || m.FilterType == FilterClass.Gain
                    || m.FilterType == FilterClass.PEQ
                    )
                {
                    fc = 3;
                }

                r *= fc;
                r2 *= fc;

                // Full-range grids used when the seed has no value: frequency 20..20000 Hz, Q
                // 0.3..5 with half as many points, and dB -50..+20.
                double[] tr_f = Sequences.Log(20, 20000, r2);
                double[] tr_q = Sequences.Log(0.3, 5, r2 / 2);
                double[] tr_db = Sequences.Linear(-50, 20, r2);
                double[] sel_q_h = Sequences.Log(0.3, 1.0, r);
                double[] sel_q_l = Sequences.Log(0.8, 5, r);

                // Pass, all-pass and invert classes are searched at a single dB of 0, the default
                // array element.
                if (m.FilterType == FilterClass.LowPass)
                {
                    dbr = new double[1];
                }
                else
                if (m.FilterType == FilterClass.HighPass)
                {
                    dbr = new double[1];
                }
                else
                if (m.FilterType == FilterClass.AllPass)
                {
                    dbr = new double[1];
                }
                else
                if (m.FilterType == FilterClass.Invert)
                {
                    dbr = new double[1];
                }
                else if (m.dB < -100)
                {
                    // A seed dB below -100 means no estimate, so the full -50..+20 dB grid is
                    // used; this test comes before the PEQ and Gain branches.
                    dbr = tr_db;
                }
                else if (m.FilterType == FilterClass.PEQ)
                {
                    // The PEQ dB window is ten times narrower than the shelf one, ±0.6·precision
                    // dB. Example: at precision 1, a seed of -4 dB gives r/2 points from -4.6 to
                    // -3.4, plus -4.
                    dbr = Sequences.Linear(m.dB - 0.1 * dbr_z / 2, m.dB + 0.1 * dbr_z / 2, r / 2).Concat(new double[] { m.dB }).ToArray();
                }
                else if (m.FilterType == FilterClass.Gain)
                {
                    // Gain keeps its seed dB exactly; its Q is also fixed below, so only frequency
                    // can vary.
                    dbr = new double[] { m.dB };
                }
                else
                {
                    // Shelves search ±6·precision dB around the seed; a +8 dB seed at precision 1
                    // spans 2..14 dB.
                    dbr = Sequences.Linear(m.dB - dbr_z / 2, m.dB + dbr_z / 2, r / 2).Concat(new double[] { m.dB }).ToArray();
                }

                if (
                    m.FilterType == FilterClass.PEQ
                    && mode == MatchMode.TransferFunction
                    && run == 0
                    && m.dB < -100
                    && run == 0
                    )
                {
                    // A PEQ with no dB seed in a first transfer-function search sweeps -6..+6 dB
                    // with r2/5 points, instead of -50..+20.
                    dbr = Sequences.Linear(-6, 6, r2 / 5);
                }

                // F below 10 Hz, as with the -1000 sentinels, means no frequency estimate and
                // selects the full sweep.
                if (m.F < 10)
                {
                    fr = tr_f;
                }
                else
                if (m.FilterType == FilterClass.PEQ)
                {
                    // Once a PEQ has a seed frequency, its frequency is not searched; it stays at
                    // the detected extremum.
                    fr = new double[] { m.F };
                }
                else
                {
                    // The window is F·(1-fr_prec)..F/(1-fr_prec), clamped to 20..20000. Example: F
                    // = 1000 at precision 1 gives 500..2000 Hz; at precision 0.1 it gives
                    // 950..about 1052.6 Hz.
                    fr = Sequences.Log(Math.Max(20, m.F * (1 - fr_prec)),
                        Math.Min(20000, m.F / (1 - fr_prec)), r).Concat(new double[] { m.F }).ToArray();
                }

                if (m.FilterType == FilterClass.Gain
                    || m.FilterType == FilterClass.Invert)
                {
                    // Gain and Invert are always searched at Q 0.7.
                    qr = new double[] { 0.7 };
                }
                else
                if (run == 0)
                {
                    // On the first run, a negative Q means unknown and selects the full 0.3..5
                    // grid; a seed below 1 picks the low band 0.3..1, otherwise 0.8..5.
                    if (m.Q < 0)
                    {
                        qr = tr_q;
                    }
                    else
                    if (m.Q < 1)
                    {
                        qr = sel_q_h;
                    }
                    else
                    {
                        qr = sel_q_l;
                    }
                }
                else
                {
                    // On later runs, the Q window is Q·(1-qr_prec)..Q/(1-qr_prec), clamped to
                    // 0.3..5; Q 2 at precision 0.5 gives 1.5..about 2.67.
                    qr = Sequences.Log(Math.Max(0.3, m.Q * (1 - qr_prec)),
                        Math.Min(5, m.Q / (1 - qr_prec)), r).Concat(new double[] { m.Q }).ToArray();
                }
            }
        }

        /// <summary>
        /// Single-pass search for one class against a response. It seeds every parameter with
        /// -1000, so SeqGen uses its full grids (res 5, run 0, transfer-function mode). It scores
        /// on the grid F, which must line up index for index with targetFunc.Magnitude. The class
        /// must be in Funcs, or indexing throws KeyNotFoundException; the report string is empty.
        /// </summary>
        public Tuple<string, BiquadMatch> FindMatch(TransferFunction targetFunc, FilterClass funcType, double[] F)
        {
            SeqGen seq = new SeqGen(new BiquadMatch() {
                
                   FilterType = funcType,
                   dB = -1000,
                   Q = -1000,
                   F = -1000,
                   Rank = 100000,
            }, 0, 5, 1,
                    MatchMode.TransferFunction
                    );

            // Argument order matters: F is the evaluation grid, and the three SeqGen arrays follow
            // as dB, frequency and Q.
            BiquadMatch matchBiquad = FindFast(targetFunc, funcType, Funcs[funcType], Fs, F, seq.dbr, seq.fr, seq.qr);

            return (new Tuple<string, BiquadMatch>(
                                "",
                                matchBiquad
                            ));
        }

        /// <summary>
        /// Ranks each candidate by the summed absolute dB difference from the target magnitude,
        /// counting only bins where the target is above -30 dB. Example: target [-2, -40, 0]
        /// against candidate [-1.5, -10, 0.3] scores 0.5 + 0.3 = 0.8; the -40 dB bin is ignored.
        /// </summary>
        public BiquadMatch FindFast(TransferFunction targetFunc, FilterClass funcType, BaseDigiFilter func, double fs, double[] F, double[] dbseq, double[] fseq, double[] qseq)
        {
            double[] mags = targetFunc.Magnitude;
            int len = mags.Length;

            BiquadMatch bestMatch = new BiquadMatch() { Rank = 100000 };
            foreach (double f in fseq)
            {
                double w = 2 * Math.PI * f / fs;
                foreach (double dB in dbseq)
                {
                    foreach (double q in qseq)
                    {
                        FilterBiquadFast tb = func.FastCalc(dB, f, q, w);
                        // mymags must have at least as many entries as the target magnitudes,
                        // since it is indexed up to len.
                        double[] mymags = BaseDigiFilter.FastMagnitude(tb, F, fs);

                        double r = 0;

                        for (int i = 0; i < len; i++)
                        {
                            if (mags[i] > -30)
                            {
                                r += Math.Abs(mags[i] - mymags[i]);
                            }
                        }

                        if (bestMatch.Rank > r)
                        {
                            bestMatch = new BiquadMatch()
                            {
                                Rank = r,
                                FilterType = funcType,
                                Biquad = tb,
                                Fs = fs,
                                dB = dB,
                                Q = q,
                                F = f
                            };
                        }
                    }
                }
            }

            return (bestMatch);
        }

        /// <summary>
        /// Sample rate set once in the constructor and passed to every search and to each
        /// BiquadMatch.
        /// </summary>
        private double Fs;

    }
}
