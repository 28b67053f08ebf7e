/*
 * Holds one spectrum, either as RE/IM arrays or as a Power array, with ResultType saying which is
 * live. ToPower and ToPower_Squared turn the complex form into the power form in place, reusing
 * the RE array and dropping RE and IM. The static Math methods combine two results bin by bin into
 * A. Depending on the operation they add, subtract, average, multiply, divide or cross-correlate,
 * or they merge a band of bins through Merge or Maximize. The FFTResult overload returns A itself,
 * or null when cross-correlation is asked of inputs that are not both complex. It can also turn B
 * into its power form.
 */
using System;
using System.Linq;

namespace SOLRIZO.FFT
{
    /// <summary>
    /// Power means only the Power array is valid; Complex means RE and IM are valid and Power may
    /// be unset.
    /// </summary>
    public enum ResultType
    {
        Power,      // Power or Amplitde //
        Complex,    // RE and IM array are used
    }

    public class FFTResult
    {
        /// <summary>
        /// Values start at 1000, with gaps at 1004 and between 1010 and 1018; each value carries a
        /// Display label.
        /// </summary>
        public enum MathOperations
        {
            [SOLRIZO.UI.Tools.Display("_None")] None = 10 * 100 + 0, // FFT Merge Operation                
            [SOLRIZO.UI.Tools.Display("_L+R")] SpecAdd = 10 * 100 + 1, // FFT Merge Operation //   
            [SOLRIZO.UI.Tools.Display("_L-R")] SpecSubstractAB = 10 * 100 + 2, // FFT Merge Operation //
            [SOLRIZO.UI.Tools.Display("_R-L")] SpecSubstractBA = 10 * 100 + 3, // FFT Merge Operation //
            [SOLRIZO.UI.Tools.Display("L*R")] SpecMul = 10 * 100 + 5, // FFT Merge Operation //
            [SOLRIZO.UI.Tools.Display("L/R")] SpecDivAB = 10 * 100 + 6, // FFT Merge Operation //
            [SOLRIZO.UI.Tools.Display("R/L")] SpecDivBA = 10 * 100 + 7, // FFT Merge Operation //
            [SOLRIZO.UI.Tools.Display("_AVG")] SpecAverage = 10 * 100 + 8, // FFT Merge Operation //   
            [SOLRIZO.UI.Tools.Display("XCorr")]  CrossCorrelation = 10 * 100 + 9, // FFT Correlation
            [SOLRIZO.UI.Tools.Display("Merge")]  SpecMerge = 10 * 100 + 19, // Merge Mode
        }

        public ResultType ResultType;
        public WindowCompensation Compensation;
        public double SignalPower; // RMS OF I and Q, not the bin amplitude!!! //
        public double SignalPeak; // Abs peak value 
        public double[] Power; // For !Complex
        public double[] RE;
        public double[] IM;
        /// <summary>
        /// Both constructors set this to twice the array length, so the arrays hold half of the
        /// transform.
        /// </summary>
        public int FFTLength;
        public double Fs;
        public double BinWidth; // ie Fs/FFTLen //

        /// <summary>
        /// Each name reads as outer band, inner band, outer band; Math maps LRL and RRL to Merge
        /// with A2B true and LLR and RRL to a band starting at bin 0. Maximize keeps the louder
        /// of A and B in every bin.
        /// </summary>
        public enum MergeMode
        {
            [SOLRIZO.UI.Tools.Display("LRL")] LRL = 0,
            [SOLRIZO.UI.Tools.Display("RLR")] RLR = 1,
            [SOLRIZO.UI.Tools.Display("LLR")] LLR = 2,
            [SOLRIZO.UI.Tools.Display("RRL")] RRL = 3,
            [SOLRIZO.UI.Tools.Display("Max")] Maximize = 4,
        }

