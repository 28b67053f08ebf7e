using System;
using System.Linq;
using System.Collections.Generic;
using System.Numerics;
using System.Collections;
using System.ComponentModel;
using static SOLRIZO.UI.ControlPointControl;

namespace SOLRIZO.Tools.Filters
{
    public class FilterAttribute : Attribute
    {
        /// <summary>
        /// Filter Category
        /// </summary>
        public FilterClass Class;
        /// <summary>
        /// Returns true if filter is matching
        /// </summary>
        public bool CanMatch;

        /// <summary>
        /// Filter name
        /// </summary>
        public string Name;

        /// <summary>
        /// Short description
        /// </summary>
        public string Description;

        /// <summary>
        /// CP Category as CPType
        /// </summary>
        public CPType CPType
        {
            get {
                // Relies on FilterClass and CPType sharing the same underlying numeric values.
                return (CPType)this.Class;
            }
        }

        /// <summary>
        /// Unknown FilterClass with no options
        /// </summary>
        /// <param name="description"></param>
        public FilterAttribute(string description)
        {
            Class = FilterClass.Unknown;
            CanMatch = false;
            Description = description;
        }

        /// <summary>
        /// FilterClass without matching option
        /// </summary>
        /// <param name="cpType"></param>
        /// <param name="description"></param>
        public FilterAttribute(string description, FilterClass cpType)
        {
            Class = cpType;
            CanMatch = false;
            Description = description;
        }

        /// <summary>
        /// FilterClass
        /// </summary>
        /// <param name="cpType"></param>
        /// <param name="description"></param>
        /// <param name="canMatch"></param>
        public FilterAttribute(string description, FilterClass cpType, bool canMatch)
        {
            Class = cpType;
            CanMatch = canMatch;
            Description = description;
        }

    }


    public class BiquadProcessor
    {

        BaseDigiFilter[] Filters;
        BaseDigiFilter Filter;

        bool IsSingleFilter=true;


        public BiquadProcessor(IEnumerable<BaseDigiFilter> filters)
        {
            // A single filter is stored on its own so ProcessSample can skip the loop.
            this.Filters = filters.Select(a => (a)).ToArray();
            if (Filters.Length == 1)
            {
                this.Filter = Filters[0];
                IsSingleFilter = true;
                this.Filters = null;
            }
            else
            {
                IsSingleFilter = false;
            }
        }

        public BiquadProcessor(BaseDigiFilter filter)
        {
            this.Filter = (filter);
            IsSingleFilter = true;
            this.Filters = null;
        }

        public List<double> Process(IEnumerable<double> samples)
        {
            List<double> outp = new List<double>();

            foreach (var i in samples)
            {
                outp.Add(ProcessSample(i));
            }

            return outp;
        }

        public double ProcessSample(double sample)
        {
            // When Filters holds zero entries, Filter stays null and this call throws.
            if (IsSingleFilter) return Filter.ProcessSample(sample);

            double cur_sample = sample;

            // Process each filter in order.
            for (int idx = 0; idx < Filters.Length; ++idx)
            {
                // The order matters because each filter feeds the next one and keeps its own
                // state.
                cur_sample = Filters[idx].ProcessSample(cur_sample);
            }
            return cur_sample;
        }
    }

    public class BaseDigiFilter: IFilter
    {
        internal FilterParam _parameters;

        public virtual FilterAttribute Attributes { get { return DigiBiquadFilters.FilterInfo(this.GetType().Name); } }

        public virtual FilterClass Class { get { return FilterClass.PEQ; } }

        public FilterBiquad Biquad;

        public long Fs;

        public virtual double DefaultQ { get { return 0.7; } }

        public FilterParam Parameters { get { return _parameters; } set { _parameters = value; } }

