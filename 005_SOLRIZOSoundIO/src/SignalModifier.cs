namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// Node that changes the signal of InnerSource (Gain, Truncation, Distortion). The source is
    /// read through Signal, so a leaf shared with other branches stays computed once per batch.
    /// </summary>
    public class SignalModifier : SignalGen
    {
        public SignalGen InnerSource;

        public virtual double[] Apply(double[] val)
        {
            return val;
        }

        /// <summary>
        /// Per-sample form, as SignalMerge applies its modifiers: one value through Apply(double[]).
        /// </summary>
        public virtual double Apply(double val)
        {
            return Apply(new double[] { val })[0];
        }

        internal override double[] Generate(int samples, int batch)
        {
            return Apply(InnerSource.Signal(samples, batch));
        }
    }
}