        /// <summary>
        /// A = 10^(dB_Correction/10), so 3 dB gives about 1.995. Complex bins become
        /// sqrt(re²+im²)*A, and stored power values become sqrt(value)*A. Unlike ToPower, the
        /// output is a magnitude, not a squared magnitude.
        /// </summary>
        public void ToPower_Squared(double dB_Correction) // RE, IM to Power
        {
            double A = System.Math.Pow(10, dB_Correction / 10);
            if (ResultType == ResultType.Complex)
            {
                for (int i = 0; i < RE.Length; i++)
                {
                    double re = RE[i];
                    double im = IM[i];
                    RE[i] = System.Math.Sqrt(re * re + im * im) * A;
                }
                ResultType = ResultType.Power;
                // The magnitudes live in the old RE array. Clearing RE and IM leaves Power as the
                // only data, matching the new ResultType.
                Power = RE;
                IM = null;
                RE = null;
                return;
            }
            for (int i = 0; i < Power.Length; i++)
            {                
                Power[i] = System.Math.Sqrt(Power[i]) * A;
            }
        }

        /// <summary>
        /// Stores re²+im² with no scaling, and does nothing if the result is already Power.
        /// </summary>
        public void ToPower() // RE, IM to Power
        {
            if (ResultType == ResultType.Complex)
            {
                for (int i = 0; i < RE.Length; i++)
                {
                    double re = RE[i];
                    double im = IM[i];
                    RE[i] = re * re + im * im;
                }
                ResultType = ResultType.Power;
                Power = RE;
                IM = null;
                RE = null;
            }
        }

        /// <summary>
        /// For example, 512 bins at Fs = 48000 give FFTLength 1024 and BinWidth 46.875.
        /// </summary>
        public FFTResult(double[] power, double signalPower, double signalPeak, double fs, WindowCompensation compensation)
        {
            SignalPeak = signalPeak;
            SignalPower = signalPower;
            Fs = fs;
            FFTLength = power.Length * 2;
            BinWidth = Fs / FFTLength;
            Power = power;
            ResultType = ResultType.Power;
            Compensation = compensation;
        }
        public FFTResult(double[] re, double[] im, double signalPower, double signalPeak, double fs, WindowCompensation compensation)
        {
            SignalPeak = signalPeak;
            SignalPower = signalPower;
            Fs = fs;
            FFTLength = re.Length * 2;
            BinWidth = Fs / FFTLength;
            RE = re;
            IM = im;
            ResultType = ResultType.Complex;
            Compensation = compensation;
        }

        public void Compensate()
        {

        }

        // MATH METHODS //

