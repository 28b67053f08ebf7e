/*
 * Defines test-signal schemes, each wiring a stereo pair of SignalGen trees, out_l and out_r, at
 * sample rate Fs. Gen pulls one block from both outputs with the same batch number, so a node
 * shared by both trees can serve both channels from a single generation. Subclasses differ only in
 * how their constructors build the trees.
 */
using System;

namespace SOLRIZO.SoundIO
{
    public class SignalScheme
    {
        public double Fs;
        public SignalGen out_l;
        public SignalGen out_r;
        /// <summary>
        /// out_l and out_r must be set before this is called. The returned arrays may be the nodes'
        /// own buffers, which the next call overwrites.
        /// </summary>
        public Tuple<double[],double[]> Gen(int samples)
        {
            batchNum++;
            // Wraps to 1 after 10,000,000 so the counter cannot overflow; note that the first call
            // uses batch 2.
            if (batchNum > 10000000)
            {
                batchNum = 1;
            }
            return new Tuple<double[], double[]>(
                  out_l.Signal(samples, batchNum),
                  out_r.Signal(samples, batchNum)
                );
        }
        int batchNum = 1;
    }

    public class SchemeIMD : SignalScheme
    {
        public SchemeIMD(double fs, double n_src, double n_left,double n_right,double f1,double f2)
        {
            Fs = fs;
            GenNoiseWhite n_source = new GenNoiseWhite(n_src);
            var n_l = new GenNoiseWhite(n_left);
            var n_r = new GenNoiseWhite(n_right);
            var sine0 = new GenSine(-6, Fs, f1, 0); // -6
            var sine1 = new GenSine(-6, Fs, f2, 0); // -6

            //distort, H2 to H6 at -60 dB
            var distort = new Distortion(n_source + sine0 + sine1,-60,-60,-60,-60,-60);
            // The same distort node feeds both channels, so each side gets the distorted tones
            // plus its own noise generator.
            out_l = distort + n_l;
            out_r = distort + n_r;
        }
    }

    public class SchemeTHD : SignalScheme
    {
        public SchemeTHD(double fs, double n_src, double n_left, double n_right, double f1)
        {
            Fs = fs;
            GenNoiseWhite n_source = new GenNoiseWhite(n_src);
            var n_l = new GenNoiseWhite(n_left);
            var n_r = new GenNoiseWhite(n_right);
            var sine0 = new GenSine(-6, Fs, f1, 0);
            var dist = -100;
            var distort = new Distortion(sine0, dist,dist,dist,dist,dist);
            out_l = distort + n_l;
            // The right channel carries the distorted tone with no added noise.
            out_r = distort;
        }
    }

    public class SchemePhaseNoise : SignalScheme
    {
        public SchemePhaseNoise(double fs, double n_src, double n_left, double n_right, double f1, double phaseNoise)
        {
            Fs = fs;

            // Clock noise is white noise at phaseNoise dB plus tones at 40, 70, 400 and 700 Hz,
            // each 10 dB above it; it is passed to sine0's constructor.
            var clockNoise = (new GenNoiseWhite(phaseNoise) +
                new GenSine(phaseNoise + 10, Fs, 40, 0) +
                new GenSine(phaseNoise + 10, Fs, 70, 0) +
                new GenSine(phaseNoise + 10, Fs, 400, 0) +
                new GenSine(phaseNoise + 10, Fs, 700, 0));
            GenNoiseWhite n_source = new GenNoiseWhite(n_src);
            
            var n_l = new GenNoiseWhite(n_left);
            var n_r = new GenNoiseWhite(n_right);
            var sine0 = new GenSine(-6, Fs, f1,0,clockNoise); // -6
            var distort = sine0 + n_source;
            out_l =  distort + n_l;
            out_r = distort + n_r;
        }

        
    }
}
