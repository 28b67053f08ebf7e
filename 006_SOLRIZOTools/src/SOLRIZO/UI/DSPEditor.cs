/*
 * Stores the AudioPlotter given to its constructor in a private field and exposes nothing else.
 */
using System.Numerics;
using SOLRIZO.Tools;
using static SOLRIZO.Tools.AttributeManager;

namespace SOLRIZO.UI
{
    public class DSPEditor
    {
        AudioPlotter ap;
        public DSPEditor(AudioPlotter _ap)
        {
            ap = _ap;
        }

        
    }
}