        public static void Math(double[] A, double[] B, MathOperations math)
        {
            // In-place : A is treated as Return Value
            if (math == MathOperations.SpecAdd)
            {
                // A is overwritten and B is read at each index of A, so B must be at least as long
                // as A. None, CrossCorrelation and SpecMerge match no branch and leave A
                // unchanged.
                for (int i = 0; i < A.Length; i++)
                {
                    A[i] = A[i] + B[i];
                }
            }
            if (math == MathOperations.SpecSubstractAB)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    A[i] = A[i] - B[i];
                }
            }
            if (math == MathOperations.SpecSubstractBA)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    A[i] = B[i] - A[i];
                }
            }
            if (math == MathOperations.SpecMul)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    A[i] = A[i] * B[i];
                }
            }
            if (math == MathOperations.SpecDivAB)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    // Bins with a zero divisor keep A's old value rather than becoming infinite.
                    if (B[i] != 0)
                    {
                        A[i] = A[i] / B[i];
                    }
                }
            }
            if (math == MathOperations.SpecDivBA)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    if (A[i] != 0)
                    {
                        A[i] = B[i] / A[i];
                    }
                }
            }
            if (math == MathOperations.SpecAverage)
            {
                for (int i = 0; i < A.Length; i++)
                {
                    A[i] = (B[i] + A[i]) / 2;
                }
            }
        }

        /// <summary>
        /// Writes B's bins into A. With A2B it copies bins from SampleStart up to, but not
        /// including, SampleStop. Without A2B it copies everything outside that band, so A keeps
        /// only its own band. For example, start 80 and stop 120 with A2B replace bins 80 to 119.
        /// </summary>
        public static void Merge(FFTResult A, FFTResult B, int SampleStart, int SampleStop, bool A2B)
        {
            FFTResult Inplace = null;
            FFTResult temp = null;
            Inplace = A;
            temp = B;

            // The length comes from whichever of A's arrays is live; B must be the same ResultType
            // and at least as long.
            int length = Inplace.ResultType == ResultType.Complex ? Inplace.RE.Length : Inplace.Power.Length;
            // The range is clamped to the array, so the stop is at most the length and the start
            // at least 0. A start past the stop makes the A2B loops copy nothing.
            int StopSample = System.Math.Min(SampleStop, length);
            int StartSample = System.Math.Max(SampleStart, 0);
            if (SampleStart == -1)
                StartSample = 0;
            if (A2B) //R->L  -- ie A(L) gets the R signal
            {
                // Oh, A special case, use R's data here
                if (Inplace.ResultType == ResultType.Complex)
                {
                    for (int i = StartSample; i < StopSample; i++)
                    {
                        Inplace.RE[i] = temp.RE[i];
                    }
                    for (int i = StartSample; i < StopSample; i++)
                    {
                        Inplace.IM[i] = temp.IM[i];
                    }
                }
                else
                {
                    for (int i = StartSample; i < StopSample; i++)
                    {
                        Inplace.Power[i] = temp.Power[i];
                    }
                }
            }
            if (!A2B) //L->R -- ie A(L) keeps it's data as L
            {
                // Use A's data and B's
                if (Inplace.ResultType == ResultType.Complex)
                {
                    for (int i = 0; i < StartSample; i++)
                    {
                        Inplace.RE[i] = temp.RE[i];
                    }
                    for (int i = 0; i < StartSample; i++)
                    {
                        Inplace.IM[i] = temp.IM[i];
                    }
                    for (int i = StopSample; i < Inplace.RE.Length; i++)
                    {
                        Inplace.RE[i] = temp.RE[i];
                    }
                    for (int i = StopSample; i < Inplace.RE.Length; i++)
                    {
                        Inplace.IM[i] = temp.IM[i];
                    }
                }
                else
                {
                    for (int i = 0; i < StartSample; i++)
                    {
                        Inplace.Power[i] = temp.Power[i];
                    }
                    for (int i = StopSample; i < temp.Power.Length; i++)
                    {
                        Inplace.Power[i] = temp.Power[i];
                    }
                }
            }
        }

        /// <summary>
        /// Copies into A every bin where B is louder.
        /// </summary>
        public static void Maximize(FFTResult A, FFTResult B)
        {
            // Compares squared magnitudes and copies RE and IM together so that each bin keeps a
            // consistent phase; on a tie A's bin stays.
            if (A.ResultType == ResultType.Complex)
            {
                for (int i = 0; i < A.RE.Length; i++)
                {
                    if (B.RE[i] * B.RE[i] + B.IM[i] * B.IM[i] > A.RE[i] * A.RE[i] + A.IM[i] * A.IM[i])
                    {
                        A.RE[i] = B.RE[i];
                        A.IM[i] = B.IM[i];
                    }
                }
            }
            else
            {
                for (int i = 0; i < A.Power.Length; i++)
                {
                    A.Power[i] = System.Math.Max(A.Power[i], B.Power[i]);
                }
            }
        }

        /// <summary>
        /// Works on and returns A itself, not a copy. isComplex chooses complex arithmetic on
        /// RE/IM; otherwise both inputs become power and go through the array overload.
        /// </summary>
        public static FFTResult Math(FFTResult A, FFTResult B, MathOperations math, bool isComplex, MergeMode mergeMode, int centerSample, int spanSamples)
        {
            bool rcomplex = A.ResultType == ResultType.Complex && B.ResultType == ResultType.Complex;

            if (math == MathOperations.CrossCorrelation && !rcomplex)
            {
                return null;// Failed - skip this calculation
            }

            // Complex vs Power //
            if (isComplex)
            {
                // These four are linear, so applying the array Math to RE and IM separately gives
                // the complex result.
                if (math == MathOperations.SpecAdd ||
                    math == MathOperations.SpecAverage ||
                    math == MathOperations.SpecSubstractAB ||
                    math == MathOperations.SpecSubstractBA)
                {
                    Math(A.RE, B.RE, math);
                    Math(A.IM, B.IM, math);
                }
                if (math == MathOperations.CrossCorrelation ||
                    math == MathOperations.SpecMul ||
                    math == MathOperations.SpecDivAB ||
                    math == MathOperations.SpecDivBA)
                {
                    if (math == MathOperations.CrossCorrelation)
                    {
                        for (int i = 0; i < A.RE.Length; i++)
                        {
                            double re = A.RE[i];
                            double im = A.IM[i];
                            // A times the conjugate of B: A = 1+2i and B = 3+4i give 11+2i.
                            A.RE[i] = re * B.RE[i] + im * B.IM[i];
                            A.IM[i] = im * B.RE[i] - re * B.IM[i];
                        }
                    }
                    if (math == MathOperations.SpecMul)
                    {
                        for (int i = 0; i < A.RE.Length; i++)
                        {
                            double re = A.RE[i];
                            double im = A.IM[i];
                            // Complex product: (1+2i)(3+4i) = -5+10i.
                            A.RE[i] = re * B.RE[i] - im * B.IM[i];
                            A.IM[i] = re * B.IM[i] + im * B.RE[i];
                        }
                    }
                    if (math == MathOperations.SpecDivAB)
                    {
                        for (int i = 0; i < A.RE.Length; i++)
                        {
                            double re = B.RE[i];
                            double im = B.IM[i];
                            double re2 = A.RE[i];
                            double im2 = A.IM[i];
                            // The denominator is |B|^2, giving A/B for the operation named L/R;
                            // bins where B is zero are left unchanged.
                            double sm = re * re + im * im;
                            if (sm != 0)
                            {
                                // A = 1+2i and B = 3+4i give sm = 25 and (11+2i)/25 = 0.44+0.08i.
                                A.RE[i] = (re2 * re + im2 * im) / sm;
                                A.IM[i] = (im2 * re - re2 * im) / sm;
                            }
                        }
                    }
                    if (math == MathOperations.SpecDivBA)
                    {
                        for (int i = 0; i < A.RE.Length; i++)
                        {
                            double re = A.RE[i];
                            double im = A.IM[i];
                            double re2 = B.RE[i];
                            double im2 = B.IM[i];
                            // Here the denominator is |A|^2, giving B/A for the operation named
                            // R/L; bins where A is zero are left unchanged.
                            double sm = re * re + im * im;
                            if (sm != 0)
                            {
                                A.RE[i] = (re2 * re + im2 * im) / sm;
                                A.IM[i] = (im2 * re - re2 * im) / sm;
                            }
                        }
                    }
                }
            }

            // Now we perform Merging if requested

            if (math == MathOperations.SpecMerge)
            {
                // Normal: A(L) gets B(R), B keeps it's data                
                int SampleStart = centerSample - (spanSamples / 2);
                // Integer halving drops the odd bin: center 100 with span 41 gives 80 to 120, the
                // same as span 40.
                int SampleStop = centerSample + (spanSamples / 2);
                if (mergeMode == MergeMode.LLR || mergeMode == MergeMode.RRL)
                {
                    SampleStart = 0;                    
                }
                if (mergeMode == MergeMode.Maximize)
                    Maximize(A, B);
                else
                    Merge(A, B, SampleStart, SampleStop, (mergeMode == MergeMode.RRL || mergeMode == MergeMode.LRL));

            }
            // Power //
            if (!isComplex)
            {
                // Both inputs are turned into squared magnitude in place, so B also loses its
                // RE/IM data. A merge done above stays, because SpecMerge matches no array
                // operation.
                if (A.ResultType == ResultType.Complex)
                    A.ToPower();
                if (B.ResultType == ResultType.Complex)
                    B.ToPower();
                Math(A.Power, B.Power, math);
            }

            return A;
        }


    }

}
