/*
 * Builds signal graphs out of nodes. A node either makes its own samples through an overridden
 * Generate, or, when both Lh and Rh are set, combines its two children's buffers sample by sample.
 * Arithmetic operators and the modifier methods return new nodes that hold existing ones, so an
 * expression such as a + b * 2 forms a tree. Callers pull a block with Signal(samples, batch), and
 * leaf nodes regenerate only when the batch number changes. Each node writes into its own
 * processedBuffer and returns it.
 */
using System;
using SOLRIZO.Tools;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public class SignalGen:ChangesNotifier
    {
        #region Mixer

        /// <summary>
        /// Children of a mixer node. A node is treated as a mixer only when both children are
        /// non-null; otherwise Signal falls through to the batch cache and Generate.
        /// </summary>
        SignalGen Lh = null;
        SignalGen Rh = null;
        MathOp Op;
        public enum MathOp
        {
            Add, Subst, Mul, Div
        }

        #endregion Mixer

        #region Modifiers

        /// <summary>
        /// Each modifier returns a new node that takes this one as its source.
        /// </summary>
        public SignalGen Truncate(int bits)
        {
            return new Truncation(this, bits);
        }

        public SignalGen Distort(double dB_H2, double dB_H3, double dB_H4, double dB_H5, double dB_H6)
        {
            return new Distortion(this, dB_H2, dB_H3, dB_H4, dB_H5, dB_H6);
        }

        public SignalGen Gain(double dB)
        {
            return new Gain(this, dB);
        }

        #endregion Modifiers

        #region Public
        public SignalGen()
        {

        }

        public SignalGen(SignalGen lh, SignalGen rh, MathOp op)
        {
            Lh = lh;
            Rh = rh;
            Op = op;
        }

        /// <summary>
        /// A double operand is read as decibels and wrapped in GenConst, so gen * 0 multiplies by
        /// 1.0 and gen + 6 adds about 1.995, not 6.
        /// </summary>
        public SignalGen(SignalGen lh, double rh, MathOp op)
        {
            Lh = lh;
            Rh = new GenConst(rh);
            Op = op;
        }
        public SignalGen(double lh, SignalGen rh, MathOp op)
        {
            Lh = new GenConst(lh);
            Rh = rh;
            Op = op;
        }

        public static SignalGen operator +(SignalGen a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Add);
        }

        public static SignalGen operator -(SignalGen a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Subst);
        }

        public static SignalGen operator *(SignalGen a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Mul);
        }

        public static SignalGen operator /(SignalGen a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Div);
        }

        public static SignalGen operator +(SignalGen a, double b)
        {
            return new SignalGen(a, b, MathOp.Add);
        }

        public static SignalGen operator -(SignalGen a, double b)
        {
            return new SignalGen(a, b, MathOp.Subst);
        }

        public static SignalGen operator *(SignalGen a, double b)
        {
            return new SignalGen(a, b, MathOp.Mul);
        }

        public static SignalGen operator /(SignalGen a, double b)
        {
            return new SignalGen(a, b, MathOp.Div);
        }

        public static SignalGen operator +(double a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Add);
        }

        public static SignalGen operator -(double a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Subst);
        }

        public static SignalGen operator *(double a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Mul);
        }

        public static SignalGen operator /(double a, SignalGen b)
        {
            return new SignalGen(a, b, MathOp.Div);
        }

        #endregion Public
        #region Common

        /// <summary>
        /// Converts amplitude to decibels: 1.0 gives 0 dB, 0.5 gives about -6.02 dB, and 0 gives
        /// negative infinity.
        /// </summary>
        public double V2DB(double V)
        {
            return 20*Math.Log10(V);
        }

        public double DB2V(double dB)
        {
            return Math.Pow(10d,dB/20d);
        }

        /// <summary>
        /// Batch number of the last Generate call. It starts at -1 so that the first call with any
        /// non-negative batch generates.
        /// </summary>
        int prevBatch = -1;
        /// <summary>
        /// Reallocates processedBuffer only when the requested length differs and returns true in
        /// that case; a fresh buffer starts as all zeros.
        /// </summary>
        public bool PrepareBuffer(int samples)
        {
            if (processedBuffer.Length != samples)
            {
                processedBuffer = new double[samples];
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Leaf nodes override this to fill processedBuffer. The base version returns null, so a
        /// plain SignalGen without both children yields no samples.
        /// </summary>
        internal virtual double[] Generate(int samples,int batch)
        {
            return null;
        }

        /// <summary>
        /// Per-node counter, separate from SignalScheme's batch numbers. Each Signal() call
        /// advances it, so the node regenerates on every call.
        /// </summary>
        int sampleBatch;
        /// <summary>
        /// Per-sample form, as SignalMerge reads its sources: one sample of this node per call.
        /// </summary>
        public virtual double Signal()
        {
            return Signal(1, ++sampleBatch)[0];
        }

        /// <summary>
        /// Batch cache: repeating the previous batch number returns the stored buffer instead of
        /// generating again, so batch 5 followed by batch 5 generates only once.
        /// </summary>
        double[] Signal_BatchCalc(int samples,int batch)
        {
            if (batch != prevBatch)
            {
                prevBatch = batch;
                return Generate(samples,batch);
            }
            else
                return processedBuffer;
        }

        public double[] processedBuffer = new double[1];
        /// <summary>
        /// A mixer recomputes from its children on every call; only non-mixer nodes consult the
        /// batch cache.
        /// </summary>
        public double[] Signal(int samples,int batch)
        {
            PrepareBuffer(samples);

            if (Lh != null && Rh != null)
            {
                var lhs = Lh.Signal(samples,batch);
                var rhs = Rh.Signal(samples,batch);
                // Exactly one of these branches runs for each of the four MathOp values.
                if (Op == MathOp.Add)
                {
                    for (int i = 0; i < samples; i++)
                    {
                        processedBuffer[i] = lhs[i] + rhs[i];
                    }
                }
                if (Op == MathOp.Div)
                {
                    for (int i = 0; i < samples; i++)
                    {
                        // An exact zero divisor sample gives NaN rather than an infinity.
                        if (rhs[i] != 0)
                        {
                            processedBuffer[i] = lhs[i] / rhs[i];
                        }
                        else
                        {
                            processedBuffer[i] = double.NaN;
                        }
                    }
                }

                if (Op == MathOp.Subst)
                {
                    for (int i = 0; i < samples; i++)
                    {
                        processedBuffer[i] = lhs[i] - rhs[i];
                    }
                }

                if (Op == MathOp.Mul)
                {
                    for (int i = 0; i < samples; i++)
                    {
                        processedBuffer[i] = lhs[i] * rhs[i];
                    }
                }


                return processedBuffer;
            }
            else
                return Signal_BatchCalc(samples,batch);

        }

        #endregion Common
    }
}
