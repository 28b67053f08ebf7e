/*
 * Toggles between +1 and -1 with a phase accumulator: w is the fraction of a half period per
 * sample, so at fs 48000 and f 1000, w is 1/24 and the sign flips every 24 samples, giving one
 * cycle per 48.
 */
using System;

namespace SOLRIZO.SoundIO
{
	public class GenSquare : SignalGen
	{
		Random R = new Random(Guid.NewGuid().GetHashCode());

		double Fs;
		double F;

		double w;
		bool phase;

		double tempSeed;
		double v;

		double maxPhase = Math.PI * 2;


		double PhaseNoise;
		double Noise;
		double time;

		public GenSquare()
		{
		}

		public GenSquare(double fs, double f, bool Phase, double noise, double phaseNoise)
		{
			Fs = fs;
			F = f;
			w = 2.0 * f / fs;
			phase = Phase;
			PhaseNoise = phaseNoise;
			Noise = noise;
		}

		public GenSquare(double fs, double f, bool Phase)
		{
			Fs = fs;
			F = f;
			w = 2.0 * f / fs;
			phase = Phase;
		}

		internal override double[] Generate(int samples, int batch)
		{
			PrepareBuffer(samples);

			for (int t = 0; t < samples; t++)
			{
				// Each sample scales w by a random factor within ±PhaseNoise/2, and the change
				// carries over, so the frequency drifts.
				w = w * (1 + (R.NextDouble() - 0.5) * PhaseNoise);
				tempSeed += w;
				if (tempSeed > 1)
				{
					tempSeed--;
					phase = !phase;
				}


				if (phase)
				{
					processedBuffer[t] = 1 + (R.NextDouble() * 2 - 1) * Noise;
				}
				else
				{
					processedBuffer[t] = -1 + (R.NextDouble() * 2 - 1) * Noise;
				}
			}

			return processedBuffer;
		}
	}
}
