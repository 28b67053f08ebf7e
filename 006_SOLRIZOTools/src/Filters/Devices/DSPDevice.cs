/*
 * Models a device as channels that hold filters made of biquad coefficients, and moves filters
 * between it and IFilter objects. MapChannels and GetMap exchange each channel's description,
 * group and side with an external map keyed by channel name. SetIFilterGroup copies IFilter
 * coefficients into DSPFilter objects and passes them to SetFilterGroup, which gives every channel
 * of a group the list. GetIFilterGroup reads filters back through GetFilterGroup, which looks only
 * at the first matching channel.
 */
using System.Collections.Generic;
using System.Linq;
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools.Filters.Devices
{
    /// <summary>
    /// Biquad is the only capability on by default. A channel's Features decides whether
    /// SetFilterGroup folds gain and invert filters into channel fields.
    /// </summary>
    public class DSPFeatures
    {
        public bool Gain;
        public bool Delay;
        public bool Polarity;
        public bool FIR;
        public bool Biquad = true;
    }
    public class DSPDevice
    {
        public virtual string Name { get; set; }
        public virtual List<DSPChannel> Channels { get; set; } = new List<DSPChannel>();

        // Map channels on device to external source descriptions, groups and sides
        public virtual void MapChannels(List<ChannelMap> map)
        {
            foreach (DSPChannel c in Channels)
            {
                // Matching is by Name and the first entry wins. Channels without an entry keep
                // their current values, and Name itself is never changed.
                ChannelMap m = map.Where(a => (a.Name == c.Name)).FirstOrDefault();
                if (m != null)
                {
                    c.Description = m.Description;
                    c.Group = m.Group;
                    c.Side = m.Side;
                }
            }
        }

        public virtual List<ChannelMap> GetMap()
        {
            List<ChannelMap> map = new List<ChannelMap>();
            foreach (var c in Channels)
            {
                // Channel holds the channel object itself, not a copy of its fields.
                map.Add(new ChannelMap
                {
                    Name = c.Name,
                    Description = c.Description,
                    Group = c.Group,
                    Side = c.Side,
                    Channel = c
                });
            }
            return map;
        }

        // Set filter group of a channel
        public virtual void SetIFilterGroup(ChannelGroup group, List<IFilter> filters)
        {
            List<DSPFilter> l = new List<DSPFilter>();
            foreach (var f in filters)
            {
                // Name is the class name as text and Bypass stays false, so every filter passed in
                // is active.
                l.Add(new DSPFilter
                {
                    Class = f.Attributes.Class,
                    Name = f.Attributes.Class.ToString(),
                    F = f.Parameters.F,
                    dB = f.Parameters.dB,
                    Q = f.Parameters.Q,
                    Biquads = f.Get().Select(a => new DSPBiquad
                    {
                        a0 = a.a0,
                        a1 = a.a1,
                        a2 = a.a2,
                        b0 = a.b0,
                        b1 = a.b1,
                        b2 = a.b2,
                    }).ToList()
                });
            }
            SetFilterGroup(group, l);
        }

        // Get filter group of a channel
        public virtual List<IFilter> GetIFilterGroup(ChannelGroup group)
        {
            List<IFilter> l = new List<IFilter>();
            foreach (var f in GetFilterGroup(group))
            {
                // Only biquad coefficients come back. Each filter becomes a generic biquad
                // function built with the fixed 48000, and class, F, Q and dB are not carried
                // over. Gain and invert held in channel fields are not returned.
                l.Add(new DigiBiquadFilters.GenericBiquadFiltersFunction(
                    f.Biquads.Select(a => new FilterBiquad
                    {
                        a0 = a.a0,
                        a1 = a.a1,
                        a2 = a.a2,
                        b0 = a.b0,
                        b1 = a.b1,
                        b2 = a.b2,
                    }).ToList(), 48000));
            }
            return l;
        }

        // Get filter group of a channel
        public virtual List<DSPFilter> GetFilterGroup(ChannelGroup group)
        {
            List<DSPFilter> l = new List<DSPFilter>();
            foreach (var c in Channels)
            {
                if (c.Group == group)
                {
                    // Only the first channel of the group is read, and bypassed filters are
                    // dropped; with no channel in the group the result is empty. The list is new,
                    // but its filter objects are shared with the channel.
                    l = c.Filters.Where(a => a.Bypass == false).ToList();
                    break;
                }
            }
            return l;
        }

        // Set filter group of a channel
        public virtual void SetFilterGroup(ChannelGroup group, List<DSPFilter> filters)
        {
            foreach (var c in Channels)
            {
                // Every channel of the group is updated. Each one gets its own list, but all of
                // them share the same filter objects.
                if (c.Group == group)
                {
                    List<DSPFilter> l = new List<DSPFilter>();
                    foreach (var f in filters)
                    {
                        // A gain filter's dB overwrites the channel gain, so with two gain filters
                        // the later one wins, and invert only ever sets true here. When the
                        // feature is off, the filter stays in the list, as Invert filters do for
                        // APOChannel.
                        if (c.Features.Gain == true && f.Class == FilterClass.Gain) { c.Gain = f.dB; }
                        else if (c.Features.Polarity == true && f.Class == FilterClass.Invert) { c.Invert = true; }
                        else { l.Add(f); }
                    }
                    // Assigning through the property lets a subclass convert the list, as
                    // APOChannel does.
                    c.Filters = l;
                }
            }
        }
    }

    public class DSPChannel
    {
        public virtual string Name { get; set; } = "";
        public virtual string Description { get; set; } = "";
        public virtual ChannelGroup Group { get; set; }
        public virtual ChannelSide Side { get; set; }
        /// <summary>
        /// This property is get-only; subclasses override it to state what the channel supports.
        /// </summary>
        public virtual DSPFeatures Features { get; }
        public virtual double Delay { get; set; }
        public virtual bool Invert { get; set; }
        public virtual double Gain { get; set; }
        public virtual bool Mute { get; set; }
        public virtual List<DSPFilter> Filters { get; set; } = new List<DSPFilter>();
        public virtual DSPFIR FIR { get; set; }
    }

    public class DSPFilter
    {
        public virtual FilterClass Class { get; set; } = FilterClass.PEQ;
        public virtual string Name { get; set; } = "";
        public virtual double F { get; set; } = 1000;
        public virtual double dB { get; set; }
        public virtual double Q { get; set; } = 0.7;
        public virtual bool Bypass { get; set; }
        public virtual List<DSPBiquad> Biquads { get; set; } = new List<DSPBiquad>();
    }

    public class DSPBiquad
    {
        public virtual decimal a1 { get; set; }
        public virtual decimal a2 { get; set; }
        public virtual decimal b0 { get; set; }
        public virtual decimal b1 { get; set; }
        public virtual decimal b2 { get; set; }
        /// <summary>
        /// a0 starts at 1 and the other coefficients start at 0.
        /// </summary>
        public virtual decimal a0 { get; set; } = 1;
    }
    public class DSPFIR
    {
        public virtual double[] Taps { get; set; }
    }
}
