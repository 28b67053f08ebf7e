/*
 * Holds a sampled impulse response as an array plus an origin index at its main peak, and builds a
 * small algebra on it. Most operations return a new Impulse and set origin with FindOrigin, which
 * picks the first sample within 1% of the peak magnitude. Shift(0) and ShiftOrigin(0) return the
 * same instance instead. Convolution, deconvolution, inversion, addition and scaling are also
 * exposed as operators. The gate and filter helpers assume 44100 samples per second.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Providers.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace SOLRIZO.Tools.Filters
{
    public class Impulse
    {
        public double[] impulse;
        public int origin;

        /// <summary>
        /// Each line gives one value, taken from the second field when the line splits on ';', ','
        /// or tab, else from the whole line. Unparsable lines are skipped and not counted. Values
        /// are multiplied by 10 and kept from the first one whose magnitude exceeds trimLevel.
        /// </summary>
        public static Impulse Load(string f, double trimLevel)
        {
            var lines = File.ReadAllLines(f, System.Text.Encoding.Default);
            List<double> sss = new List<double>();
            var seps = ";,\t".ToCharArray();
            int i = 0;
            int trimStart = -1;
            int trimEnd = 0;
            foreach (var l in lines)
            {
                var parts = l.Split(seps).Select(a => a.Trim(" \t".ToCharArray())).ToArray();
                double val = 0;
                int index = 0;
                if (parts.Length > 1)
                    index = 1;
                if (double.TryParse(parts[index], out val))
                {
                    if (trimStart < 0 && Math.Abs(val) > trimLevel) trimStart = i;
                    if (Math.Abs(val) > trimLevel) trimEnd = i;

                    if (trimStart > -1)
                    {
                        sss.Add(val * 10);
                    }

                    i++;
                }
            }

            // Keeps trimEnd - trimStart samples. If parsed samples 3 and 7 are the first and last
            // above trimLevel, samples 3 to 6 remain.
            var impulse = sss.Take(trimEnd - trimStart).ToArray();


            var imp = new Impulse() { impulse = impulse, origin = 0 };
            imp.FindOrigin();
            return imp;
        }

        public static Impulse Dirac(int samples, int position)
        {
            var b = Enumerable.Repeat(0, samples).Select(a => (double)a).ToArray();
            b[position] = 1;
            return new Impulse() { impulse = b, origin = position };
        }
        /// <summary>
        /// Divides by the largest magnitude of either sign, so [0.5, -2] becomes [0.25, -1]; origin
        /// is kept.
        /// </summary>
        public Impulse Normalize()
        {
            var max = impulse.Max();
            var min = impulse.Min();
            if (Math.Abs(min) > max) max = Math.Abs(min);
            return new Impulse() { impulse = impulse.Select(a => a / max).ToArray(), origin = origin };
        }

        /// <summary>
        /// A positive count prepends zeros and moves origin later by the same amount. A negative
        /// count drops leading samples and moves origin earlier, possibly below zero.
        /// </summary>
        public Impulse Shift(int samples)
        {
            if (samples == 0)
            {
                return this;
            }
            else if (samples > 0)
            {
                return new Impulse() { origin = origin + samples, impulse = Enumerable.Repeat(0, samples).Select(a => (double)a).Concat(impulse).ToArray() };

            }
            else
            {
                return new Impulse() { origin = origin + samples, impulse = impulse.Skip(Math.Abs(samples)).ToArray() };
            }
        }

        /// <summary>
        /// Moves only the origin; the returned Impulse shares this array, so writes to one appear
        /// in the other.
        /// </summary>
        public Impulse ShiftOrigin(int samples)
        {
            if (samples == 0)
            {
                return this;
            }
            else if (samples > 0)
            {
                return new Impulse() { origin = origin + samples, impulse = impulse };

            }
            else
            {
                return new Impulse() { origin = origin + samples, impulse = impulse };
            }
        }
        /// <summary>
        /// Keeps the span from the first sample above trimLevel up to but not including the last
        /// one. Subtracting trimStart from origin keeps it on the same sample.
        /// </summary>
        public Impulse Trim(double trimLevel)
        {
            double val = 0;
            int trimStart = -1;
            int trimEnd = 0;
            for (int i = 0; i < impulse.Length; i++)
            {
                val = impulse[i];
                if (trimStart < 0 && Math.Abs(val) > trimLevel) trimStart = i;
                if (Math.Abs(val) > trimLevel) trimEnd = i;
            }
            return new Impulse() { impulse = impulse.Skip(trimStart).Take(trimEnd - trimStart).ToArray(), origin = origin - trimStart };
        }

        /// <summary>
        /// Changes this instance. For [0, 0.995, 1] the peak is 1 and index 1 is the first sample
        /// above 0.99, so origin becomes 1, not 2.
        /// </summary>
        public void FindOrigin()
        {
            double max = Math.Max(impulse.Max(), Math.Abs(impulse.Min()));
            for (int i = 0; i < impulse.Length; i++)
            {
                if (Math.Abs(impulse[i]) > max * 0.99)
                {
                    origin = i;
                    break;
                }
            }
        }

        /// <summary>
        /// gateLength is the travel time of sound over distance metres at 343 m/s, in 44.1 kHz
        /// samples; 1 m gives about 128.6. Samples before wStart pass unchanged. Samples in
        /// [wStart, wStop) are scaled by the last quarter of a Bartlett-Hann window four spans
        /// wide, a falling taper. Samples from wStop on are dropped.
        /// </summary>
        public Impulse Gate(double distance, double TailPercent)
        {
            FindOrigin();
            var wind = new MathNet.Filtering.Windowing.BartlettHannWindow();

            double gateLength = (distance * 44100 / 343);
            // With origin 100, distance 1 and TailPercent 0.1, wStart is 215 and wStop is 241,
            // giving a 26-sample taper.
            int wStart = (int)(origin + gateLength - gateLength * TailPercent);
            int wStop = (int)(origin + gateLength + gateLength * TailPercent);
            wind.Width = (wStop - wStart) * 4;
            wind.Precompute();

            var window = wind.CopyToArray().Skip(wind.Width / 2).ToArray();

            // When the gate point lies past the end of the data, this instance is returned as it
            // is.
            if (origin + gateLength > impulse.Length)
            {
                return this;
            }

            return new Impulse() { impulse = impulse.Take(wStop).Select((a, i) => i < wStart ? a : a * window[i - wStart + (wStop - wStart)]).ToArray(), origin = origin };
        }

        public Impulse Gate(double distance)
        {
            FindOrigin();

            double gateLength = (distance * 44100 / 343);

            if (origin + (int)gateLength > impulse.Length)
            {
                return this;
            }

            // Cuts the response at origin plus the travel-time length, with no taper.
            return new Impulse() { impulse = impulse.Take(origin + (int)gateLength).ToArray(), origin = origin };
        }
        public Impulse BandPass(double fLow, double fHigh)
        {
            // Convolving with MathNet.Filtering coefficients at 44100 Hz lengthens the response by
            // the coefficient count minus one. LowPass and HighPass below pass f/2 as the cutoff.
            var imp = new Impulse() { impulse = MathNet.Filtering.FIR.FirCoefficients.BandPass(44100, fLow, fHigh, 0), origin = 0 };

            return Convolve(imp);
        }

        public Impulse LowPass(double f)
        {
            var imp = new Impulse() { impulse = MathNet.Filtering.FIR.FirCoefficients.LowPass(44100, f/2, 1, 0), origin = 0 };

            return Convolve(imp);
        }


        public Impulse HighPass(double f)
        {
            var imp = new Impulse() { impulse = MathNet.Filtering.FIR.FirCoefficients.HighPass(44100, f / 2, 0), origin = 0 };

            return Convolve(imp);
        }

        public Impulse Multiply(double B)
        {
            return new Impulse() { impulse = impulse.Select(a => a * B).ToArray(), origin = origin};
        }
        /// <summary>
        /// Adds sample by sample from index 0 and zero-pads the shorter array. Origins are not
        /// aligned and the result keeps this origin, so [1, 2, 3] + [1] gives [2, 2, 3].
        /// </summary>
        public Impulse Add(Impulse B)
        {
            if (impulse.Length > B.impulse.Length)
            {
                return new Impulse() { impulse = impulse.Zip(B.impulse.Concat(Enumerable.Repeat(0.0, impulse.Length - B.impulse.Length)), (a, b) => a + b).ToArray(), origin = origin };
            }
            else
            {
                return new Impulse() { impulse = impulse.Concat(Enumerable.Repeat(0.0, B.impulse.Length - impulse.Length)).Zip(B.impulse, (a, b) => a + b).ToArray(), origin = origin };
            }
        }

        /// <summary>
        /// Builds the (2N - 1) × N full-convolution matrix of this response and solves it against
        /// imp padded to 2N - 1 entries, giving x such that this convolved with x approaches imp.
        /// For this = [a0, a1] the rows are [a0, 0], [a1, a0], [0, a1]. imp may be at most 2N - 1
        /// long.
        /// </summary>
        public Impulse DeConvolve2(Impulse imp)
        {
            double[] firstArray = this.impulse;
            int arraySize = firstArray.Length;
            MathNet.Numerics.LinearAlgebra.Double.DenseMatrix matrix =
                new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(2 * arraySize - 1, arraySize); //vert*horiz

            // Fills the top N rows with a[j - i] on and below the diagonal.
            for (var i = 0; i < arraySize; i++)
            {
                for (var j = i; j < arraySize; j++)
                {
                    var index = arraySize - (arraySize + i - j);
                    if (index >= 0 && index < arraySize)
                        matrix[j, i] = firstArray[index];
                }
            }


            // Fills rows N to 2N - 2: row 2N - 1 - j, column N - 1 - i gets a[N + i - j], which is
            // the same a[row - column] rule.
            for (var i = 0; i < arraySize; i++)
            {
                for (var j = i; j < arraySize; j++)
                {
                    var index = arraySize + i - j;
                    if (index >= 0 && index < arraySize)
                        matrix[2 * arraySize - j - 1, arraySize - i - 1] = firstArray[index];
                }
            }


            var B0 = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(
                imp.impulse.Concat(Enumerable.Repeat(0.0, 2 * arraySize - 1 - imp.impulse.Length)).ToArray());

            var x = matrix.Solve(B0);
            var ret = new Impulse() { impulse = x.ToArray(), origin = 0 };
            ret.FindOrigin();
            return ret;
        }

        /// <summary>
        /// Solves the same convolution system against a unit impulse at index N - 1, the middle of
        /// 2N - 1 entries. This response convolved with the result therefore approximates a delay
        /// of N - 1 samples.
        /// </summary>
        public Impulse Inverse()
        {
            double[] firstArray = this.impulse;
            int arraySize = firstArray.Length;
            MathNet.Numerics.LinearAlgebra.Double.DenseMatrix matrix =
                new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(2 * arraySize - 1, arraySize); //vert*horiz

            for (var i = 0; i < arraySize; i++)
            {
                for (var j = i; j < arraySize; j++)
                {
                    var index = arraySize - (arraySize + i - j);
                    if (index >= 0 && index < arraySize)
                        matrix[j, i] = firstArray[index];
                }
            }


            for (var i = 0; i < arraySize; i++)
            {
                for (var j = i; j < arraySize; j++)
                {
                    var index = arraySize + i - j;
                    if (index >= 0 && index < arraySize)
                        matrix[2 * arraySize - j - 1, arraySize - i - 1] = firstArray[index];
                }
            }


            var B0 = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(
              2 * arraySize - 1);
            B0[arraySize - 1] = 1;

            var x = matrix.Solve(B0);
            var ret = new Impulse() { impulse = x.ToArray(), origin = 0 };
            ret.FindOrigin();
            return ret;
        }
        
        /// <summary>
        /// Returns only the square lower-triangular part of the convolution matrix, sparse: [1, 2,
        /// 3] gives rows [1, 0, 0], [2, 1, 0], [3, 2, 1].
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<double> Toeplitz(double[] v)
        {
            
            int arraySize = v.Length;
            MathNet.Numerics.LinearAlgebra.Double.SparseMatrix matrix =
                new MathNet.Numerics.LinearAlgebra.Double.SparseMatrix(arraySize, arraySize); //vert*horiz

            for (var i = 0; i < arraySize; i++)
            {
                for (var j = i; j < arraySize; j++)
                {
                    var index = arraySize - (arraySize + i - j);
                    if (index >= 0 && index < arraySize)
                        matrix[j, i] = v[index];
                }
            }

            return matrix;
        }

        /// <summary>
        /// Undoes Convolve by recursion: x[i] is A[i] minus the already solved x[j]·B[i - j],
        /// divided by B[0]. With A = [2, 5, 3] and B = [1, 1], x0 = 2 and x1 = 5 - 2 = 3,
        /// recovering [2, 3]. The output has A.Length - B.Length + 1 samples, and the lower bound
        /// on j keeps i - j inside B.
        /// </summary>
        public Impulse DeConvolve(Impulse b)
        {
            double[] A0 = this.impulse;
            double[] B0 = b.impulse;

            var x = new double[impulse.Length - b.impulse.Length + 1];

            for (int i = 0; i < x.Length; i++)
            {
                x[i] = A0[i];
                for (int j = Math.Max(i - B0.Length + 1, 0); j < i; j++)
                {
                    x[i] = x[i] - x[j] * B0[i - j];
                }
                x[i] = x[i] / B0[0];
            }

            // FindOrigin overwrites the origin copied here.
            var ret = new Impulse() { impulse = x, origin = this.origin };
            ret.FindOrigin();
            return ret;
        }

        /// <summary>
        /// Full linear convolution of length N + M - 1; [1, 2] with [1, 1] gives [1, 3, 2].
        /// </summary>
        public Impulse Convolve(Impulse b)
        {
            var C = new double[impulse.Length + b.impulse.Length-1];
            for (int i = 0; i < impulse.Length; i++)
            {
                for (int j = 0; j < b.impulse.Length; j++)
                {
                    C[i + j] += impulse[i] * b.impulse[j];
                }
            }

            Impulse ret = new Impulse() { impulse = C, origin = this.origin };
            ret.FindOrigin();
            return ret;

        }
        public static Impulse operator *(Impulse A, Impulse B)
        {
            return A.Convolve(B);
        }

        /// <summary>
        /// Dividing by an Impulse uses the recursive DeConvolve, not the matrix-based DeConvolve2.
        /// </summary>
        public static Impulse operator /(Impulse A, Impulse B)
        {
            return A.DeConvolve(B);
        }
        public static Impulse operator +(Impulse A, Impulse B)
        {
            return A.Add(B);
        }
        public static Impulse operator -(Impulse A, Impulse B)
        {
            return A.Add(B.Multiply(-1));
        }
        public static Impulse operator *(Impulse A, double B)
        {
            return A.Multiply(B);
        }
        public static Impulse operator /(Impulse A, double B)
        {
            return A.Multiply(1 / B);
        }
        public static Impulse operator *(double B, Impulse A)
        {
            return A.Multiply(B);
        }
        /// <summary>
        /// Dividing a number by an Impulse scales the matrix-based Inverse by that number.
        /// </summary>
        public static Impulse operator /(double B, Impulse A)
        {
            return A.Inverse().Multiply(B);
        }
    }
}
