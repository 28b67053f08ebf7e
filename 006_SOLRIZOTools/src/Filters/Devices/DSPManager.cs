/*
 * Generic holder that keeps the device passed to its constructor in the public Device field.
 */
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools.Filters.Devices
{
    public class DSPManager<TDevice, TChannel, TFilter, TBiquad> where TDevice:DSPDevice where TChannel:DSPChannel where TFilter:DSPFilter where TBiquad:DSPBiquad
    {
        public TDevice Device;

        public DSPManager(TDevice device)
        {
            this.Device = device;
        }
    }
}
