/*
 * Quantizes samples by scaling by maxV = 2^BitDepth, truncating toward zero and scaling back; at
 * BitDepth 8, 0.3 becomes 76.8, then 76, then 0.296875. A BitDepth of zero or less passes samples
 * through unchanged.
 */
using System;

namespace SOLRIZO.SoundIO
{
	/// <summary>
	/// Bit depth truncating modifer
	/// </summary>
	public class Truncation : SignalModifier
	{
		public int BitDepth;
		public double maxV;

		public Truncation()
		{
		}

		public Truncation(SignalGen innerSource, int bitDepth)
		{
			InnerSource = innerSource;
			this.BitDepth = bitDepth;
			if (BitDepth > 0)
			{
				this.maxV = Math.Pow(2, this.BitDepth);
			}
		}

		public override double[] Apply(double[] val)
		{
			PrepareBuffer(val.Length);

			for (int i = 0; i < val.Length; i++)
			{
				if (this.BitDepth > 0)
				{
					processedBuffer[i] = Math.Truncate(val[i] * maxV) / maxV;
				}
				else
				{
					processedBuffer[i] = val[i];
				}
			}

			return processedBuffer;
		}

	}
}
