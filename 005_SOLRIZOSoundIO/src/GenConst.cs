/*
 * Leaf generator that fills each requested buffer with one constant, the linear value of its dB
 * argument; for example, -6 dB gives about 0.501.
 */
namespace SOLRIZO.SoundIO
{
    public class GenConst:SignalGen
    {
        double V;

        public GenConst(double dB)
        {
            this.V = DB2V(dB);
        }
        internal override double[] Generate(int samples,int batch)
        {
            PrepareBuffer(samples);
            for (int i = 0; i < samples; i++)
            {
                processedBuffer[i] = V;
            }
            return processedBuffer;
        }
    }

}
