/*
 * Frequency-response utilities. They resample curves onto new grids by linear interpolation, build
 * an analytic signal with an FFT, supply window functions, estimate phase from magnitude, apply
 * level, delay and polarity offsets, unwrap phase, smooth curves with a Hanning window on a log
 * grid, and import curves from text. Simplify, HilbertPhase and SmoothComplex all resample through
 * Interpolate, and HilbertPhase chains MatlabHilbert and PhaseWrap. Several methods first fill
 * Magnitude or Amplitude on the FrequencyResponse passed in, so the caller's object gains those
 * arrays. FriendlyValue converts component values to and from text with SI prefixes.
 */
using SOLRIZO.Tools.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

namespace SOLRIZO.Tools
{
    public static class ResponseIO
    {
        /// <summary>
        /// Evaluates the piecewise-linear curve through (X, Y) at each TX point. X must be
        /// ascending with at least two points.
        /// </summary>
        public static double[] Interpolate(double[] TX, double[] X, double[] Y)
        {

            // Slope of each segment. A repeated X value makes its slope infinite or NaN.
            var M = new double[X.Length - 1];

            for (int i = 0; i < X.Length - 1; i++)
            {
                M[i] = ((Y[i + 1] - Y[i]) / (X[i + 1] - X[i]));
            }

            // The spline receives the knots, their values and the segment slopes, so each segment
            // is Y[i] + M[i]·(t − X[i]).
            var _ldSprite = new MathNet.Numerics.Interpolation.LinearSpline(X, Y, M);

            var NY = new double[TX.Length];
            // Example: X = {0, 10}, Y = {0, 20} gives slope 2, so TX = 5 returns 10.
            for (int i = 0; i < TX.Length; i++)
            {
                NY[i] = _ldSprite.Interpolate(TX[i]);
            }
            return NY;
        }

        /// <summary>
        /// Returns the analytic signal of xr. The real part reproduces the input and the imaginary
        /// part is its Hilbert transform.
        /// </summary>
        public static Complex[] MatlabHilbert(double[] xr)
        {
            // Copies into a new complex array with zero imaginary parts, because the FFT works in
            // place and xr must stay unchanged.
            Complex[] xco = xr.Select(sample => new Complex(sample, 0)).ToArray();

            // With the library's default options, Forward and Inverse use symmetric scaling, so
            // the round trip keeps the input's amplitude.
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(xco);

            double[] h = new double[xco.Length];

            // For an even length, DC and Nyquist keep weight 1 and bins 1..n/2-1 get 2; for an odd
            // length DC keeps 1 and bins 1..(n-1)/2 get 2. Every bin above that is zeroed.
            if ((xco.Length & 1) == 1)
            {
                // For odd n, xr.Length / 2 truncates to (n−1)/2. Example n = 7: weights are
                // 1,2,2,2,0,0,0.
                h[0] = 1;
                for (int i = 1; i <= xr.Length / 2; i++)
                    h[i] = 2;
            }
            else
            {
                // Example n = 8: weights are 1,2,2,2,1,0,0,0.
                h[0] = 1;
                h[xr.Length / 2] = 1;
                for (int i = 1; i < xr.Length / 2; i++)
                    h[i] = 2;
            }

            // Zeroing the upper bins removes the negative frequencies, and doubling the lower bins
            // keeps the total energy.
            for (int i = 0; i < xco.Length; i++)
                xco[i] *= h[i];

            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(xco);
            return xco;
        }

        /// <summary>
        /// Blackman window over period N. At n = 0 it gives 0.42 − 0.5 + 0.08 = 0, and at n = N/2
        /// it gives 1.
        /// </summary>
        public static double Blackman(double n, double N)
        {
            return 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / N) + 0.08 * Math.Cos(4 * Math.PI * n / N);
        }

