using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace SOLRIZO.FFT.MKLWrapper
{
    /// <summary>
    /// The analyzer's FFT of real data: windowed in float through WindowFloat, transformed by
    /// MathNet.Numerics' managed FFT (the Intel MKL provider cannot be had), and scaled so that a
    /// sine of amplitude A on a bin reads |X| = A. Returns N/2 bins as RE/IM or as power
    /// (|X|², so 0 dB is a full-scale sine), averaged over AVG_Depth spectra when it is 1 or more.
    /// IsDelta is not used here: the residual is taken on the wave (SoundRecorder.SyncBuffer).
    /// </summary>
    public class FFTMKLF : FFT
    {
        private readonly FFTAverage average = new FFTAverage();

        public FFTResult ForwardR2C_AVG(double fs, double[] Data, WindowType windowType, int AVG_Depth, bool IsDelta)
        {
            return ForwardR2C_AVG(fs, Data, windowType, AVG_Depth, IsDelta, ResultType.Power);
        }

        public override FFTResult ForwardR2C_AVG(double fs, double[] Data, WindowType windowType, int AVG_Depth, bool IsDelta, ResultType resultType)
        {
            int N = Data.Length;
            WindowedResult windowed = WindowFloat(Data, windowType);
            var x = new Complex[N];
            for (int i = 0; i < N; i++)
            {
                x[i] = new Complex(windowed.DataF[i], 0);
            }
            Fourier.Forward(x, FourierOptions.NoScaling);

            double scale = 2 * Compensation.Amplitude / N;
            var re = new double[N / 2];
            var im = new double[N / 2];
            for (int i = 0; i < re.Length; i++)
            {
                re[i] = x[i].Real * scale;
                im[i] = x[i].Imaginary * scale;
            }

            var result = new FFTResult(re, im, windowed.SignalPower, windowed.SignalPeak, fs, Compensation);
            if (resultType == ResultType.Power)
                result.ToPower();
            average.Average(result, AVG_Depth);
            return result;
        }
    }
}
