/*
 * Recorders and output settings choose among these enums. Each member carries a Display label for
 * the user interface. SampleRate and BitDepth values are turned with (int) into the list item IDs
 * that the recorders later parse back into a wave format.
 */
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public enum WaveMath
    {
        [Display("L")]
        Left,
        [Display("R")]
        Right,
        [Display("AVG")]
        Average,
        [Display("L-R")]
        Diff,
        [Display("L+R")]
        Sum,
        [Display("L*R")]
        Mul,
        [Display("LRLR")]
        Interleave_LR,
        [Display("RLRL")]
        Interleave_RL,
        /// <summary>
        /// DualChannel has the explicit value 50, which sets it apart from the per-sample modes
        /// above, numbered 0 to 7.
        /// </summary>
        [Display("2CH")]
        DualChannel = 50
    }
    public enum SampleRate
    {
        /// <summary>
        /// Each value is the rate in hertz, so 48000 becomes the item ID "48000".
        /// </summary>
        [Display("44K")]
        S041K = 44100,
        [Display("48K")]
        S048K = 48000,
        [Display("88K")]
        S088K = 88200,
        [Display("96K")]
        S096K = 96000,
        [Display("176K")]
        S176K = 176400,
        [Display("192K")]
        S192K = 192000,
        [Display("352K")]
        S352K = 352800,
        [Display("384K")]
        S384K = 384000,
        [Display("705K")]
        S705K = 705600,
        [Display("768K")]
        S768K = 768000,
        
    }
    public enum BitDepth
    {
        [Display("16")]
        B16 = 16,
        [Display("24")]
        B24 = 24,
        [Display("32")]
        B32 = 32,
        /// <summary>
        /// B32F is stored as -32 to keep it apart from integer B32. The recorders compare the ID
        /// string "-32" to choose an IEEE float format instead of PCM.
        /// </summary>
        [Display("32F")]
        B32F = -32
    }
}
