/*
 * Turns the powers of three neighbouring FFT bins into a CorrectionData that holds a frequency
 * offset, a gain and a phase, using per-window lookup tables. Correct(b1, b2, b3) takes the dB
 * difference between the larger neighbour and the centre bin and searches DifferenceDB for it. It
 * turns that difference into a fractional table index and reads CorrectionDB and CorrectionPhase
 * at that index. CorrectionData then applies the result to a bin's frequency, power, phase or
 * complex value. DifferenceDB, CorrectionDB and CorrectionPhase must be filled, with equal
 * lengths, before Correct runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIZO.FFT
{
    public class FFTCorrection
    {
        public WindowType WindowType;
        public double[] DifferenceDB;   // FFT Output Difference in dB  //
        public double[] CorrectionDB;   // FFT Amp Correction in dB  //
        public double[] CorrectionPhase; // FFT Phase Correction in Radians //
        public double[] DifferencePowerRatio;   // FFT Output Difference as power ratio  //
        public double[] CorrectionPowerRatio;   // FFT Amp Correction as power ratio  //

        /// <summary>
        /// Call after DifferenceDB and CorrectionDB are set. Each dB entry becomes 10^(x/10), so 3
        /// dB becomes about 1.995.
        /// </summary>
        public void CalcMissing()
        {
            DifferencePowerRatio = DifferenceDB.Select(x => Math.Pow(10, x / 10)).ToArray();
            CorrectionPowerRatio = CorrectionDB.Select(x => Math.Pow(10, x / 10)).ToArray();
        }
        public List<double[]> FR; // Frequency Response Curves //

        /// <summary>
        /// Straight-line value at x2 on the line through (x1,y1) and (x3,y3); if x1 equals x3 the
        /// result is infinite or NaN.
        /// </summary>
        private double Interpolate(double x1, double y1, double x3, double y3, double x2)
        {
            return y1 + ((x2 - x1) * (y3 - y1) / (x3 - x1));
        }

        /// <summary>
        /// Squares the magnitudes of bins idx-1, idx and idx+1, so idx must have a valid bin on
        /// each side.
        /// </summary>
        public void Correct(double[] RE, double[] IM, int idx)
        {
            double dB1 = RE[idx - 1] * RE[idx - 1] + IM[idx - 1] * IM[idx - 1];
            double dB2 = RE[idx - 0] * RE[idx - 0] + IM[idx - 0] * IM[idx - 0];
            double dB3 = RE[idx + 1] * RE[idx + 1] + IM[idx + 1] * IM[idx + 1];
            Correct(dB1, dB2, dB3);
        }

        public struct CorrectionData
        {
            public double FrequencyOffset;
            public double GainDB;
            public double Phase;
            /// <summary>
            /// Bin n sits at n*Fs/N; this adds FrequencyOffset times Fs/N, so an offset of 0.25
            /// moves the frequency a quarter of that step.
            /// </summary>
            public double FixF(int n, int N, double Fs)
            {
                double Nyquist = Fs / N;
                return (n * Fs / N) + (Nyquist * FrequencyOffset);
            }
            /// <summary>
            /// Power scales by 10^(GainDB/10), so 6 dB multiplies it by about 3.98.
            /// </summary>
            public double FixPower(double pow)
            {
                return pow * Math.Pow(10, GainDB / 10);
            }
            public double FixPhase(double phase)
            {
                return phase + Phase;
            }
            /// <summary>
            /// Magnitude scales by 10^(GainDB/20), the amplitude form of the same gain (6 dB gives
            /// about 1.995), and the angle is rotated by Phase.
            /// </summary>
            public System.Numerics.Complex FixComplex(double RE, double IM)
            {
                double phase = Math.Atan2(IM, RE) + Phase;
                return System.Numerics.Complex.FromPolarCoordinates(Math.Sqrt(RE * RE + IM * IM) * Math.Pow(10, GainDB / 20), phase);
            }
        }

        public CorrectionData Correct(double b1, double b2, double b3)
        {
            double power1 = Math.Log10(b1) * 10;
            double power2 = Math.Log10(b2) * 10;
            double power3 = Math.Log10(b3) * 10;

            // The offset sign follows the louder neighbour: it is positive when the right bin b3
            // exceeds b1.
            bool isRight = b1 < b3;
            double bigger = Math.Max(power1, power3) - power2;

            int pos = DifferenceDB.Length - 1;
            // Takes the first entry above bigger, which relies on DifferenceDB rising with index,
            // then steps back one if the previous entry is closer; with no entry above, the last
            // one is used.
            for (int i = 0; i < DifferenceDB.Length; i++)
            {
                if (bigger < DifferenceDB[i])
                {
                    pos = i;
                    if (i > 0 && Math.Abs(bigger - DifferenceDB[i]) > Math.Abs(bigger - DifferenceDB[i - 1]))
                    {
                        pos = i - 1;
                    }
                    break;
                }
            }

            double ba, bb, bc;
            ba = bb = bc = 0;

            // Forcing pos to at least 1 keeps pos-1 a valid index for the interpolation below.
            if (pos == 0) pos = 1;

            // Inverts the table to get a fractional index; a bigger halfway between entries 3 and
            // 4 gives ba = 3.5.
            ba = Interpolate(DifferenceDB[pos], pos, DifferenceDB[pos - 1], pos - 1, bigger) / 1.0;
            // for Power Amplitude deviation //
            bb = Interpolate(pos, CorrectionDB[pos], pos - 1, CorrectionDB[pos - 1], ba) / 1.0;
            bc = Interpolate(pos, CorrectionPhase[pos], pos - 1, CorrectionPhase[pos - 1], ba) / 1.0;
            // The table's last index maps to half a bin. With 11 entries, ba = 3.5 gives
            // 0.5*3.5/10 = 0.175.
            ba = 0.5 * ba / (DifferenceDB.Length - 1.0);
            
            return new CorrectionData
            {
                FrequencyOffset = (isRight ? 1.0 : -1.0) * ba,
                GainDB = -1.0 * bb,
                Phase = -1.0 * bc,
            };
        }

        public FFTCorrection() { }

    }
}
