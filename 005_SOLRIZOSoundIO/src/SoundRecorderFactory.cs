/*
 * Keeps a driver choice list and a working recorder, and exposes that recorder's device, sample
 * rate, bit depth and channel lists. Choosing a different driver replaces the working recorder
 * with a new one of the matching kind, rebinds its list handlers and raises change notices for
 * each exposed list. Value changes in those lists are re-raised by the factory under the list's
 * name and under the value of Name. CreateInstance checks the selections, fills a missing rate,
 * depth or ASIO channel pair with the first item, and builds a separate recorder that receives the
 * selections and channel math.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// One sample rate and bit depth pair with a flag saying whether a device supports it.
    /// </summary>
    public class DeviceCapability
    {
        public SampleRate sampleRate;
        public BitDepth bitDepth;
        public bool Supported;

        /// <summary>
        /// Builds the cross product of both enums with the rate as the outer loop, so entries are
        /// grouped by rate; for example, 3 rates and 2 depths give 6 entries, each with Supported
        /// set to false.
        /// </summary>
        public static List<DeviceCapability> GetAll()
        {
            var r = new List<DeviceCapability>();
            foreach (var sampleRate in Enum.GetValues(typeof(SampleRate)))
            {
                foreach (var bitDepth in Enum.GetValues(typeof(BitDepth)))
                {
                    r.Add(new DeviceCapability()
                    {
                        bitDepth = (BitDepth)bitDepth,
                        sampleRate = (SampleRate)sampleRate,
                        Supported = false,
                    });
                }
            }

            return r;
        }
    }

    public class SoundRecorderFactory : ChangesNotifier
    {
        #region Selections
        /// <summary>
        /// The integer values become the string IDs of the Driver list items and are parsed back
        /// into this enum when a recorder is built; values with no case in GetRecorder yield null.
        /// </summary>
        public enum DriverType
        {
            [DisplayAttribute("ASIO")]
            ASIO = 1,
            [DisplayAttribute("WASAPI Shrd")]
            WASAPI_SHARED = 3,
            [DisplayAttribute("WASAPI Excl")]
            WASAPI_EXCLUSIVE = 4,
            [DisplayAttribute("WASAPI Global")]
            WASAPI_Global = 5,
            [DisplayAttribute("MME")]
            MME = 6,

            [DisplayAttribute("Dummy")]
            Dummy = 10,
        }

        public SoundRecorder Recorder
        {
            get
            {
                return _recorder;
            }
            set
            {
                // The setter does not rebind list handlers, so code that replaces the recorder
                // must call BindEvents afterwards, as Driver_PropertyChanged does.
                SetField<SoundRecorder>(ref _recorder, value, "Recorder");
            }
        }

        /// <summary>
        /// A plain SoundRecorder serves as the working recorder until a driver is chosen.
        /// </summary>
        private SoundRecorder _recorder = new SoundRecorder();

        public ListItemList Driver
        {
            get
            {
                return _Driver;
            }
            set
            {
                _Driver = value;
                // Removing the handler before adding it keeps a single subscription when the same
                // list is assigned again.
                _Driver.PropertyChanged -= Driver_PropertyChanged;
                _Driver.PropertyChanged += Driver_PropertyChanged;
            }
        }
        private ListItemList _Driver = new ListItemList();

        /// <summary>
        /// These lists are read from the current Recorder on each access, so after a driver change
        /// they return the new recorder's lists.
        /// </summary>
        public ListItemList Device
        {
            get
            {
                return Recorder.Device;
            }
        }
        public ListItemList SampleRate
        {
            get
            {
                return Recorder.SampleRate;
            }
        }

        public ListItemList BitDepth
        {
            get
            {
                return Recorder.BitDepth;
            }
        }
        public ListItemList Channels
        {
            get
            {
                return Recorder.Channels;
            }
        }

        public SoundRecorderFactory()
        {
            // Each enum member becomes one item whose ID is its integer as text and whose Name is
            // its description; for example, WASAPI_SHARED gives ID "3" and Name "WASAPI Shrd".
            Driver = new ListItemList(null, Enum.GetValues(typeof(DriverType)).Cast<int>().Select(r => new ListItem()
            {
                ID = r.ToString(),
                Name = ((DriverType)r).GetDescription(),
            }), true);
        }
        #endregion

        #region Binding
        public override void Deserialized()
        {
            if (Driver != null)
            {
                // Reloads the driver items from the enum so they match the current DriverType
                // members.
                Driver.SetRange(Enum.GetValues(typeof(DriverType)).Cast<int>().Select(r => new ListItem() { ID = r.ToString(), Name = ((DriverType)r).GetDescription() }));
            }
            base.Deserialized();
            // Lists restored by deserialization have no handlers yet, so they are hooked up after
            // the base step.
            BindEvents();
        }

        private void BindEvents()
        {
            // Every handler is detached before it is attached, so repeated calls leave exactly one
            // subscription per list.
            Recorder.Device.PropertyChanged -= Device_PropertyChanged;
            Recorder.SampleRate.PropertyChanged -= SampleRate_PropertyChanged;
            Recorder.BitDepth.PropertyChanged -= BitDepth_PropertyChanged;
            Recorder.Channels.PropertyChanged -= Channels_PropertyChanged;
            Recorder.Device.PropertyChanged += Device_PropertyChanged;
            Recorder.SampleRate.PropertyChanged += SampleRate_PropertyChanged;
            Recorder.BitDepth.PropertyChanged += BitDepth_PropertyChanged;
            Recorder.Channels.PropertyChanged += Channels_PropertyChanged;
        }

        private void Channels_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the selected value are forwarded; other property changes on the list
            // are ignored.
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged("Channels");
                OnPropertyChanged(Name);
            }
        }

        private void Driver_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                if (Recorder != null)
                {
                    if (Recorder.Name != null)
                    {
                        // Recorder names come from the same descriptions as the driver item names,
                        // so choosing the current driver again keeps the existing recorder and its
                        // selections.
                        if (Recorder.Name == Driver.Value.Name)
                        {
                            return;
                        }
                    }
                }
                // The ID is parsed back to the enum; for example, "4" gives WASAPI_EXCLUSIVE and a
                // SoundRecorderWASAPIEx.
                Recorder = GetRecorder((DriverType)int.Parse(Driver.Value.ID));
                BindEvents();

                // Views bound to the forwarded lists must re-read them because they now belong to
                // the new recorder.
                OnPropertyChanged("Device");
                OnPropertyChanged("SampleRate");
                OnPropertyChanged("BitDepth");
                OnPropertyChanged("Channels");
                OnPropertyChanged(Name);
            }
        }

        private void BitDepth_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged("BitDepth");
                OnPropertyChanged(Name);
            }
        }

        private void SampleRate_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged("SampleRate");
                OnPropertyChanged(Name);
            }
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // A device change raises only the Name notice, not a "Device" notice.
                OnPropertyChanged(Name);
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Throws KeyNotFoundException with a user-facing message when a required selection is
        /// missing; otherwise returns a new recorder separate from the working one.
        /// </summary>
        public SoundRecorder CreateInstance()
        {
            if (Driver.Value == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }

            if (Device == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }

            if (Device.Value == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }

            // A missing list, a null value or a value with a null Name counts as unset, and the
            // first item is selected if the list has any items.
            bool fixDefault = false;
            if (SampleRate == null)
                fixDefault = true;
            else if (SampleRate.Value == null)
                fixDefault = true;
            else if (SampleRate.Value.Name == null)
                fixDefault = true;
            if (fixDefault && SampleRate != null)
            {
                if (SampleRate.Items.Count > 0)
                    SampleRate.Value = SampleRate.Items[0];
            }

            fixDefault = false;
            if (BitDepth == null)
                fixDefault = true;
            else if (BitDepth.Value == null)
                fixDefault = true;
            else if (BitDepth.Value.Name == null)
                fixDefault = true;
            if (fixDefault && BitDepth != null)
            {
                if (BitDepth.Items.Count > 0)
                    BitDepth.Value = BitDepth.Items[0];
            }

            // Only drivers whose display name contains "ASIO" check channels. For these drivers
            // a missing channel pair falls back to the first one, as rate and depth do.
            bool hasChannels = Driver.Value.Name.Contains("ASIO");
            if (hasChannels)
            {
                if (Channels != null)
                {
                    if (Channels.Value == null && Channels.Items.Count > 0)
                        Channels.Value = Channels.Items[0];
                }
            }

            // These checks run after the fallback, so they fail only when a list is missing or has
            // no items to fall back on.
            if (SampleRate == null)
            {
                throw new KeyNotFoundException("Please select input sample rate.");
            }

            if (SampleRate.Value == null)
            {
                throw new KeyNotFoundException("Please select input sample rate.");
            }

            if (BitDepth == null)
            {
                throw new KeyNotFoundException("Please select input bit depth.");
            }

            if (BitDepth.Value == null)
            {
                throw new KeyNotFoundException("Please select input bit depth.");
            }

            if (hasChannels)
            {
                if (Channels == null)
                {
                    throw new KeyNotFoundException("Please select channels.");
                }

                if (Channels.Value == null)
                {
                    throw new KeyNotFoundException("Please select channels.");
                }
            }

            // A fresh recorder of the chosen kind is built here, so the working Recorder is never
            // returned.
            var driver = GetRecorder((DriverType)int.Parse(Driver.Value.ID));
            driver.Device.Value = Device.Value;
            driver.SampleRate.Value = SampleRate.Value;
            driver.BitDepth.Value = BitDepth.Value;
            // Channels are copied for every driver, so for non-ASIO drivers the value may still be
            // null.
            driver.Channels.Value = Channels.Value;
            driver.WriteToFile = true;

            // The channel math mode and the left and right dB settings are copied from the working
            // recorder.
            driver.ChannelMath = Recorder.ChannelMath;
            driver.Math_L_dB = Recorder.Math_L_dB;
            driver.Math_R_dB = Recorder.Math_R_dB;

            return driver;
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Each case creates the matching recorder subtype named with the driver's description, for
        /// example MME gives a SoundRecorderMME named "MME"; any other value returns null.
        /// </summary>
        public static SoundRecorder GetRecorder(DriverType provider)
        {
            switch (provider)
            {
                case DriverType.ASIO:
                    return new SoundRecorderASIO()
                    {
                        Name = provider.GetDescription(),
                    };

                case DriverType.Dummy:
                    return new SoundRecorderDUMMY()
                    {
                        Name = provider.GetDescription(),
                    };
                case DriverType.WASAPI_SHARED:
                    return new SoundRecorderWASAPIShared()
                    {
                        Name = provider.GetDescription(),
                    };
                case DriverType.WASAPI_EXCLUSIVE:
                    return new SoundRecorderWASAPIEx()
                    {
                        Name = provider.GetDescription(),
                    };
                case DriverType.WASAPI_Global:
                    return new SoundRecorderWASAPIGlobal()
                    {
                        Name = provider.GetDescription(),
                    };
                case DriverType.MME:
                    return new SoundRecorderMME()
                    {
                        Name = provider.GetDescription(),
                    };
                default:
                    return null;
            }
        }
        #endregion
    }
}