        /// <summary>
        /// Hann window over period N. It is 0 at n = 0 and 1 at n = N/2.
        /// </summary>
        public static double Hanning(double n, double N)
        {
            return 0.5 * (1 - Math.Cos(2 * Math.PI * n / N));
        }

        /// <summary>
        /// Resamples dB magnitude and phase onto the grid F.
        /// </summary>
        public static FrequencyResponse Simplify(FrequencyResponse fr, double[] F)
        {
            if (!fr.HasMagnitude) { fr.CalcMagnitude(); }


            // The result has no Amplitude array, and its HasPhase flag stays false.
            return new FrequencyResponse()
            {
                Frequency = F,
                Magnitude = Interpolate(F, fr.Frequency, fr.Magnitude),
                Phase = Interpolate(F, fr.Frequency, fr.Phase),
                HasMagnitude = true,
                HasAmplitude = false
            };
        }

        /// <summary>
        /// Builds a minimum-phase estimate from magnitude alone: minus the Hilbert transform of
        /// ln|H|, the imaginary part of its analytic signal.
        /// </summary>
        public static FrequencyResponse HilbertPhase(FrequencyResponse fr)
        {

            // A null input passes through as null.
            if (fr == null) { return null; }
            if (!fr.HasMagnitude) { fr.CalcMagnitude(); }

            // Linear grid from 0 to 20000 with 2^17 points, about 0.153 Hz apart. Magnitude
            // outside fr's range continues its end segments.
            var baseSeq = Sequences.Linear(0, 20000, (int)Math.Pow(2, 17) - 1);


            var Mag = Interpolate(baseSeq, fr.Frequency, fr.Magnitude);
            var NEP = new double[baseSeq.Length];

            // Multiplying dB by ln(10)/20 gives ln of the linear amplitude. Example: 20 dB ×
            // 0.1151 = 2.3026 = ln 10.
            var k = Math.Log(10) / 20;

            // The mirrored sequence has 2^18 samples, so the FFT length is a power of two.
            var complexMag = new double[Mag.Length * 2];
            double LogMag = 0;

            for (int i = 0; i < Mag.Length; i++)
            {
                LogMag = Mag[i] * k;
                // A NaN magnitude is treated as 0 dB.
                if (double.IsNaN(LogMag)) { LogMag = 0; }
                complexMag[i] = LogMag;
                // Writes the same value at the mirrored index, so the sequence is even-symmetric.
                complexMag[Mag.Length * 2 - 1 - i] = LogMag;
            }
            var HTResult = MatlabHilbert(complexMag);

            for (int i = 0; i < baseSeq.Length; i++)
            {
                // Only the first 2^17 outputs are used. The imaginary part is converted from
                // radians to degrees with its sign flipped.
                NEP[i] = -180 * HTResult[i].Imaginary / Math.PI;
            }

            NEP = PhaseWrap(NEP);

            // Brings the unwrapped phase back to the caller's frequency grid.
            var NEPNY = Interpolate(fr.Frequency, baseSeq, NEP);

            // Frequency, Amplitude and Magnitude are the same array instances as fr's. Only Phase
            // is new.
            return new FrequencyResponse()
            {
                Frequency = fr.Frequency,
                Amplitude = fr.Amplitude,
                Magnitude = fr.Magnitude,
                HasAmplitude = fr.HasAmplitude,
                HasMagnitude = fr.HasMagnitude,
                Phase = NEPNY,
                HasFR = fr.HasFR,
                HasImpedance = fr.HasImpedance,
                HasPhase = true
            };
        }

        public static FrequencyResponse Compensate(FrequencyResponse fr, double Cap)
        {
            // [CAP] is replaced by Cap's text, and the E-06 suffix scales it to microfarads.
            string comp = @"*PART*
                                S10	8
                                V10	1
                                C10	[CAP]E-06

                                *NET*
                                *SIGNAL* N01
                                C10.1 V10.1
                                *SIGNAL* 0
                                V10.2 S10.2
                                *SIGNAL* N02
                                C10.2 S10.1".Replace("[CAP]", Cap.ToString());


            return fr;
        }

