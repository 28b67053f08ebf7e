/*
 * Builds a 4096-sample wavetable in the constructor by inverse FFT of a set spectrum; Generate
 * replays it, wrapping pos to 0.
 */
using System;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;

namespace SOLRIZO.SoundIO
{	
	/// <summary>
	/// IFFT based generator
	/// </summary>
	[SignalGen("FFT Systhesizer")]
	public class Synthesizer : SignalGen
	{

		public double[] WaveTable;
		internal override double[] Generate(int samples, int batch)
		{
			PrepareBuffer(samples);

			for (int t = 0; t < samples; t++)
			{
				pos++;
				if (pos >= WaveTable.Length)
				{
					pos = 0;
				}
				processedBuffer[t] = WaveTable[pos];
			}
			return processedBuffer;
		}

		public Synthesizer()
		{
			Complex[] spec = new Complex[4096];
			// Bin 50 gives 50 cycles per table; harmonics 2 to 6 follow at -80 dB.
			int puls = 50;
			SetVal(spec, puls, -10, 0);
			SetVal(spec, puls * 2, -80, 10);
			SetVal(spec, puls * 3, -80, 20);
			SetVal(spec, puls * 4, -80, 30);
			SetVal(spec, puls * 5, -80, 40);
			SetVal(spec, puls * 6, -80, 50);
			Fourier.Inverse(spec, FourierOptions.NoScaling);
			WaveTable = spec.Select((Complex a) => a.Real).ToArray();
		}

		public void SetVal(Complex[] data, int pos, double dbValue, double degrees)
		{
			double amp = Math.Pow(10, dbValue / 20);
			data[pos] = Complex.FromPolarCoordinates(amp, 2 * Math.PI * (degrees + 90) / 360);
			// The mirror bin holds the conjugate so the result is real; unscaled, each pair yields
			// a sinusoid of peak 2·amp, about 0.63 at -10 dB.
			data[data.Length - pos] = Complex.FromPolarCoordinates(amp, 2 * Math.PI * -(degrees + 90) / 360);
		}

		volatile int pos = -1;
	}
}
