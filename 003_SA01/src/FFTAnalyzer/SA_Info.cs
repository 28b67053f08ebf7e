/*
 * Base class for the settings groups, each giving a short Display_Info and a longer
 * Measurement_Info that falls back to Display_Info. Any change to one of its own properties or to
 * a child object is followed by change notifications for both summary properties, so views bound
 * to them refresh.
 */
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.Tools;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_Info : ChangesNotifier
    {
        public virtual string Display_Info
        {
            get
            {
                return (null);
            }
        }

        public virtual string Measurement_Info
        {
            get
            {
                return (Display_Info);
            }
        }


        public string NicifyHz(double val)
        {
            return (Nicify.NicifyHz(val, 3));
        }

        public string NicifyHz(double val, int precision)
        {
            return (Nicify.NicifyHz(val, precision));
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            // The name check stops recursion, because the two follow-up notifications return here
            // under excluded names.
            if (propertyName != "Display_Info" && propertyName != "Measurement_Info") { OnPropertyChanged("Display_Info"); OnPropertyChanged("Measurement_Info"); }
        }


        public override void OnChildPropertyChanged(string propertyName)
        {
            base.OnChildPropertyChanged(propertyName);
            OnPropertyChanged("Display_Info");
            OnPropertyChanged("Measurement_Info");
        }


        public SA_Info():base() 
        {
            SubscribeToChildren();
        }

        /// <summary>
        /// Child change subscriptions are set up again once a deserialized object is filled in,
        /// before the base hook runs.
        /// </summary>
        public override void Deserialized()
        {
            SubscribeToChildren();
            base.Deserialized();
        }
    }
}
