using System;

namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// Random number at a normal distribution, also called Gaussian noise
	/// </summary>
	[SignalGen("White Gaussian Noise")]
	public class GenNoiseGauss : SignalGen
	{
		public double Mean;
		public double StdDev;

		/// <summary>
		/// Seeding from a new Guid keeps instances created at the same moment from sharing one
		/// sequence.
		/// </summary>
		Random r = new Random(Guid.NewGuid().GetHashCode());

		public GenNoiseGauss()
		{
			Mean = 0;
			StdDev = 1;
		}

		public GenNoiseGauss(double mean, double stdDev)
		{
			Mean = mean;
			StdDev = stdDev;
		}


		internal override double[] Generate(int samples, int batch)
		{
			PrepareBuffer(samples);

			for (int t = 0; t < samples; t++)
			{
				// Subtracting from 1 keeps u1 out of zero, so the log stays finite.
				double u1 = 1.0 - r.NextDouble(); //uniform(0,1] random doubles
				double u2 = 1.0 - r.NextDouble();
				// Box-Muller transform: two uniforms give one standard normal value, and the
				// second possible value is dropped.
				double randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) *
							 Math.Sin(2 * Math.PI * u2); //random normal(0,1)
				double randNormal = Mean + StdDev * randStdNormal; //random normal(mean,stdDev^2)
				processedBuffer[t] = randNormal;
			}
			return processedBuffer;
		}
	}
}
