/*
 * Produces uniform noise in [-gain_mul, gain_mul) by mapping NextDouble from [0,1) to [-1,1) and
 * scaling it; Level reads and writes gain_mul through V2DB and DB2V.
 */
using System;

namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// White noise generator
	/// </summary>
	[SignalGen("White Noise")]
	public class GenNoiseWhite : SignalGen
	{
		[SignalGenParam("Level", "dB")]
		public double Level
		{
			get { return V2DB(gain_mul); }
			set { gain_mul = DB2V(value); }
		}

		Random r = new Random();
		double gain_mul = 1;

		/// <summary>
		/// Default constructor
		/// </summary>
		public GenNoiseWhite()
		{
			// A gain of 1 gives the full [-1,1) range.
			gain_mul = 1;
		}

		/// <summary>
		/// Level initialized
		/// </summary>
		public GenNoiseWhite(double dB)
		{
			gain_mul = DB2V(dB);
		}


		internal override double[] Generate(int samples, int batch)
		{
			PrepareBuffer(samples);
			for (int t = 0; t < samples; t++)
			{
				processedBuffer[t] = (r.NextDouble() * 2 - 1) * gain_mul;
			}
			return processedBuffer;
		}

	}
}
