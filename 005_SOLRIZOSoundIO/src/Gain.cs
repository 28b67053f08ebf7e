/*
 * Scales each sample by GainValue, which the two-argument constructor derives from a dB level
 * through DB2V; the parameterless constructor leaves it at zero.
 */
namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// Gain with dB support
	/// </summary>
	public class Gain : SignalModifier
	{
		public double GainValue;

		public Gain()
		{
		}

		public Gain(SignalGen src, double dB)
		{
			InnerSource = src;
			GainValue = DB2V(dB);
		}


		public override double[] Apply(double[] val)
		{
			PrepareBuffer(val.Length);

			for (int i = 0; i < val.Length; i++)
			{
				processedBuffer[i] = GainValue * val[i];
			}

			return processedBuffer;
		}
	}
}