        /// <summary>
        /// Selects the averaging used by Smooth.
        /// </summary>
        public enum SmoothType
        {
            MagComplex,
            MagPower,
            Impedance
        }

        /// <summary>
        /// MagComplex averages the complex values. MagPower averages the amplitude separately and
        /// takes phase from the complex average.
        /// </summary>
        public static FrequencyResponse Smooth(FrequencyResponse fr, double N, SmoothType sType)
        {
            if (fr == null) { return null; }

            switch (sType)
            {
                case SmoothType.MagComplex:
                    return SmoothComplex(fr, N, true);

                case SmoothType.MagPower:
                    return SmoothComplex(fr, N, false);
            }

            // Any other type, Impedance included, returns an empty FrequencyResponse.
            return new FrequencyResponse();
        }

        public static FrequencyResponse Offset(FrequencyResponse fr, double dB, double Phase, bool invertPhase)
        {
            if (fr == null) { return null; }
            // With nothing to change, the same instance is returned rather than a copy.
            if (dB == 0 && Phase == 0 && !invertPhase) { return fr; }
            if (!fr.HasMagnitude) { fr.CalcMagnitude(); }


            // Amplitude is not carried over, so HasAmplitude is false on the result.
            FrequencyResponse NewFR = new FrequencyResponse() { HasFR = fr.HasFR, HasImpedance = fr.HasImpedance, HasPhase = fr.HasPhase, HasMagnitude = true };

            NewFR.Frequency = fr.Frequency;

            if (dB == 0)
            {
                // With no level change, the magnitude array is shared with fr.
                NewFR.Magnitude = fr.Magnitude;
            }
            else
            {
                NewFR.Magnitude = new double[NewFR.Frequency.Length];
                for (int i = 0; i < NewFR.Frequency.Length; i++)
                {
                    NewFR.Magnitude[i] = fr.Magnitude[i] + dB;
                }
            }

            if (Phase == 0 && !invertPhase)
            {
                NewFR.Phase = fr.Phase;
            }
            else
            {
                NewFR.Phase = new double[NewFR.Frequency.Length];
                for (int i = 0; i < NewFR.Frequency.Length; i++)
                {

                    // Phase/1000 is compared with the wavelength SoundSpeed/f. Example: Phase =
                    // 343 at f = 1000 Hz gives 360·0.343/0.343 = 360°.
                    var AddPh = (360.000 * (Phase / 1000.0)) / (Constants.SoundSpeed / NewFR.Frequency[i]);
                    // Inversion adds 180° at every frequency.
                    NewFR.Phase[i] = fr.Phase[i] + AddPh + (invertPhase ? 180 : 0);
                }
            }

            return NewFR;
        }

        /// <summary>
        /// Unwraps a phase curve in degrees by keeping a running offset in multiples of 360.
        /// </summary>
        public static double[] PhaseWrap(double[] p)
        {
            double[] NEW = new double[p.Length];

            double lastPhase = 0;
            double thisPhase = 0;

            double correctPhase = 0;

            for (int i = 0; i < p.Length; i++)
            {
                if (i == 1)
                {
                    lastPhase = p[i - 1];
                }

                thisPhase = (p[i]);


                if (i > 0)
                {
                    // A step larger than 200° between neighbouring raw samples counts as a wrap.
                    // Example: 170 then −170 differ by 340, so +360 is added and the output is
                    // 190.
                    if ((Math.Abs(lastPhase - thisPhase) > 200))
                    {
                        if (lastPhase > thisPhase) { correctPhase += 360; } else { correctPhase -= 360; }
                    }
                }

                NEW[i] = thisPhase + correctPhase;
                // lastPhase keeps the raw value rather than the corrected one, so each step is
                // measured on the input.
                lastPhase = thisPhase;
            }

            return NEW;
        }

