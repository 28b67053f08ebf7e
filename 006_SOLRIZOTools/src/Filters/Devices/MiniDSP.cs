/*
 * Loads a miniDSP XML settings file into flat lists of items, labels, FIR blocks and filters,
 * wraps them as 4 input and 8 output channels, and writes edited values back. Each channel finds
 * its entries in the shared lists by names built from its file channel number and keeps references
 * to those same objects, so changes made through its DSPChannel properties land in the lists that
 * Save writes. Save matches XML elements to list entries by position, which works because both
 * come from the same document-order query over the same xml tree. Numbers are kept as the file's
 * text and parsed or formatted on each access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SOLRIZO.Tools.Filters.Devices
{
    public class MiniDSP
    {
        /// <summary>
        /// Narrows the value to single precision and prints its IEEE 754 bit pattern as eight
        /// uppercase hex digits, so 1.0 gives 3F800000 and -2.0 gives C0000000.
        /// </summary>
        static string num2hex(decimal f)
        {
            return String.Format("{0:X8}", BitConverter.ToUInt32(BitConverter.GetBytes((float)f), 0));
        }

        /// <summary>
        /// Same conversion for a double; any precision beyond float is dropped before the bits are
        /// taken.
        /// </summary>
        static string num2hex(double f)
        {
            return String.Format("{0:X8}", BitConverter.ToUInt32(BitConverter.GetBytes((float)f), 0));
        }

        /// <summary>
        /// Value is the only stored number; dec and hex are text views of it.
        /// </summary>
        public class MiniItem
        {
            public string name;
            public string addr;
            public double Value;

            /// <summary>
            /// dec formats with the F specifier, so it is rounded to the culture's default
            /// decimals, and parses with the current culture on set; the file constructor fills
            /// Value through this setter.
            /// </summary>
            public string dec { get { return string.Format("{0:F}", Value); } set { Value = double.Parse(value); } }
            /// <summary>
            /// hex is always recomputed from Value; the setter discards its input, so the file's
            /// hex text is never read.
            /// </summary>
            public string hex { get { return MiniDSP.num2hex(Value); } set { } }

            public override string ToString()
            {
                return name + ";" + dec + "\r\n";
            }
        }

        /// <summary>
        /// count and rows mirror the file's para attributes and change only when Unparse runs.
        /// </summary>
        public class MiniFIR
        {
            public string name;
            public string addr;
            public string count;
            public string rows;
            public double[] Taps;

            /// <summary>
            /// Reading para rebuilds the row strings from Taps and refreshes rows and count as a
            /// side effect; writing it only replaces Taps.
            /// </summary>
            public List<string> para
            {
                get
                {
                    return Unparse();
                }
                set
                {
                    Parse(value);
                }
            }

            /// <summary>
            /// Splits Taps into rows of at most 20 values, dropping each row's trailing comma; 45
            /// taps give rows of 20, 20 and 5, so rows becomes "3" and count "45", while empty Taps
            /// gives no rows and rows "0".
            /// </summary>
            public List<string> Unparse()
            {
                List<string> list = new List<string>();
                int pos = 0;
                int counter = 0;
                while (pos < Taps.Length)
                {
                    StringBuilder sb = new StringBuilder();
                    // Each tap is printed with up to 21 decimals, no exponent and no trailing
                    // zeros.
                    for (int i = pos; i < pos + 20 && i < Taps.Length; i++)
                        sb.Append(string.Format("{0:0.#####################},", Taps[i]));
                    pos += 20;
                    sb.Remove(sb.Length - 1, 1);
                    list.Add(sb.ToString());
                    counter++;
                }
                rows = counter.ToString();
                count = Taps.Length.ToString();
                return list;
            }

            /// <summary>
            /// Flattens all rows into one tap array in order, ignoring row boundaries and blank
            /// entries, so a trailing comma is harmless; values parse with the current culture.
            /// </summary>
            public void Parse(List<string> para)
            {
                List<double> list = new List<double>();
                foreach (string i in para)
                {
                    string[] values = i.Split(',').Select(a => a.Trim()).Where(a => a != "").ToArray();
                    foreach (string j in values)
                        list.Add(double.Parse(j));
                }

                Taps = list.ToArray();
            }

            public override string ToString()
            {
                return name + ";" + rows + ";" + para.Count().ToString();
            }
        }

        public class MiniLabel
        {
            public string name;
            public string text;
            /// <summary>
            /// Value is an alias for text.
            /// </summary>
            public string Value { get { return text; } set { text = value; } }
        }

        /// <summary>
        /// Keeps the file's strings; the DSPFilter properties parse or format them on every access.
        /// </summary>
        public class MiniFilter : DSPFilter
        {
            public string name;
            public string addr;
            public string freq;
            public string q;
            public string boost;
            public string type;
            public string bypass;

            public List<MiniBiquad> biquads;

            public override string Name { get { return name; } set { name = value; } }
            /// <summary>
            /// Setters format with F, so setting F to 1234.567 stores "1234.57" and reads back as
            /// 1234.57.
            /// </summary>
            public override double F { get { return double.Parse(freq); } set { freq = string.Format("{0:F}", value); } }
            public override double Q { get { return double.Parse(q); } set { q = string.Format("{0:F}", value); } }
            public override double dB { get { return double.Parse(boost); } set { boost = string.Format("{0:F}", value); } }
            /// <summary>
            /// The setter copies only a1, a2, b0, b1 and b2 into new MiniBiquad objects, the five
            /// values the file holds per stage.
            /// </summary>
            public override List<DSPBiquad> Biquads { get { return biquads.Select(a => (DSPBiquad)a).ToList(); } set { biquads = value.Select(a => new MiniBiquad { a1 = a.a1, a2 = a.a2, b0 = a.b0, b1 = a.b1, b2 = a.b2 }).ToList(); } }
            /// <summary>
            /// Only the exact text "1" counts as bypassed.
            /// </summary>
            public override bool Bypass { get { return bypass == "1"; } set { bypass = value ? "1" : "0"; } }
            /// <summary>
            /// Reading dec builds the coefficient text from biquads; writing it parses the text
            /// into new biquads.
            /// </summary>
            public string dec { get { return UnparseDec(); } set { Parse(value); } }
            /// <summary>
            /// hex is output only, derived from biquads; assigned values are discarded.
            /// </summary>
            public string hex { get { return UnparseHex(); } set { } }

            /// <summary>
            /// Copies a filter's settings and coefficients into this file entry, which Save writes.
            /// </summary>
            public void Set(DSPFilter f)
            {
                F = f.F;
                Q = f.Q;
                dB = f.dB;
                Bypass = f.Bypass;
                Biquads = f.Biquads;
            }

            /// <summary>
            /// Takes the values five at a time as a1, a2, b0, b1, b2, so the count of non-blank
            /// values must be a multiple of five; the new list is swapped in only after every value
            /// has parsed, leaving biquads unchanged on a parse failure.
            /// </summary>
            public void Parse(string s)
            {
                List<MiniBiquad> biquads = new List<MiniBiquad>();
                string[] para = s.Split(',').Select(a => a.Trim()).Where(a => a != "").ToArray();
                for (int i = 0; i < para.Length; i += 5)
                    biquads.Add(new MiniBiquad { a1 = decimal.Parse(para[i]), a2 = decimal.Parse(para[i + 1]), b0 = decimal.Parse(para[i + 2]), b1 = decimal.Parse(para[i + 3]), b2 = decimal.Parse(para[i + 4]) });
                this.biquads = biquads;
            }

            /// <summary>
            /// Joins the stages with commas and ends with a trailing comma, a layout Parse reads
            /// back; Aggregate needs at least one biquad and throws on an empty list.
            /// </summary>
            public string UnparseDec()
            {
                return biquads.Select(a => a.ToDec()).Aggregate((a, b) => a + "," + b) + ",";
            }

            /// <summary>
            /// Same layout as UnparseDec but with float bit patterns in lowercase.
            /// </summary>
            public string UnparseHex()
            {
                return (biquads.Select(a => a.ToHex()).Aggregate((a, b) => a + "," + b)).ToLower() + ",";
            }
        }

        /// <summary>
        /// Emits a stage in the file's order a1, a2, b0, b1, b2; a0 is not written.
        /// </summary>
        public class MiniBiquad : DSPBiquad
        {
            public string ToDec()
            {
                return string.Format("{0:0.#####################}", a1) + ","
                    + string.Format("{0:0.#####################}", a2) + ","
                    + string.Format("{0:0.#####################}", b0) + ","
                    + string.Format("{0:0.#####################}", b1) + ","
                    + string.Format("{0:0.#####################}", b2);
            }

            public string ToHex()
            {
                return num2hex(a1) + ","
                    + num2hex(a2) + ","
                    + num2hex(b0) + ","
                    + num2hex(b1) + ","
                    + num2hex(b2);
            }
        }

        public class MiniChannel : DSPChannel
        {
            DSPFeatures features;
            string FileChannel;
            public MiniLabel description;
            MiniDevice settings;

            public MiniItem gain;
            public MiniItem delay;
            public MiniItem polarity;
            public List<MiniFilter> PEQ;
            public MiniFilter LowPass;
            public MiniFilter HighPass;
            public bool isInput;

            public override string Description { get { return description.Value; } set { description.Value = value; } }
            public override DSPFeatures Features { get { return features; } }
            /// <summary>
            /// Delay tolerates a missing item, reading 0 and ignoring writes, while Gain and the
            /// Invert setter expect their items to exist.
            /// </summary>
            public override double Delay { get { if (delay != null) return delay.Value; return 0; } set { if (delay != null) delay.Value = value; } }
            /// <summary>
            /// Invert is true only when the polarity value truncates to 1.
            /// </summary>
            public override bool Invert { get { return polarity != null && ((int)polarity.Value == 1); } set { polarity.Value = value ? 1 : 0; } }
            public override double Gain { get { return gain.Value; } set { gain.Value = value; } }
            public override List<DSPFilter> Filters { get { return GetFilters(); } set { SetFilters(value); } }
            public override DSPFIR FIR { get; set; }

            /// <summary>
            /// Entries are found by names built from the file channel number, so Output3, file
            /// channel 7, uses DGain_7_0, Delay_7_0 and the PEQ_7_ prefix; entries not found stay
            /// null.
            /// </summary>
            public MiniChannel(string name, int channel, MiniDevice s)
            {
                settings = s;
                Name = name;
                FileChannel = channel.ToString();
                gain = s.Items.Where(a => a.name == "DGain_" + FileChannel + "_0").FirstOrDefault();
                delay = s.Items.Where(a => a.name == "Delay_" + FileChannel + "_0").FirstOrDefault();
                polarity = s.Items.Where(a => a.name == "polarity_in_1_" + FileChannel).FirstOrDefault();
                // isInput is set only when no polarity_in_1_ item matches, and that flag alone
                // decides the features below.
                if (polarity == null)
                {
                    polarity = s.Items.Where(a => a.name == "polarity_out_1_" + FileChannel).FirstOrDefault();
                    isInput = true;
                }

                description = s.Labels.Where(a => a.name == Name).FirstOrDefault();
                // The trailing underscore keeps channel 1 from also taking PEQ_10_ or PEQ_11_
                // entries.
                PEQ = s.Filters.Where(a => a.name.StartsWith("PEQ_" + FileChannel + "_")).ToList();
                // Low-pass and high-pass are the first filters in file order whose names begin
                // BPF_N_1 and BPF_N_5.
                LowPass = s.Filters.Where(a => a.name.StartsWith("BPF_" + FileChannel + "_1")).FirstOrDefault();
                HighPass = s.Filters.Where(a => a.name.StartsWith("BPF_" + FileChannel + "_5")).FirstOrDefault();

                if (isInput)
                    features = new DSPFeatures { Biquad = true, Delay = false, Polarity = false, FIR = false, Gain = true };
                else
                    features = new DSPFeatures { Biquad = true, Delay = true, Polarity = true, FIR = true, Gain = true };
            }

            /// <summary>
            /// Returns the PEQ entries, then LowPass, then HighPass; those two are added even when
            /// null.
            /// </summary>
            public List<DSPFilter> GetFilters()
            {
                List<DSPFilter> list = new List<DSPFilter>();
                list.AddRange(PEQ.Select(a => (DSPFilter)a));
                list.Add(LowPass);
                list.Add(HighPass);
                return list;
            }

            /// <summary>
            /// The filters are copied into the file's own entries, PEQ ones in order by position,
            /// so the incoming list must hold no more peaking filters than PEQ already has.
            /// </summary>
            public void SetFilters(List<DSPFilter> filters)
            {
                // Every class other than HighPass and LowPass, such as shelves or gain, takes the
                // next PEQ slot.
                int p = 0;
                foreach (var i in filters)
                {
                    if (i.Class == FilterClass.HighPass)
                        HighPass.Set(i);
                    else if (i.Class == FilterClass.LowPass)
                        LowPass.Set(i);
                    else
                    {
                        PEQ[p].Set(i);
                        p++;
                    }
                }
            }
        }

        public class MiniDevice : DSPDevice
        {
            public string master_mute;
            public List<MiniLabel> Labels;
            public List<MiniItem> Items;
            public List<MiniFIR> FIRs;
            public List<MiniFilter> Filters;
            /// <summary>
            /// The parsed tree is kept so Save updates it in place, leaving elements and attributes
            /// that are not modelled as loaded.
            /// </summary>
            public XElement xml;

            /// <summary>
            /// The name is fixed; assignments are ignored.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "miniDSP";
                }
                set
                {

                }
            }

            /// <summary>
            /// Leaves xml and all lists null; channel construction and Save need the lists the file
            /// constructor fills.
            /// </summary>
            public MiniDevice()
            {

            }

            public MiniDevice(string f)
            {
                // Reads with the system default encoding before parsing.
                string text = File.ReadAllText(f, Encoding.Default);
                xml = XElement.Parse(text);
                // Each list follows document order, which Save relies on to match entries to
                // elements by index; a missing attribute or child element throws here.
                Items = xml.Descendants("item").Select(i => new MiniItem { name = i.Attribute("name").Value, addr = i.Attribute("addr").Value, dec = i.Element("dec").Value, hex = i.Element("hex").Value }).ToList();
                Labels = xml.Descendants("label").Select(i => new MiniLabel { name = i.Attribute("name").Value, text = i.Attribute("text").Value }).ToList();
                FIRs = xml.Descendants("fir").Select(i => new MiniFIR { name = i.Attribute("name").Value, addr = i.Attribute("addr").Value, count = i.Element("para").Attribute("count").Value, rows = i.Element("para").Attribute("rows").Value, para = i.Element("para").Descendants("subpara").Select(a => a.Value).ToList() }).ToList();
                // Setting dec parses the coefficients into biquads; the hex text is discarded.
                Filters = xml.Descendants("filter").Select(i => new MiniFilter { name = i.Attribute("name").Value, addr = i.Attribute("addr").Value, freq = i.Element("freq").Value, q = i.Element("q").Value, boost = i.Element("boost").Value, type = i.Element("type").Value, bypass = i.Element("bypass").Value, dec = i.Element("dec").Value, hex = i.Element("hex").Value }).ToList();

                // File channels 1 to 4 are inputs and 5 to 12 outputs, with odd numbers on the
                // left and even numbers on the right.
                int input_count = 4;
                int output_count = 8;
                for (int i = 1; i <= input_count; i++)
                {
                    var channel = new MiniChannel("Input" + i.ToString(), i, this);
                    channel.Side = (i % 2 == 0) ? ChannelSide.Right : ChannelSide.Left;
                    // Inputs 3 and 4 stay Ignore.
                    channel.Group = ChannelGroup.Ignore;
                    if (i == 1 || i == 2)
                        channel.Group = ChannelGroup.Global;
                    Channels.Add(channel);
                }

                for (int i = 1; i <= output_count; i++)
                {
                    // Output i uses file channel input_count + i, so Output1 reads channel 5
                    // entries.
                    var channel = new MiniChannel("Output" + i.ToString(), input_count + i, this);
                    channel.Side = (i % 2 == 0) ? ChannelSide.Right : ChannelSide.Left;
                    // Outputs 7 and 8 stay Ignore.
                    channel.Group = ChannelGroup.Ignore;
                    if (i == 1 || i == 2)
                        channel.Group = ChannelGroup.Tweeter;
                    if (i == 3 || i == 4)
                        channel.Group = ChannelGroup.Midrange;
                    if (i == 5 || i == 6)
                        channel.Group = ChannelGroup.Woofer;
                    Channels.Add(channel);
                }
            }

            /// <summary>
            /// Writes each list entry into the element at the same position and saves the whole
            /// tree to f; item name and addr are left as loaded.
            /// </summary>
            public void Save(string f)
            {
                var list = xml.Descendants("item").Select(i => i).ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    list[i].SetElementValue("dec", Items[i].dec);
                    list[i].SetElementValue("hex", Items[i].hex);
                }

                list = xml.Descendants("filter").Select(i => i).ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    list[i].SetElementValue("freq", Filters[i].freq);
                    list[i].SetElementValue("q", Filters[i].q);
                    list[i].SetElementValue("boost", Filters[i].boost);
                    list[i].SetElementValue("type", Filters[i].type);
                    list[i].SetElementValue("bypass", Filters[i].bypass);
                    list[i].SetElementValue("dec", Filters[i].dec);
                    list[i].SetElementValue("hex", Filters[i].hex);
                }

                var list2 = xml.Descendants("fir").Select(i => i).ToList();
                for (int i = 0; i < list2.Count; i++)
                {
                    // para is read before count and rows are written because reading it runs
                    // Unparse, which refreshes both.
                    List<string> para = FIRs[i].para;
                    // Old rows are removed first; the new subpara elements get zero-based row
                    // attributes.
                    list2[i].Element("para").Descendants().Remove();
                    list2[i].Element("para").Add(para.Select((a, m) => new XElement("subpara", new XAttribute("row", m), a)));
                    list2[i].Element("para").SetAttributeValue("count", FIRs[i].count);
                    list2[i].Element("para").SetAttributeValue("rows", FIRs[i].rows);
                }

                xml.Save(f);
            }
        }
    }
}