        /// <summary>
        /// Normalize and prepare Biquad coefficients for calulation
        /// </summary>
        public void Set(FilterParam param,long samplingFrequency)
        {
            //Set Fs
            Fs = samplingFrequency;

            Parameters = param;
            // CalcBiquads reads Parameters and Fs, so both are assigned before it runs.
            CalcBiquads();

            // Dividing every coefficient by a0 lets the processing paths leave a0 out; a0 must be
            // nonzero after CalcBiquads.
            Biquad.b0 = Biquad.b0 / Biquad.a0;
            Biquad.b1 = Biquad.b1 / Biquad.a0;
            Biquad.b2 = Biquad.b2 / Biquad.a0;
            Biquad.a1 = Biquad.a1 / Biquad.a0;
            Biquad.a2 = Biquad.a2 / Biquad.a0;
            Biquad.a0 = 1;


            // Cached as doubles so the per-sample path avoids decimal arithmetic.
            proc_a0 = (double)Biquad.a0;
            proc_a1 = (double)Biquad.a1;
            proc_a2 = (double)Biquad.a2;
            proc_b0 = (double)Biquad.b0;
            proc_b1 = (double)Biquad.b1;
            proc_b2 = (double)Biquad.b2;
        }

        /// <summary>
        /// Since PEQ is a chainable biquad, each filter has only one biquad, inheriting filters can build several Biquad objects into a list
        /// </summary>
        public List<FilterBiquad> Get()
        {
            return new List<FilterBiquad>() { Biquad };
        }


        /// <summary>
        /// Impulse is calculated assuming a 100 sample array passed through the filter. A Kronecker broadband impulse with a magnitude of one is located at sample 10 and the rest of the values are shifted
        /// accordingly. Calculations start right at the impulse location, running to the end of the 100 sample array.
        /// </summary>
        public Impulse Impulse()
        {
            Impulse I = new Impulse();

            // Unit impulse at index 10, so the n-1 and n-2 reads stay in range when the loop
            // starts; the array then holds the outputs.
            decimal[] impulse = Enumerable.Repeat(0.0m, 100).ToArray(); impulse[10] = 1;

            decimal x0 = 0, x1 = 0, x2 = 0;

            for (int n = 10; n < 100; n++)
            {
                // The inputs are the unit impulse delayed by 0, 1 and 2 samples; the feedback
                // reads the earlier outputs, as in ProcessSample, with a0 normalized to 1.
                x0 = n == 10 ? 1 : 0;
                x1 = n == 11 ? 1 : 0;
                x2 = n == 12 ? 1 : 0;
                impulse[n] = Biquad.b0 * x0 + Biquad.b1 * x1 + Biquad.b2 * x2 - Biquad.a1 * impulse[n - 1] - Biquad.a2 * impulse[n - 2];
            }
            I.impulse = impulse.Select(a => (double)a).ToArray();
            I.origin = 10;

            return I;
        }


        /// <summary>
        /// Non-standard magnitude calculation method
        /// </summary>
        /// <param name="bq">
        /// Filter's biquad coefficients
        /// </param>
        /// <param name="f">
        /// Frequency array at which magnitudes will be acquired
        /// </param>
        /// <param name="Fs">
        /// Used sample rate
        /// </param>
        /// <returns>
        /// Frequency response in dB Magnitude
        /// </returns>
        public static double[] FastMagnitude(FilterBiquadFast bq, double[] f, double Fs)
        {
            //Acquire array length for speed
            var m = f.Length;
            
            //Pre-allocate memory for speed
            double[] outp = new double[m];

            double pi360 = (Math.PI * 2);
            // Adding or subtracting this quarter turn makes sin(pi/2 + a) equal cos(a) and
            // cos(pi/2 - a) equal sin(a), so B is e^(-ja) and C is e^(-2ja).
            double pi90 = 90 * Math.PI / 180;
            double tk = pi360 / Fs;

            for (int i = 0; i < m; i++) {

                var a = f[i] * tk;
                double sin_a = Math.Sin(pi90 + a);
                double cos_a = Math.Cos(pi90 - a);
                double sin_2a = Math.Sin(pi90 + 2 * a);
                double cos_2a = Math.Cos(pi90 - 2 * a);

                Complex A = new Complex(1, 0);
                Complex B = new Complex(sin_a, -cos_a);
                Complex C = new Complex(sin_2a, -cos_2a);

                // H(z) evaluated at z = e^(ja) with a0 taken as 1, so the coefficients must
                // already be normalized.
                var t_magnitude = (((Complex)bq.b0 * A + (Complex)bq.b1 * B + (Complex)bq.b2 * C) / (1 + (Complex)bq.a1 * B + (Complex)bq.a2 * C)).Magnitude;
                
                // A magnitude of zero, for example at a notch, gives negative infinity here.
                outp[i] = Math.Log10(t_magnitude) * 20;
            }
            return outp;
        }