        /// <summary>
        /// Smooths on a fixed log grid with a Hanning window whose width is a fraction of a decade
        /// set by N.
        /// </summary>
        public static FrequencyResponse SmoothComplex(FrequencyResponse fr, double N, bool isComplex)
        {
            if (fr == null) { return null; }

            // 50001 points from 20 Hz to 20 kHz, about 16667 points per decade.
            var Freqs = Sequences.Log(20, 20000, 50000);
            // Fills Amplitude on the caller's object if it is missing.
            if (!fr.HasAmplitude) { fr.CalcAmplitude(); }

            var M = Interpolate(Freqs, fr.Frequency, fr.Amplitude);
            var P = Interpolate(Freqs, fr.Frequency, fr.Phase);
            var C = new Complex[Freqs.Length];

            for (int i = 0; i < Freqs.Length; i++)
            {
                double m = M[i];
                double p = P[i];
                while (p > 360) { p -= 360; }
                // Phase is converted from degrees to radians for the polar form.
                C[i] = Complex.FromPolarCoordinates(m, p * Math.PI / 180.000);
            }



            // WinPos becomes the number of grid points between the first frequency above 1 kHz and
            // the first above 10 kHz, which is one decade.
            int WinPos = 0;

            for (int i = 0; i < Freqs.Length; i++)
            {
                if (Freqs[i] > 1000 && WinPos == 0)
                {
                    WinPos = i;
                }
                if (Freqs[i] > 10000)
                {
                    WinPos = i - WinPos;
                    break;
                }
            }

            // The window spans 1/(2N) of a decade. Example: WinPos = 16666 and N = 3 give 2777
            // points, about 1/6 decade.
            int window_size = (int)((WinPos) / (2 * N));

            double[] OM = new double[Freqs.Length];
            double[] OP = new double[Freqs.Length];
            Complex[] OC = new Complex[Freqs.Length];


            int MaxLength = Freqs.Length;

            // Each iteration reads only C and M and writes only its own index i, so iterations do
            // not share writes.
            Parallel.For(0, MaxLength,
            (i => {
                int start = i - window_size / 2, end = i + window_size / 2;
                double W = 0;
                double MEAN = 0;

                Complex SUM = 0;

                // Near the ends the window is clipped to the array, so it has fewer points there.
                if (end > MaxLength - 1) { end = MaxLength - 1; }
                if (start < 0) { start = 0; }

                int total = end - start + 1;

                for (int w = start; w <= end; w++)
                {
                    // Weights restart at 0 for each window, with period total.
                    var H = Hanning(w - start, total);
                    W += H;
                    SUM += C[w] * H;
                    if (!isComplex) { MEAN += M[w] * H; }
                }

                // W is the mean weight, so total·W is the weight sum and each result is a weighted
                // average.
                W /= total;

                if (!isComplex) { OM[i] = MEAN / (total *W); }
                OC[i] = SUM / (total * W);
            }));

            double correctPhase = 0;
            double lastPhase = 0;
            double thisPhase = 0;
            // Unwraps phase the same way PhaseWrap does, after converting radians to degrees.
            for (int i = 0; i < OC.Length; i++)
            {
                // In complex mode the magnitude comes from the averaged complex value. In power
                // mode OM already holds the weighted mean amplitude.
                if (isComplex) { OM[i] = OC[i].Magnitude; }
                if (i == 1)
                {
                    lastPhase = 180 * OC[i - 1].Phase / Math.PI;
                }

                thisPhase = 180 * OC[i].Phase / Math.PI;


                if (i > 0)
                {
                    if ((Math.Abs(lastPhase - thisPhase) > 200))
                    {
                        if (lastPhase > thisPhase) { correctPhase += 360; } else { correctPhase -= 360; }
                    }
                }

                OP[i] = thisPhase + correctPhase;
                lastPhase = thisPhase;
            }

            // The result carries linear Amplitude only, with no dB Magnitude.
            return new FrequencyResponse()
            {
                Frequency = Freqs,
                Amplitude = OM,
                Phase = OP,
                HasFR = true,
                HasPhase = true,
                HasAmplitude = true
            };
        }


