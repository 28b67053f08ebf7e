/*
 * Builds a channel layout and an equalizer configuration text for the APO device.
 * ChannelConfiguration reads an integer mask from the current user's registry, ChannelList turns
 * that mask into channel names, and the APODevice constructor makes one APOChannel per name. Save
 * writes a Copy line for each channel other than L and R, taking the source from ChannelMap. It
 * then writes one block per channel with its delay, preamp and the biquads of each filter that is
 * not bypassed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools.Filters.Devices
{
    public class APOEQ
    {
        /// <summary>
        /// Unknown is what ChannelConfiguration returns when no mask is stored; ChannelList matches
        /// the other members against the stored mask.
        /// </summary>
        public enum ChannelMask
        {
            Unknown = -1,
            Device = 0x00000000,
            Mono = 0x00000004,
            Stereo = 0x00000003,
            Quadraphonic = 0x00000033,
            Surround = 0x00000107,
            c5_1 = 0x0000003f,
            c5_1_Surround = 0x0000060f,
            c7_1_Surround = 0x0000063f,
        }

        public static ChannelMask ChannelConfiguration()
        {
            using var subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\EqualizerAPO\Configuration Editor");
            // The null-conditional gives null when the key is missing, so a missing key and a
            // missing value both end as Unknown. The cast below needs the stored value to be an
            // integer, or it throws InvalidCastException.
            var value = subkey?.GetValue("selectedChannelMask");
            if (value == null) { return ChannelMask.Unknown; }
            else { return (ChannelMask)(int)value; }
        }

        public static List<string> ChannelList()
        {
            var result = "";
            // A stored mask that matches no member still casts to the enum and lands in default,
            // which gives L and R, as Unknown does. Example: c5_1 gives L, R, C, SUB, RL, RR.
            switch (ChannelConfiguration())
            {
                case ChannelMask.Unknown:
                    result = "L,R";
                    break;
                case ChannelMask.Device:
                    result = "L,R";
                    break;
                case ChannelMask.Mono:
                    result = "C";
                    break;
                case ChannelMask.Stereo:
                    result = "L,R";
                    break;
                case ChannelMask.Quadraphonic:
                    result = "L,R,RL,RR";
                    break;
                case ChannelMask.c5_1:
                    result = "L,R,C,SUB,RL,RR";
                    break;
                case ChannelMask.Surround:
                    result = "L,R,C,RC";
                    break;
                case ChannelMask.c5_1_Surround:
                    result = "L,R,C,SUB,SL,SR";
                    break;
                case ChannelMask.c7_1_Surround:
                    result = "L,R,C,SUB,RL,RR,SL,SR";
                    break;
                default:
                    result = "L,R";
                    break;
            }
            return result.Split(',').ToList<string>();
        }

        /// <summary>
        /// Gives the source channel for each Copy line that Save writes. Every name ChannelList can
        /// produce has a key, so the lookup in Save finds one for the channels the constructor
        /// makes.
        /// </summary>
        public static Dictionary<string, string> ChannelMap = new Dictionary<string, string>
            {
                { "L", "L" },
                { "R", "R" },
                { "RL", "L" },
                { "RR", "R" },
                { "SUB", "L" },
                { "C", "R" },
                { "RC", "L" },
                { "SL", "L" },
                { "SR", "R" },
            };

        public class APODevice : DSPDevice
        {
            public ChannelMask ChannelsConfig;

            public override string Name { get { return "APOEQ"; } set { } }
            public APODevice()
            {
                ChannelsConfig = ChannelConfiguration();
                foreach (var c in ChannelList())
                {
                    // Side is Left for any name holding the letter L and for C, and Right
                    // otherwise: RL and SL go left, while SUB, RR and RC go right.
                    Channels.Add(new APOChannel
                    {
                        Name = c,
                        Gain = 0,
                        Delay = 0,
                        Description = c,
                        Invert = false,
                        Side = c.Contains('L') || c == "C" ? ChannelSide.Left : ChannelSide.Right,
                    });
                }
            }
            public void Save(string file)
            {
                System.IO.File.WriteAllText(file, Save(), Encoding.Default);
            }
            public string Save()
            {
                StringBuilder s = new StringBuilder();
                // Example: a c5_1 layout gives Copy: C=R, Copy: SUB=L, Copy: RL=L and Copy: RR=R,
                // in channel order.
                foreach (var c in Channels)
                {
                    if (c.Name != "L" && c.Name != "R") { s.AppendLine(string.Format("Copy: {0}={1}", c.Name, ChannelMap[c.Name])); }
                }
                s.AppendLine();
                foreach (var c in Channels)
                {
                    // The cast holds because the constructor adds only APOChannel instances to
                    // Channels.
                    s.AppendLine(((APOChannel)c).Save());
                }
                return s.ToString();
            }
        }

        public class APOChannel : DSPChannel
        {
            public override DSPFeatures Features => new DSPFeatures
            {
                Delay = true,
                Gain = true,
                Polarity = false,
                Biquad = true,
                FIR = true
            };

            /// <summary>
            /// Filters handed in by the device layer are held as APOFilter, so Save can write each
            /// one.
            /// </summary>
            public override List<DSPFilter> Filters { get { return base.Filters; } set { base.Filters = value.Select(a => a as APOFilter ?? new APOFilter { Class = a.Class, Name = a.Name, F = a.F, dB = a.dB, Q = a.Q, Bypass = a.Bypass, Biquads = a.Biquads }).ToList<DSPFilter>(); } }

            public string Save()
            {
                StringBuilder s = new StringBuilder();
                // Description, not Name, heads the block, so text set by MapChannels appears here.
                // Delay is printed with no decimals and Gain with two.
                s.AppendLine(string.Format("Channel: {0}", Description));
                s.AppendLine(string.Format("Delay: {0:F0} samples", Delay));
                s.AppendLine(string.Format("Preamp: {0:F2} dB", Gain));
                foreach (var f in Filters)
                {
                    s.AppendLine(((APOFilter)f).Save());
                }
                s.AppendLine();
                return s.ToString();
            }
        }

        public class APOFilter : DSPFilter
        {
            public string Save()
            {
                // A bypassed filter yields an empty string, which the channel's AppendLine turns
                // into a blank line.
                if (Bypass) { return ""; }
                StringBuilder s = new StringBuilder();
                // Writes one header line per filter with its name and with F, Q and dB to three
                // decimals, then one coefficient line per biquad in b0 b1 b2 a0 a1 a2 order.
                s.AppendLine(string.Format("#FIL {0} F={1:F3}, Q={2:F3}, dB={3:F3}", Name, F, Q, dB));
                foreach (var b in Biquads)
                {
                    // Coefficients are written with every digit they hold; rounding them would
                    // move the filter's poles and zeros.
                    s.AppendLine(string.Format("Filter: ON IIR Order 2 Coefficients {0} {1} {2} {3} {4} {5}", b.b0, b.b1, b.b2, b.a0, b.a1, b.a2));
                }
                return s.ToString();
            }
        }
        public class APOBiquad : DSPBiquad
        {

        }
    }
}
