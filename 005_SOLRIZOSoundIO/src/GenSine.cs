using System;

namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// Recursive sine calculation
	/// </summary>
	[SignalGen("Sine")]
	public class GenSine : SignalGen
	{
		double phase_rad;

		/// <summary>
		/// Gain
		/// </summary>
		[SignalGenParam("Level", "dB")]
		public double Level
		{
			get { return V2DB(gain_mul); }
			set { gain_mul = DB2V(value); }
		}
		double gain_mul;

		public double Fs { get; set; }
		double W;

		/// <summary>
		/// Fequency
		/// </summary>
		[SignalGenParam("F", "Hz")]
		public double F { get; set; }

		/// <summary>
		/// Phase shift
		/// </summary>
		[SignalGenParam("Phase", "deg")]
		public double Phase { get; set; }

		/// <summary>
		/// Phase noise (typically)
		/// </summary>
		[SignalGenParam("Phase Noise", "in")]
		SignalGen PhaseNoise { get; set; }

		double tempSeed;

		double maxPhase = Math.PI * 2;
		double pipi = Math.PI * 2;

		/// <summary>
		/// Default initialize (SignalFactory): -6 dB, 1 kHz at 48 kHz; Fs is set with the parameters
		/// </summary>
		public GenSine() : this(-6, 48000, 1000, 0)
		{
		}

		/// <summary>
		/// Full initialize
		/// </summary>
		/// <param name="dB">gain</param>
		/// <param name="fs">sample rate</param>
		/// <param name="f">fequency</param>
		/// <param name="degPhase">phase shift in degrees</param>
		/// <param name="phaseNoise">phase noise, should be +/-1</param>
		public GenSine(double dB, double fs, double f, double degPhase, SignalGen phaseNoise)
		{
			Fs = fs;
			F = f;
			Phase = degPhase;
			Level = dB;
			PhaseNoise = phaseNoise;
		}

		/// <summary>
		/// Full initialize
		/// </summary>
		/// <param name="dB">gain</param>
		/// <param name="fs">sample rate</param>
		/// <param name="f">fequency</param>
		/// <param name="degPhase">phase shift in degrees</param>
		public GenSine(double dB, double fs, double f, double degPhase)
		{
			Fs = fs;
			F = f;
			Phase = degPhase;
			Level = dB;
		}


		internal override double[] Generate(int samples, int batch)
		{
			// Recomputed on every call, so changes to F and Phase take effect on the next batch.
			W = (Math.PI * 2 * F) / Fs;
			phase_rad = Math.PI * 2 * Phase / 360;

			PrepareBuffer(samples);

			if (PhaseNoise != null)
			{
				// The noise source fills a buffer of the same length, which is indexed per sample
				// below.
				var pnNoise = PhaseNoise.Signal(samples, batch);

				for (int t = 0; t < samples; t++)
				{
					tempSeed += W;

					// tempSeed is kept within one period, so the argument of Sin does not grow and
					// lose precision over long runs.
					if (tempSeed > maxPhase)
					{
						tempSeed -= maxPhase;
					}

					// The noise is given in cycles; a value of 1 shifts the phase by a full turn.
					processedBuffer[t] = gain_mul * Math.Sin(tempSeed + phase_rad + pipi * pnNoise[t]);
				}
			}
			else
			{
				for (int t = 0; t < samples; t++)
				{
					tempSeed += W;

					if (tempSeed > maxPhase)
					{
						tempSeed -= maxPhase;
					}
					processedBuffer[t] = gain_mul * Math.Sin(tempSeed + phase_rad);
				}
			}

			return processedBuffer;
		}


	}
}
