/*
 * Shared filter types: parameter and biquad coefficient structs in decimal and double precision,
 * the IFilter contract and the FilterClass list. An IFilter is configured through Set from
 * frequency, gain and Q plus a sampling rate, then gives its biquad stages through Get and its
 * complex response at one or many frequencies through Calculate.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Collections.Generic;
using System.Numerics;
using System.Xml.Serialization;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.Tools.Filters
{
    public struct FilterParam
    {
        public double F;
        public double dB;
        public double Q;
    }

    public struct FilterBiquad
    {
        public decimal b0;
        public decimal b1;
        public decimal b2;
        public decimal a0;
        public decimal a1;
        public decimal a2;
    }

    public struct FilterBiquadFast
    {
        public double b0;
        public double b1;
        public double b2;
        public double a0;
        public double a1;
        public double a2;
    }

    public interface IFilter
    {
        void Set(FilterParam param, long samplingFrequency);
        FilterParam Parameters { get; }
        
        List<FilterBiquad> Get();
        double DefaultQ { get; }
        FilterAttribute Attributes { get; }
                
        Complex Calculate(double F);
        Complex[] Calculate(double[] F);
    }

    public enum FilterClass
    {
        /// <summary>
        /// Unknown is zero, so a default FilterClass value is Unknown.
        /// </summary>
        Unknown = 0,
        LowShelf,
        HighShelf,
        LowPass,
        HighPass,
        PEQ,
        Gain,
        Invert,
        Mute,
        Biquad,
        AllPass
    }
}
