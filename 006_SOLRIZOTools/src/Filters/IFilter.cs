/*
 * Models a filter's frequency response as an array of complex values, one per frequency point, as
 * IFilter.Calculate returns them. TransferFunction derives linear amplitude, dB magnitude and
 * unwrapped phase on each read. It combines responses point by point through its operators, and
 * reads and writes the array as XML through IXmlSerializable. TransferFunction_OLD instead
 * computes value, magnitude, phase and group delay once in its constructor, evaluating the filter
 * one frequency at a time, and its operators build products and sums.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SOLRIZO.Tools.Filters
{
    [Serializable]
    public class TransferFunction : System.Xml.Serialization.IXmlSerializable
    {
        /// <summary>
        /// Returning null is what IXmlSerializable expects when no schema is supplied.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The first call enters the element that wraps this object and the second enters the
            // Response element that WriteXml writes. The two Read calls after the loop leave them
            // again, in that order.
            reader.ReadStartElement();
            reader.ReadStartElement();
            List<Complex> responses = new List<Complex>();
            while (reader.IsStartElement("Complex"))
            {
                // Parsed invariant, as WriteValue writes it, whatever the current culture.
                Complex cmplx = new Complex(double.Parse(reader.GetAttribute("Real"), System.Globalization.CultureInfo.InvariantCulture), double.Parse(reader.GetAttribute("Imaginary"), System.Globalization.CultureInfo.InvariantCulture));
                responses.Add(cmplx);
                // Skip moves past the whole Complex element, so the loop sees the next sibling.
                reader.Skip();
            }
            reader.Read();
            reader.Read();
            Response = responses.ToArray();

        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Only the Response element is written here; the serializer writes the wrapping
            // element that ReadXml enters first.
            writer.WriteStartElement("Response");
            foreach (Complex value in Response)
            {
                writer.WriteStartElement("Complex");
                writer.WriteStartAttribute("Real");
                writer.WriteValue(value.Real);
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("Imaginary");
                writer.WriteValue(value.Imaginary);
                writer.WriteEndAttribute();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public Complex[] Response;

        /// <summary>
        /// Amplitude is the linear magnitude, and Magnitude converts it to dB. A magnitude of 0.5
        /// gives about -6.02 dB, 10 gives 20 dB, and a zero point gives negative infinity.
        /// </summary>
        public double[] Amplitude => Response.Select(a => a.Magnitude).ToArray();
        public double[] Magnitude => Response.Select(a => 20 * System.Math.Log10(a.Magnitude)).ToArray();
        public double[] Phase
        {
            get
            {
                // Built fresh on every read from Response, which is left untouched. Atan2 gives
                // angles between -180 and 180 degrees before unwrapping.
                double[] phase = new double[Response.Length];
                for (int i = 0; i < Response.Length; i++)
                {
                    phase[i] = System.Math.Atan2(Response[i].Imaginary, Response[i].Real) * 180 / System.Math.PI;
                }
                double dphase = 0;
                // The first pass unwraps every jump; the later passes find none left.
                for (int j = 0; j <= 2; j++)
                {
                    // The offset accumulates over the pass: each wrap adds another 360 degrees to
                    // every later point.
                    dphase = 0;
                    for (int n = 1; n < phase.Length; n++)
                    {
                        // A step over 300 degrees between the unwrapped neighbour and this point
                        // with the offset so far is taken as a wrap. Example: 170 then -175 differ
                        // by 345, so 360 is added and -175 becomes 185.
                        if (System.Math.Abs(phase[n - 1] - phase[n] - dphase) > 300) { dphase += 360 * System.Math.Sign(phase[n - 1] - phase[n] - dphase); }
                        phase[n] = phase[n] + dphase;
                    }
                }

                return phase;
            }
        }

        public TransferFunction(IFilter Filter, double[] Freq)
        {
            // The response has whatever length Calculate returns for the frequency array.
            this.Response = Filter.Calculate(Freq);
        }

        public TransferFunction(IEnumerable<double> response)
        {
            // Real values become points with a zero imaginary part, so Phase is 0 for positive or
            // zero values and 180 for negative ones.
            Response = response.Select(a => new Complex(a, 0)).ToArray();
        }

        public TransferFunction(List<Complex> response)
        {
            Response = response.ToArray();
        }

        public TransferFunction(Complex[] response)
        {
            // The array is stored, not copied, so later changes to it show in this response.
            Response = response;
        }

        public TransferFunction(TransferFunction response)
        {
            // Complex is a value type, so ToArray gives an independent copy of the points.
            this.Response = response.Response.Select(a => a).ToArray();
        }

        /// <summary>
        /// Leaves Response null until ReadXml or a caller fills it; XmlSerializer needs this
        /// parameterless constructor.
        /// </summary>
        public TransferFunction()
        {

        }

        public enum MathAction
        {
            Multiply, Divide, Add, Substract
        }

        public TransferFunction(TransferFunction x, TransferFunction y, MathAction Action)
        {
            // Each of the four actions replaces this array. Zip stops at the shorter input, so a
            // longer operand's extra points are dropped.
            Response = new Complex[x.Response.Count()];
            if (Action == MathAction.Multiply)
            {
                this.Response = x.Response.Zip(y.Response, (a, b) => a * b).ToArray();
            }
            else if (Action == MathAction.Add)
            {
                this.Response = x.Response.Zip(y.Response, (a, b) => a + b).ToArray();
            }
            else if (Action == MathAction.Substract)
            {
                this.Response = x.Response.Zip(y.Response, (a, b) => a - b).ToArray();
            }
            else if (Action == MathAction.Divide)
            {
                this.Response = x.Response.Zip(y.Response, (a, b) => a / b).ToArray();
            }
        }

        /// <summary>
        /// The scalar stays on the left. Substract gives x minus each point and Divide gives x over
        /// each point, so 1 / tf is the inverse response.
        /// </summary>
        public TransferFunction(double x, TransferFunction y, MathAction Action)
        {

            if (Action == MathAction.Multiply)
            {
                this.Response = y.Response.Select(a => x * a).ToArray();
            }
            else if (Action == MathAction.Add)
            {
                this.Response = y.Response.Select(a => x + a).ToArray();
            }
            else if (Action == MathAction.Substract)
            {
                this.Response = y.Response.Select(a => x - a).ToArray();
            }
            else if (Action == MathAction.Divide)
            {
                this.Response = y.Response.Select(a => x / a).ToArray();
            }
        }

        /// <summary>
        /// The scalar stays on the right. Substract gives each point minus y, and Divide gives each
        /// point over y.
        /// </summary>
        public TransferFunction(TransferFunction x, double y, MathAction Action)
        {

            if (Action == MathAction.Multiply)
            {
                this.Response = x.Response.Select(a => a * y).ToArray();
            }
            else if (Action == MathAction.Add)
            {
                this.Response = x.Response.Select(a => a + y).ToArray();
            }
            else if (Action == MathAction.Substract)
            {
                this.Response = x.Response.Select(a => a - y).ToArray();
            }
            else if (Action == MathAction.Divide)
            {
                this.Response = x.Response.Select(a => a / y).ToArray();
            }
        }

        /// <summary>
        /// Each operator returns a new response and leaves both operands unchanged; 2 - tf becomes
        /// 2 minus every point.
        /// </summary>
        public static TransferFunction operator *(double lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Multiply);
        }

        public static TransferFunction operator +(double lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Add);
        }

        public static TransferFunction operator -(double lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Substract);
        }

        public static TransferFunction operator /(double lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Divide);
        }

        /// <summary>
        /// Combines two responses point by point; multiplying two filters' responses gives the
        /// response of the two in series.
        /// </summary>
        public static TransferFunction operator *(TransferFunction lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Multiply);
        }

        public static TransferFunction operator +(TransferFunction lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Add);
        }

        public static TransferFunction operator -(TransferFunction lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Substract);
        }
        public static TransferFunction operator /(TransferFunction lhs, TransferFunction rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Divide);
        }

        public static TransferFunction operator *(TransferFunction lhs, double rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Multiply);
        }

        public static TransferFunction operator +(TransferFunction lhs, double rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Add);
        }

        public static TransferFunction operator -(TransferFunction lhs, double rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Substract);
        }

        public static TransferFunction operator /(TransferFunction lhs, double rhs)
        {
            return new TransferFunction(lhs, rhs, MathAction.Divide);
        }
    }

    public class TransferFunction_OLD
    {
        /// <summary>
        /// Value holds the complex response, Magnitude the dB values, Phase the degrees and
        /// GroupDelay the derived delay, all indexed like Frequency. MaxF is the last index.
        /// </summary>
        public Complex[] Value;
        public double[] Frequency;
        public double[] Magnitude;
        public double[] Phase;
        public double[] GroupDelay;
        public int MaxF;

        public TransferFunction_OLD(IFilter F, double[] Freq)
        {
            this.Frequency = Freq;
            MaxF = Freq.Length - 1;
            Value = new Complex[Freq.Length];
            Magnitude = new double[Freq.Length];
            Phase = new double[Freq.Length];
            GroupDelay = new double[Freq.Length];
            // Calculate is called once per frequency here, not on the whole array.
            for (int i = 0; i <= MaxF; i++)
            {
                Value[i] = F.Calculate(Frequency[i]);
                Magnitude[i] = 20 * System.Math.Log10(Value[i].Magnitude);
                Phase[i] = Value[i].Phase * 180 / System.Math.PI;
            }
            double dphase;
            // Unlike TransferFunction.Phase, dphase is set rather than added at each jump over 300
            // degrees. The jump is measured between raw neighbours, and dphase is applied to every
            // later point of the pass. Example: 170, -175, -170 becomes 170, 185, 190.
            for (var iters = 0; iters <= 2; iters++)
            {
                dphase = 0;
                for (var n = 1; n < Phase.Length; n++)
                {
                    if (System.Math.Abs(Phase[n - 1] - Phase[n]) > 300) { dphase = 360 * System.Math.Sign(Phase[n - 1] - Phase[n]); }
                    Phase[n] = Phase[n] + dphase;
                }
            }

            for (var n = 1; n <= GroupDelay.Count() - 1; n++)
            {
                // Each point is the phase step over the frequency step between neighbours, times
                // the fixed 100. Point 0 copies point 1, so Freq needs at least two entries.
                GroupDelay[n] = (Phase[n - 1] - Phase[n]) * 100 / (Frequency[n - 1] - Frequency[n]);
            }
            GroupDelay[0] = GroupDelay[1];
        }

        public TransferFunction_OLD(TransferFunction_OLD Value1, TransferFunction_OLD Value2)
        {
            // Array sizes follow Value1, so Value2 needs at least as many points. Phase here stays
            // wrapped to the -180 to 180 range, with no unwrapping pass.
            this.MaxF = Value1.MaxF;
            Frequency = new double[MaxF + 1];
            Value = new Complex[MaxF + 1];
            Magnitude = new double[MaxF + 1];
            Phase = new double[MaxF + 1];
            for (var n = 0; n <= MaxF; n++)
            {
                Frequency[n] = Value1.Frequency[n];
                Value[n] = Value1.Value[n] * Value2.Value[n];
                Magnitude[n] = (20 * System.Math.Log10(Value[n].Magnitude));
                Phase[n] = (Value[n].Phase * 180 / System.Math.PI);
            }
        }

        /// <summary>
        /// Builds the pointwise sum; operator + passes 1 as the third argument to reach this form
        /// rather than the product one.
        /// </summary>
        public TransferFunction_OLD(TransferFunction_OLD Value1, TransferFunction_OLD Value2, double mul)
        {
            this.MaxF = Value1.MaxF;
            Frequency = new double[MaxF + 1];
            Value = new Complex[MaxF + 1];
            Magnitude = new double[MaxF + 1];
            Phase = new double[MaxF + 1];
            for (var n = 0; n <= MaxF; n++)
            {
                Frequency[n] = Value1.Frequency[n];
                Value[n] = Value1.Value[n] + Value2.Value[n];
                Magnitude[n] = (20 * System.Math.Log10(Value[n].Magnitude));
                Phase[n] = (Value[n].Phase * 180 / System.Math.PI);
            }
        }

        public static TransferFunction_OLD operator *(TransferFunction_OLD lhs, TransferFunction_OLD rhs)
        {
            return new TransferFunction_OLD(lhs, rhs);
        }
        public static TransferFunction_OLD operator +(TransferFunction_OLD lhs, TransferFunction_OLD rhs)
        {
            return new TransferFunction_OLD(lhs, rhs, 1);
        }
    }
}
