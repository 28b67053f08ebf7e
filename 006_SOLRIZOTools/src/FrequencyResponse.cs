/*
 * Holds one response on a frequency grid as dB Magnitude, linear Amplitude or complex Response,
 * with phase in degrees. The Has flags record which forms are filled, and the Calc methods derive
 * one form from another and set the flag. Every array is index-aligned with Frequency.
 */
using System;
using System.Numerics;
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools
{
    public class FrequencyResponse
    {

        public bool HasAmplitude;
        public bool HasMagnitude;
        public bool HasResponse;
        public double[] Frequency;
        public double[] Magnitude;
        public double[] Amplitude;
        public double[] Phase;
        public Complex[] Response;

        public bool HasFR;
        public bool HasPhase;
        public bool HasImpedance;

        /// <summary>
        /// Converts dB to linear. Example: −6 dB gives 0.501.
        /// </summary>
        public void CalcAmplitude()
        {
            Amplitude = new double[Magnitude.Length];

            for (int i = 0; i < Magnitude.Length; i++)
            {
                Amplitude[i] = Math.Pow(10, Magnitude[i] / 20.0);
            }
            HasAmplitude = true;
        }

        /// <summary>
        /// Prefers Amplitude over Response. If neither is set, nothing changes. A zero amplitude
        /// yields −∞ dB.
        /// </summary>
        public void CalcMagnitude()
        {
            if (Amplitude != null)
            {
                Magnitude = new double[Amplitude.Length];


                for (int i = 0; i < Magnitude.Length; i++)
                {
                    Magnitude[i] = 20.0 * Math.Log10(Amplitude[i]);
                }
                HasMagnitude = true;
                return;
            }

            if (Response != null)
            {
                Magnitude = new double[Response.Length];


                for (int i = 0; i < Magnitude.Length; i++)
                {
                    Magnitude[i] = 20.0 * Math.Log10(Response[i].Magnitude);
                }
                HasMagnitude = true;
                return;
            }
        }

        public void CalcResponse()
        {

            HasResponse = true;
            Response = GetComplex();
        }

        /// <summary>
        /// Builds the complex values from Amplitude, computing it first if needed, and from Phase
        /// converted from degrees to radians. Phase must be set.
        /// </summary>
        public Complex[] GetComplex()
        {
            if (!HasAmplitude) { CalcAmplitude(); }

            var Response = new Complex[Frequency.Length];

            for (int i = 0; i < Frequency.Length; i++)
            {
                Response[i] = Complex.FromPolarCoordinates(Amplitude[i], Phase[i] * Math.PI / 180.000);
            }
            return Response;
        }

        /// <summary>
        /// Caches Response on first use, so later changes to Amplitude or Phase are not seen.
        /// </summary>
        public TransferFunction GetFilter()
        {
            if (!HasResponse) { CalcResponse(); }

            return new TransferFunction(Response);
        }
    }
}
