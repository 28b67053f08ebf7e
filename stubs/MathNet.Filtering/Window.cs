// Stand-in for the MathNet.Filtering package (not served here): the window base class and the
// built-in windows that this repo calls, computed by MathNet.Numerics.Window.
using System;

namespace MathNet.Filtering.Windowing
{
    public abstract class Window
    {
        private int width;
        private double[] coefficients;

        public int Width
        {
            get { return width; }
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
                width = value;
                coefficients = null;
            }
        }

        public void Precompute()
        {
            if (coefficients != null) return;
            coefficients = width == 1 ? new[] { 1.0 } : ComputeWindowCore(width);
        }

        /// <summary>
        /// Returns a copy, so callers may keep or change it.
        /// </summary>
        public double[] CopyToArray()
        {
            Precompute();
            return (double[])coefficients.Clone();
        }

        protected abstract double[] ComputeWindowCore(int width);
    }

    public class BartlettHannWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.BartlettHann(width);
    }

    public class BartlettWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Bartlett(width);
    }

    public class BlackmanHarrisWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.BlackmanHarris(width);
    }

    public class BlackmanNuttallWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.BlackmanNuttall(width);
    }

    public class BlackmanWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Blackman(width);
    }

    public class CosineWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Cosine(width);
    }

    public class HammingWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Hamming(width);
    }

    public class HannWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Hann(width);
    }

    public class LanczosWindow : Window
    {
        protected override double[] ComputeWindowCore(int width) => MathNet.Numerics.Window.Lanczos(width);
    }
}
