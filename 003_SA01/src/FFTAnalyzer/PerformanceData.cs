/*
 * Collects performance readings (ADC load, levels, frame rate, FFT size, buffer fill, averaging
 * load) as items, each turning a value and a maximum into display text. Update finds the item for
 * a reading type and refreshes it, or creates it on first use. SortedItems gives the visible items
 * ordered by the numeric value of their type. Each item reads its label, format, always-on flag
 * and divider from the Display text of its enum value, so adding a reading means adding an enum
 * member with that text. Change flags are set here for other code to read; nothing in this file
 * clears them.
 */
using SOLRIZO.FFTInterop;
using SOLRIZO.UI.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace SA01.FFTAnalyzer
{
    public class PerformanceData : ChangesNotifier
    {
        /// <summary>
        /// SortedItems orders by these numeric values, so the negative ADC and level entries come
        /// first and the averaging entries last. The Display text is label|format|ON|divider;
        /// entries without ON show only while both value and maximum exceed 0.01.
        /// </summary>
        public enum PerformanceItemType
        {
            [Display("ADC L|{%:F1}%|ON")] ADCLeft = -101,
            [Display("ADC R|{%:F1}%|ON")] ADCRight = -100,

            [Display("Level|{s:F1}dB|ON")] Level = -12,
            [Display("Left|{s:F1}dB|ON")] LevelLeft = -11,
            [Display("Right|{s:F1}dB|ON")] LevelRight = -10,

            [Display("FPS|{n:F1}|ON")] FPS = 1,
            [Display("FFT|{s}/{S}|ON")] FFT = 2,

            [Display("B.Overlap|{%:F0}%|ON|2")] BUF_New = 50,
            [Display("B.Truncated|{%:F0}%|ON|2")] BUF_Old = 51,
            [Display("B.In|{%:F0}%|ON|2")] BUF_Input = 52,
            [Display("B.FFT|{%:F0}%|ON|2")] BUF_FFT = 53,

            [Display("XCorr|{%:F0}%")] AVG_XCorr = 100,
            [Display("AVG Disp|{%:F0}%")] AVG_Display = 101,
            [Display("AVG Spec|{%:F0}%")] AVG_Spectra = 102,
            [Display("AVG Wave|{%:F0}%")] AVG_Wave = 103,
        }

        public List<PerformanceItem> Items { get; set; } = new List<PerformanceItem>();
        public bool HasChanges = false;
        /// <summary>
        /// Builds a new list on each read, so changing the returned list does not change Items.
        /// </summary>
        public List<PerformanceItem> SortedItems
        {
            get
            {
                return Items.OrderBy(a => a.ItemType).Where(a => a.IsVisible).ToList();
            }
        }

        /// <summary>
        /// An existing type goes to the item's own Update, whose 0.1 threshold decides whether its
        /// text is rebuilt. HasChanges is set here only when an item is added, so it marks a change
        /// in the set of items rather than in their values.
        /// </summary>
        public void Update(PerformanceItemType itemType, double value, double maxValue)
        {
            PerformanceItem item = Items.Where(a => a.ItemType == itemType).FirstOrDefault();
            if (item != null) item.Update(value, maxValue);
            else
            {
                Items.Add(new PerformanceItem(itemType, value, maxValue));
                HasChanges = true;
            }
        }

        /// <summary>
        /// Lets code outside the class raise the change notification for a named property.
        /// </summary>
        public void SignalPropertyChange(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public PerformanceData()
            : base()
        {

        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        public class PerformanceItem : ChangesNotifier
        {
            public string Description { get; set; }
            public string DispDescription { get; set; }
            public string Format;
            public string DispValue { get; set; }
            public PerformanceItemType ItemType { get; set; }
            public double Value { get; set; }
            public double MaxValue { get; set; }
            public bool IsVisible { get; set; }
            public bool AlwaysOn;
            public bool HasChanges = false;
            public bool HasVisibilityChanges = false;

            /// <summary>
            /// Splits Description into label, format, optional ON flag and optional divider, and
            /// needs at least the first two parts. The first matching token picks the mode,
            /// checking {% before {n before {s; a format with none of them leaves DispValue empty.
            /// </summary>
            public void CalcDisplayValue()
            {
                string[] Descr = Description.Split('|');
                DispDescription = Descr[0];
                Format = Descr[1];
                string FormatNeat = Format;
                AlwaysOn = Descr.Length >= 3 ? Descr[2] == "ON" : false;
                double ValueDivider = Descr.Length >= 4 ? double.Parse(Descr[3]) : 1.0;
                string Result = "";

                // Percentage of MaxValue times the divider: for B.Overlap, value 30 and maximum
                // 100 with divider 2 give 100 * 30 / 200 = 15, shown as 15%. A maximum within 0.01
                // of zero leaves the text empty instead of dividing.
                if (Format.Contains("{%"))
                {
                    FormatNeat = FormatNeat.Replace("{%", "{0");

                    double Percentage = 100.0;
                    if (Math.Abs(MaxValue) > 0.01)
                    {
                        Percentage = (100.0 * (Value / (MaxValue * ValueDivider)));
                        Result = string.Format(FormatNeat, Percentage);
                    }
                }
                else if (Format.Contains("{n"))
                {
                    // {n and {N are the value and scaled maximum as plain numbers, so FPS 59.94
                    // with {n:F1} shows 59.9.
                    FormatNeat = FormatNeat.Replace("{n", "{0");
                    FormatNeat = FormatNeat.Replace("{N", "{1");
                    Result = string.Format(FormatNeat, Value, MaxValue * ValueDivider);
                }
                else if (Format.Contains("{s"))
                {
                    // For FFT, value 16384 and maximum 65536 with {s}/{S} go through nicify and
                    // show as 16k/66k.
                    FormatNeat = FormatNeat.Replace("{s", "{0");
                    FormatNeat = FormatNeat.Replace("{S", "{1");
                    // A number format such as {s:F1} formats the value itself; a plain {s nicifies it.
                    if (Format.Contains("{s:"))
                        Result = string.Format(FormatNeat, Value, MaxValue * ValueDivider);
                    else
                        Result = string.Format(FormatNeat, nicify(Value), nicify(MaxValue * ValueDivider));
                }

                DispValue = Result;
            }

            /// <summary>
            /// Returns whether the figures were stored and the text rebuilt. Visibility is
            /// recomputed from the new figures on every call, even when a change under 0.1 leaves
            /// Value, MaxValue and DispValue as they were.
            /// </summary>
            public bool Update(double value, double maxValue)
            {
                // Changes of 0.1 or less in either figure from the shown one are ignored, so the
                // display text is not rebuilt for jitter.
                bool ValueChanged = Math.Abs(Value - value) > 0.1 || Math.Abs(MaxValue - maxValue) > 0.1;
                // Compared with IsVisible before it is overwritten; the |= below keeps
                // HasVisibilityChanges true once set, so a flip and flip back still reads as a
                // change.
                bool VisibilityChanged = IsVisible != (AlwaysOn || (value > 0.01 && maxValue > 0.01));

                IsVisible = AlwaysOn || (value > 0.01 && maxValue > 0.01);
                HasVisibilityChanges |= VisibilityChanged;

                if (ValueChanged)
                {
                    // Value and MaxValue keep the figures last shown, so a slow drift adds up
                    // until it passes 0.1.
                    MaxValue = maxValue;
                    Value = value;
                    CalcDisplayValue();
                    HasChanges = true;
                }

                return (ValueChanged);
            }

            public void SignalPropertyChanged(string propertyName)
            {
                OnPropertyChanged(propertyName);
            }

            public PerformanceItem(PerformanceItemType itemType, double val, double maxVal)
                : base()
            {
                Description = itemType.GetDescription();
                ItemType = itemType;
                Value = val;
                MaxValue = maxVal;
                // CalcDisplayValue has to run before IsVisible is set, because it is what reads
                // AlwaysOn from the description.
                CalcDisplayValue();
                IsVisible = AlwaysOn || (val > 0.01 && maxVal > 0.01);

                // A new item is marked changed in both respects so its first appearance is picked
                // up.
                HasVisibilityChanges = true;
                HasChanges = true;
            }

            /// <summary>
            /// Chooses M, k, none or m from the magnitude and rounds to a whole number: 65536 gives
            /// 66k and 0.5 gives 500m. Exactly 1000 stays 1000, magnitudes of 0.001 or less keep
            /// divider 1 and round to 0, and the sign of v is kept.
            /// </summary>
            public string nicify(double v)
            {
                double Val = Math.Abs(v);
                double Divider = 1.0;
                string Suffix = "";

                if (Val > 1000000) { Divider = 1000000.0; Suffix = "M"; }
                else if (Val > 1000.0) { Divider = 1000.0; Suffix = "k"; }
                else if (Val > 1.0) { Divider = 1.0; Suffix = ""; }
                else if (Val > 0.001) { Divider = 0.001; Suffix = "m"; }

                return $"{(v / Divider):F0}" + Suffix;
            }
        }

    }
}
