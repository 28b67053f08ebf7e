namespace SOLRIZO.FFT
{
    /// <summary>
    /// Values are grouped by family in hundreds; these numbers may be used as keys or stored, so
    /// keep existing values fixed when adding windows.
    /// </summary>
    public enum WindowType
    {
        [SOLRIZO.UI.Tools.Display("None")] None = 0,

        [SOLRIZO.UI.Tools.Display("Bartlett")] Bartlett = 100,
        [SOLRIZO.UI.Tools.Display("Brlt-Hann")] Bartlett_Hann = 101,
        [SOLRIZO.UI.Tools.Display("Blackman")] Blackman = 102,
        [SOLRIZO.UI.Tools.Display("Blm-Harris")] Blackman_Harris = 103,
        [SOLRIZO.UI.Tools.Display("Blm-Nuttall")] Blackman_Nuttall = 104,
        [SOLRIZO.UI.Tools.Display("Cosine")] Cosine = 105,
        [SOLRIZO.UI.Tools.Display("Hamming")] Hamming = 106,
        [SOLRIZO.UI.Tools.Display("Hann")] Hann = 107,
        [SOLRIZO.UI.Tools.Display("Lanczos")] Lanczos = 108,

        /// <summary>
        /// The tens digit encodes the Kaiser parameter times ten, e.g. 250 for 5.
        /// </summary>
        [SOLRIZO.UI.Tools.Display("Kaiser 2")] Kaiser2 = 210,
        [SOLRIZO.UI.Tools.Display("Kaiser 2.5")] Kaiser25 = 220,
        [SOLRIZO.UI.Tools.Display("Kaiser 3")] Kaiser3 = 230,
        [SOLRIZO.UI.Tools.Display("Kaiser 4")] Kaiser4 = 240,
        [SOLRIZO.UI.Tools.Display("Kaiser 5")] Kaiser5 = 250,
        [SOLRIZO.UI.Tools.Display("Kaiser 6")] Kaiser6 = 260,
        [SOLRIZO.UI.Tools.Display("Kaiser 7")] Kaiser7 = 270,
        
        [SOLRIZO.UI.Tools.Display("FT-HP")] FTHP = 302,
        [SOLRIZO.UI.Tools.Display("FT-SRS")] FTSRS = 303,
        [SOLRIZO.UI.Tools.Display("FT-NI")] FTNI = 304,


        [SOLRIZO.UI.Tools.Display("HFT70")] HFT70 = 401,
        [SOLRIZO.UI.Tools.Display("HFT95 (HP)")] HFT95 = 402,
        [SOLRIZO.UI.Tools.Display("HFT90D")] HFT90D = 403,
        [SOLRIZO.UI.Tools.Display("HFT116D")] HFT116D = 404,
        [SOLRIZO.UI.Tools.Display("HFT144D")] HFT144D = 405,
        [SOLRIZO.UI.Tools.Display("HFT169D")] HFT169D = 406,
        [SOLRIZO.UI.Tools.Display("HFT196D")] HFT196D = 407,
        [SOLRIZO.UI.Tools.Display("HFT223D")] HFT223D = 408,
        [SOLRIZO.UI.Tools.Display("HFT248D")] HFT248D = 409,


    };

}
