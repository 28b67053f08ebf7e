/*
 * Adds harmonics 2 to 6 to each sample with the Chebyshev recurrence, so an input cos θ yields cos
 * nθ in hn; these are weighted by H2 to H6 and summed with the unchanged input.
 */
namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// Does additional simple distortion
	/// </summary>
	public class Distortion : SignalModifier
	{
		public double vi;
		public double h1;
		public double h2;
		public double h3;
		public double h4;
		public double h5;
		public double h6;

		public double H2;
		public double H3;
		public double H4;
		public double H5;
		public double H6;

		public Distortion()
		{
		}

		/// <summary>
		/// The dB arguments pass through DB2V into the weights; the parameterless constructor
		/// leaves them at zero, so Apply just copies the input.
		/// </summary>
		public Distortion(SignalGen innerSource, double dB_H2, double dB_H3, double dB_H4, double dB_H5, double dB_H6)
		{
			InnerSource = innerSource;
			H2 = DB2V(dB_H2);
			H3 = DB2V(dB_H3);
			H4 = DB2V(dB_H4);
			H5 = DB2V(dB_H5);
			H6 = DB2V(dB_H6);
		}


		public override double[] Apply(double[] val)
		{
			PrepareBuffer(val.Length);

			for (int i = 0; i < val.Length; i++)
			{
				vi = val[i];
				h1 = vi;
				h2 = 2 * vi * h1 - 1;
				h3 = 2 * vi * h2 - h1;
				h4 = 2 * vi * h3 - h2;
				h5 = 2 * vi * h4 - h3;
				h6 = 2 * vi * h5 - h4;

				processedBuffer[i] = h1 + H2 * h2 + H3 * h3 + H4 * h4 + H5 * h5 + H6 * h6;
			}
			return processedBuffer;
		}
	}
}