        /// <summary>
        /// Reads frequency, dB magnitude and phase from columns 0..2 of a text file; only lines
        /// that start with a digit are read. Fields after the fourth are ignored, and the Has flags
        /// mark only the columns the first data line holds.
        /// </summary>
        public static FrequencyResponse Import(string f)
        {
            FrequencyResponse fr = new FrequencyResponse();

            // Reads the text with the system's default encoding.
            var allLines = System.IO.File.ReadLines(f, Encoding.Default).ToArray();

            List<List<double>> Values = new List<List<double>>();
            List<double> Min = new List<double>();
            List<double> Max = new List<double>();

            // Keeps at most four columns; later fields are skipped.
            for (int i = 0; i < 4; i++)
            {
                Values.Add(new List<double>());
                Min.Add(double.MaxValue);
                Max.Add(double.MinValue);
            }

            int tmp;

            char Separator = '!';
            string Seps = ",;\t ";
            int Cols = 0;
            int Rows = 0;

            foreach (string l in allLines)
            {
                // Trims the line, strips quotes, and collapses runs of spaces by repeated halving.
                string line = l.Trim().Replace("\"", "").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ");

                if (line.Length > 0)
                {
                    // A line counts as data only if its first character is a digit. Headers and
                    // comments are skipped.
                    if (int.TryParse(line[0].ToString(), out tmp))
                    {
                        Rows++;
                        // The separator is chosen once, on the first data line: the candidate that
                        // gives the most fields wins, and on a tie the earlier one in Seps is
                        // kept.
                        if (Separator == '!')
                        {
                            foreach (var s in Seps)
                            {
                                if (Cols < line.Replace("  ", " ").Split(s).Length)
                                {
                                    Cols = (line).Split(s).Length;
                                    Separator = s;
                                }
                            }
                        }

                        var vals = (line).Split(Separator);
                        for (int i = 0; i < vals.Length && i < Values.Count; i++)
                        {
                            double val;
                            // A field that fails to parse is stored as 0, so the rows stay
                            // aligned.
                            double.TryParse(vals[i], out val);
                            Values[i].Add(val);
                            // Zeros are left out of the running Min and Max.
                            if (Min[i] > val && val != 0) { Min[i] = val; }
                            if (Max[i] < val && val != 0) { Max[i] = val; }

                        }
                    }
                }
            }

            // Cols comes from the first data line. Column 1 is dB magnitude and column 2 is phase.
            for (int i = 0; i < Cols; i++)
            {
                if (i == 0)
                {
                    fr.Frequency = Values[i].ToArray();
                }
                else if (i == 1)
                {
                    fr.HasFR = true;
                    fr.Magnitude = Values[i].ToArray();
                }
                else if (i == 2)
                {
                    fr.HasPhase = true;
                    fr.Phase = Values[i].ToArray();
                }
            }
            // HasMagnitude is set even when only a frequency column exists.
            fr.HasMagnitude = true;


            return fr;
        }
    }

    /// <summary>
    /// Converts component values to and from text with SI prefixes.
    /// </summary>
    public static class FriendlyValue
    {
      

        /// <summary>
        /// Designator must be non-empty, because its first character is read.
        /// </summary>
        public static string Unparse(double val, string Designator)
        {

            string Unit = "";
            string Desig = "";

            double UnitVal = val;

            // Picks the largest prefix whose threshold val reaches. For designators starting with
            // C the milli step is skipped, so 0.0047 gives 4700.000uF. Negative values fall to the
            // last branch and get no prefix.
            if (val >= 1000000) { Unit = "M"; UnitVal = val / 1000000; }
            else if (val >= 1000) { Unit = "k"; UnitVal = val / 1000; }
            else if (val >= 1) { Unit = ""; UnitVal = val; }
            else if (val >= 0.001 && Designator.ToUpper()[0] != 'C') { Unit = "m"; UnitVal = val * 1000; }
            else if (val >= 0.000001) { Unit = "u"; UnitVal = val * 1000000; }
            else if (val >= 0.000000001) { Unit = "n"; UnitVal = val * 1000000000; }
            else if (val >= 0.000000000001) { Unit = "p"; UnitVal = val * 1000000000000; }
            else { Unit = ""; UnitVal = val; }

            if (Designator.ToUpper()[0] == 'C') { Desig = "F"; } else if (Designator.ToUpper()[0] == 'L') { Desig = "H"; }

            // Example: 4700 with R1 gives 4.700k, and 2.2e-6 with C1 gives 2.200uF.
            return UnitVal.ToString("F3") + Unit + Desig;
        }

        /// <summary>
        /// Turns a prefixed value into a plain number in base units. The "a..b" form returns both
        /// ends scaled by the same suffix.
        /// </summary>
        public static string Parse(string val)
        {
            string fixedVal = val.ToLower();
            double mul = 0;
            double val2 = 0;
            bool ok = false;

            bool IsCoil = val.Contains("..");
            // mul is the divisor that brings the number to base units: p is 1e12 and k is 1/1000.
            if (fixedVal.EndsWith("p") || fixedVal.EndsWith("ph") || fixedVal.EndsWith("pf")) { mul = 1000000000000; }
            if (fixedVal.EndsWith("n") || fixedVal.EndsWith("nh") || fixedVal.EndsWith("nf")) { mul = 1000000000; }
            if (fixedVal.EndsWith("u") || fixedVal.EndsWith("uh") || fixedVal.EndsWith("uf")) { mul = 1000000; }
            if (fixedVal.EndsWith("k") || fixedVal.EndsWith("kh") || fixedVal.EndsWith("kf")) { mul = 1d / 1000d; }
            // A bare f or h suffix means no scaling, but only if no prefix matched.
            if (mul == 0)
            {
                if (fixedVal.EndsWith("f") || fixedVal.EndsWith("h")) { mul = 1; }
            }
            // These checks use the original case: lowercase m means milli and uppercase M means
            // mega, and they override earlier matches.
            if (val.EndsWith("m") || val.EndsWith("mh") || val.EndsWith("mf") || val.EndsWith("mH") || val.EndsWith("mF")) { mul = 1000d; }
            if (val.EndsWith("M") || val.EndsWith("Mh") || val.EndsWith("Mf") || val.EndsWith("MH") || val.EndsWith("MF")) { mul = 1d / 1000000d; }

            string X1 = "";
            double X2 = 0;

            if (IsCoil)
            {
                X1 = fixedVal.Split(new string[] { ".." }, StringSplitOptions.None)[0];
                fixedVal = fixedVal.Split(new string[] { ".." }, StringSplitOptions.None)[1];
            }

            if (mul != 0)
            {

                // Strips one suffix character, and a second if the first strip does not leave a
                // number. Example: 100nf becomes 100n, then 100.
                fixedVal = fixedVal.Substring(0, fixedVal.Length - 1);
                if (!double.TryParse(fixedVal, out val2))
                {
                    fixedVal = fixedVal.Substring(0, fixedVal.Length - 1);
                    ok = double.TryParse(fixedVal, out val2);
                }
                else
                {
                    ok = true;
                }
            }

            if (IsCoil)
            {
                if (ok && double.TryParse(X1, out X2))
                {
                    // Example: 1..2mH gives mul 1000 and returns 0.001..0.002.
                    return ((X2) / mul).ToString() + ".." + ((val2) / mul).ToString();
                }
            }
            if (ok && mul != 0)
            {
                return ((val2) / mul).ToString();
            }

            // Text with no recognised suffix, or no parsable number, is returned unchanged.
            return val; ;
        }
    }
}
