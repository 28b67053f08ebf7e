/*
 * Holds curve data for a plot, possibly split into child curves, and groups such curves into named
 * chains so that each chain is reduced to one entry in Sum.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SOLRIZO.UI
{
    class PlotData {
        public string Name;
        private bool _Updated;
        public double[] Magnitude;
        public double[] Amplitude;
        public double[] Phase;
        public Complex[] Response;


        /// <summary>
        /// A leaf reports its own flag; a node with children reports true if any child, checked
        /// recursively, is updated, and ignores its own stored flag.
        /// </summary>
        public bool Updated {
            set { _Updated = value; }
            get {
                if (this.Sons.Count == 0) return _Updated;
                else return Sons.Select(a => a.Updated).Aggregate((a,b) => a || b );
            }
        }
        public bool Visible=true;
        public bool PhaseVisible = true;
        
        public List<PlotData> Sons = new List<PlotData>();
    }

    public class PlotManager {
        private AudioPlotter AP;
        public PlotManager(AudioPlotter ap)
        {
            AP = ap;
        }



        private Dictionary<string, List<PlotData>> Chains = new Dictionary<string, List<PlotData>>();
        private Dictionary<string, PlotData> Sum = new Dictionary<string, PlotData>();

        private PlotData SumChain(List<PlotData> chain)
        {
            return new PlotData();
        }

        /// <summary>
        /// Rebuilds Sum from scratch: a one-curve chain maps to that same object, longer chains go
        /// through SumChain, and null or empty chains get no entry; keys come from Chains, so Add
        /// never meets a duplicate.
        /// </summary>
        private void Plot()
        {
            Sum.Clear();
            foreach (var Bus in Chains.Keys)
            {
                if(Chains[Bus]!=null)
                {
                    if (Chains[Bus].Count == 1)
                    {
                        Sum.Add(Bus, Chains[Bus][0]);
                    }
                    else if (Chains[Bus].Count > 1)
                    {
                        Sum.Add(Bus, SumChain(Chains[Bus]));
                    }
                }
            }
        }


    }


}