        public Complex[] Calculate(double[] f)
        {
            Complex[] outp = new Complex[f.Length];

            for (int i = 0; i < f.Length; i++) { 
                outp[i] = Calculate(f[i]);        
            }

            return outp;
        }

        /// <summary>
        /// Get frequency response at given frequency
        /// </summary>
        /// <param name="FreqSweep"></param>
        /// <returns></returns>
        public Complex Calculate(double FreqSweep)
        {

            // The frequency as a fraction of Fs, expressed in degrees; for example 1000 Hz at
            // 48000 Hz gives 7.5 degrees. Fs must be set by Set first or the division gives
            // infinity or NaN.
            var param_X = 360 * (FreqSweep / Fs);
            var param_y1 = Math.Sin((90 + param_X) * 3.1415926535897932384626433832795 / 180);
            var param_y2 = Math.Cos((90 - param_X) * 3.1415926535897932384626433832795 / 180);
            var param_y3 = Math.Sin((90 + 2 * param_X) * 3.1415926535897932384626433832795 / 180);
            var param_y4 = Math.Cos((90 - 2 * param_X) * 3.1415926535897932384626433832795 / 180);

            Complex A = new Complex(1, 0);
            Complex B = new Complex(param_y1, -param_y2);
            Complex C = new Complex(param_y3, -param_y4);
            return ((Complex)Biquad.b0 * A + (Complex)Biquad.b1 * B + (Complex)Biquad.b2 * C) / (1 + (Complex)Biquad.a1 * B + (Complex)Biquad.a2 * C);
        }

        public virtual void CalcBiquads() { }

        public virtual decimal ProcessSampleDec(decimal sample)
        {
            // The decimal path uses the Biquad coefficients directly and keeps its own history,
            // apart from the double path.
            decimal output = Biquad.b0 * sample + Biquad.b1 * proc_x1dec + Biquad.b2 * proc_x2dec - Biquad.a1 * proc_y1dec - Biquad.a2 * proc_y2dec;
            proc_x2dec = proc_x1dec;
            proc_x1dec = sample;
            proc_y2dec = proc_y1dec;
            proc_y1dec = output;
            return output;
        }

        public virtual double ProcessSample(double sample)
        {
            // Direct form I: the last two inputs and outputs are kept, so the filter has state and
            // each instance must see one stream in order.
            double output = proc_b0 * sample + proc_b1 * proc_x1 + proc_b2 * proc_x2 - proc_a1 * proc_y1 - proc_a2 * proc_y2;
            proc_x2 = proc_x1;
            proc_x1 = sample;
            proc_y2 = proc_y1;
            proc_y1 = output;

            return output;
        }

        /// <summary>
        /// Analog Filter initialization. Gets calculated in prototype filter 
        /// </summary>
        /// <param name="dB"></param>
        /// <param name="F"></param>
        /// <param name="Q"></param>
        /// <param name="w0"></param>
        /// <returns>
        /// Analog equivalent of the digital biquad prototype filter
        /// </returns>
        public virtual FilterBiquadFast FastCalc(double dB, double F, double Q, double w0){
            return new FilterBiquadFast();
        }

        //Fast Processing Doubles
        //Convert biquads to lowPrecision
        private double proc_a0, proc_a1, proc_a2;
        private double proc_b0, proc_b1, proc_b2;
        public double proc_x0, proc_x1, proc_x2;
        private double proc_y1, proc_y2;

        public decimal proc_y1dec, proc_y2dec;
        public decimal proc_x0dec, proc_x1dec, proc_x2dec;
    }


   

  
}
