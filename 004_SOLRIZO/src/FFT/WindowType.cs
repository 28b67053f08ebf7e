/*
 * Lists the window functions, each with a Display label, and groups their values by hundreds. 0 is
 * no window, the 100s are cosine-sum and similar windows, the 200s are Kaiser, the 300s are
 * flat-top and the 400s are HFT. WindowCompensation.ScallopCorrection uses these values as keys,
 * so renumbering one changes how it is looked up.
 */
namespace SOLRIZO.FFT
{
    public enum WindowType
    {
        [SOLRIZO.UI.Tools.Display("None")] None = 0,

        [SOLRIZO.UI.Tools.Display("Bartlett")] Bartlett = 100,
        [SOLRIZO.UI.Tools.Display("Brlt-Hann")] BartlettHann = 101,
        [SOLRIZO.UI.Tools.Display("Blackman")] Blackman = 102,
        [SOLRIZO.UI.Tools.Display("Blm-Harris")] BlackmanHarris = 103,
        [SOLRIZO.UI.Tools.Display("Blm-Nuttall")] BlackmanNuttall = 104,
        [SOLRIZO.UI.Tools.Display("Cosine")] Cosine = 105,
        [SOLRIZO.UI.Tools.Display("Hamming")] Hamming = 106,
        [SOLRIZO.UI.Tools.Display("Hann")] Hann = 107,
        [SOLRIZO.UI.Tools.Display("Lanczos")] Lanczos = 108,
        [SOLRIZO.UI.Tools.Display("Blm-Harris 7")] BlackmanHarris7 = 109,

        /// <summary>
        /// Kaiser values rise by 10 in the order of their labels, not in proportion to the labelled
        /// parameter: 2.5 is 220 and 7.5 is 280.
        /// </summary>
        [SOLRIZO.UI.Tools.Display("Kaiser 2")] Kaiser20 = 210,
        [SOLRIZO.UI.Tools.Display("Kaiser 2.5")] Kaiser25 = 220,
        [SOLRIZO.UI.Tools.Display("Kaiser 3")] Kaiser30 = 230,
        [SOLRIZO.UI.Tools.Display("Kaiser 4")] Kaiser40 = 240,
        [SOLRIZO.UI.Tools.Display("Kaiser 5")] Kaiser50 = 250,
        [SOLRIZO.UI.Tools.Display("Kaiser 6")] Kaiser60 = 260,
        [SOLRIZO.UI.Tools.Display("Kaiser 7")] Kaiser70 = 270,
        [SOLRIZO.UI.Tools.Display("Kaiser 7.5")] KaiserBessel75 = 280,
        
        [SOLRIZO.UI.Tools.Display("FT-HP")] FlatTop_HighPerformance = 302,
        [SOLRIZO.UI.Tools.Display("FT-SRS")] FlatTop_SRS = 303,
        [SOLRIZO.UI.Tools.Display("FT-NI")] FlatTop_NotInverted = 304,


        [SOLRIZO.UI.Tools.Display("HFT70")] HFT_N70 = 401,
        [SOLRIZO.UI.Tools.Display("HFT95 (HP)")] HFT_N95 = 402,
        [SOLRIZO.UI.Tools.Display("HFT90D")] HFT_N90D = 403,
        [SOLRIZO.UI.Tools.Display("HFT116D")] HFT_N116D = 404,
        [SOLRIZO.UI.Tools.Display("HFT144D")] HFT_N144D = 405,
        [SOLRIZO.UI.Tools.Display("HFT169D")] HFT_N169D = 406,
        [SOLRIZO.UI.Tools.Display("HFT196D")] HFT_N196D = 407,
        [SOLRIZO.UI.Tools.Display("HFT223D")] HFT_N223D = 408,
        [SOLRIZO.UI.Tools.Display("HFT248D")] HFT_N248D = 409,


    };

}
