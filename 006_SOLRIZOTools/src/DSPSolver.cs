/*
 * Fits a chain of biquad filters so that Current approaches Target. Each AddFilter asks Matcher
 * for the best filter of a class against the residual Target/Current. It then appends that filter
 * to FiltSequence and multiplies its response into Current. CalcTarget plots each new residual, so
 * FCalc must be set before it runs; AddFilter and Solve set it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SOLRIZO.Tools.Filters;
using SOLRIZO.UI;
using System.Numerics;

namespace SOLRIZO.Tools
{
    public class DSPSolver
    {
        Random[] R = Enumerable.Repeat(0, 50).Select(a => { return new Random(Guid.NewGuid().GetHashCode()); }).ToArray();

        TransferFunction Target;
        TransferFunction Current;

        DSPMatch Matcher = new DSPMatch(96000);


        AudioPlotter ap;

        public List<DSPMatch.BiquadMatch> FiltSequence = new List<DSPMatch.BiquadMatch>();

        double[] FCalc;
        
        public void Show(TransferFunction tf, double[] F, string desc)
        {
            ap.SetLayer(desc, Brushes.Blue, Brushes.Transparent, F, tf.Magnitude, tf.Phase);
        }

        public DSPMatch.BiquadMatch AddFilter(FilterClass name, double[] fCalc)
        {
            FCalc = fCalc;
            // For an unsupported class, nothing changes and the returned match has FilterType
            // Unknown.
            if (Matcher.Funcs.ContainsKey(name))
            {
                
                DSPMatch.BiquadMatch f = Solve(name, FCalc);

                FiltSequence.Add(f);


                Current = (Current * new TransferFunction(f.Filter, FCalc));
                CalcTarget();
                return f;
            }
            return new DSPMatch.BiquadMatch { FilterType = FilterClass.Unknown };
           
        }

        public  TransferFunction CalcTarget()
        {
            // The floor is 10^−1.5, about 0.0316 (−30 dB).
            double minMag = Math.Pow(10, -1.5);
            TransferFunction CT = new TransferFunction(Target);
            TransferFunction C = new TransferFunction(Current);
                 

            // Target bins below the floor become 1e−6 and Current bins below it become 1e6. Either
            // way the residual is near zero there, so those bins barely steer the match.
            CT.Response = CT.Response.Select(a => { if (a.Magnitude > minMag) { return a; } else { return new Complex(0.000001, 0); } }).ToArray(); 
            C.Response = Current.Response.Select(a =>    { if (a.Magnitude > minMag) { return a; } else { return new Complex(1000000, 0); } }).ToArray();


            TransferFunction CC = CT / C;
            Show(CC, FCalc, "AAA");

                 
            return CC;
        }

        public DSPMatch.BiquadMatch Solve(FilterClass filtType, double[] fCalc)
        {
            FCalc = fCalc;
            TransferFunction SimpleDif = CalcTarget();
            var SBestOpt = Matcher.FindMatch(SimpleDif, filtType, FCalc);


            // Item2 of FindMatch's result is the chosen filter.
            return SBestOpt.Item2;
        }



        public DSPSolver(TransferFunction target, TransferFunction current, AudioPlotter AP, bool debug)
        {

            Target = target;
            Current = current;
            ap = AP;
        }
    }
}
