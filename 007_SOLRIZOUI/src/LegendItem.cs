using System.Windows.Media;

namespace SOLRIZO.UI
{
    /// <summary>
    /// One entry of AudioPlotter's legend: the layer's name with its magnitude and phase colours
    /// (drawn by the Legend's item template).
    /// </summary>
    public class LegendItem
    {
        public string Description { get; set; }
        public Brush Color1 { get; set; }
        public Brush Color2 { get; set; }
    }
}
