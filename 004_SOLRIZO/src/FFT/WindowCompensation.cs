/*
 * Derives correction factors from a window's samples: Amplitude is the inverse of the mean, Power
 * the inverse of the RMS, and Noise is N*Σx²/(Σx)². Their dB forms are computed along with them.
 * An all-ones window gives 1 for all three. A static table maps each WindowType to its
 * FFTCorrection and is filled once through InitScallop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIZO.FFT
{
    public class WindowCompensation
    {
        public static Dictionary<WindowType, FFTCorrection> ScallopCorrection = new Dictionary<WindowType, FFTCorrection>();
        public double AmplitudeDB;
        public double PowerDB;
        public double NoiseDB;
        public double Amplitude = 1;
        public double Power = 1;
        public double Noise = 1;
        public WindowType Window;

        public static void InitScallop(List<FFTCorrection> data)
        {
            // Select is lazy, and Count forces it to run Add for every item. A repeated
            // WindowType, or a second call with the same types, throws from Dictionary.Add.
            int i = data.Select(a => { ScallopCorrection.Add(a.WindowType, a); return 0; }).Count();
        }

        /// <summary>
        /// Amplitude and Power use 20·log10 and Noise uses 10·log10, so Amplitude 2 gives about
        /// 6.02 dB.
        /// </summary>
        private void CalcDB()
        {
            {
                AmplitudeDB = Math.Log10(Amplitude) * 20;
                PowerDB = Math.Log10(Power) * 20;
                NoiseDB = Math.Log10(Noise) * 10;
            }
        }

        public WindowCompensation() { }
        public WindowCompensation(WindowType windowType)
        {
            Window = windowType;
        }
        public WindowCompensation(WindowType windowType, double[] data)
        {
            Window = windowType;
            double ampl = 0;
            double power = 0;
            double N = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                double x = data[i];
                ampl += x;
                power += x * x;
            }
            // A window whose samples sum to zero makes Amplitude infinite.
            Amplitude = 1 / (ampl / N);
            Power = Math.Sqrt(1 / (power / N));
            Noise = (power / ((ampl / N) * (ampl / N))) / N;
            CalcDB();
        }

        /// <summary>
        /// Same arithmetic as the constructor above, but Window stays at its default, None.
        /// </summary>
        public WindowCompensation(float[] data)
        {
            double ampl = 0;
            double power = 0;
            double N = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                double x = data[i];
                ampl += x;
                power += x * x;
            }
            Amplitude = 1 / (ampl / N);
            Power = Math.Sqrt(1 / (power / N));
            Noise = (power / ((ampl / N) * (ampl / N))) / N;
            CalcDB();
        }

        /// <summary>
        /// Copies every instance field, including the dB values, without recomputing them.
        /// </summary>
        public WindowCompensation Clone()
        {
            return new WindowCompensation
            {
                Amplitude = Amplitude,
                Power = Power,
                Noise = Noise,
                NoiseDB = NoiseDB,
                PowerDB = PowerDB,
                AmplitudeDB = AmplitudeDB,
                Window = Window
            };
        }
    }
    

}
