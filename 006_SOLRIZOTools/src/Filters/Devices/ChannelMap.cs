/*
 * Holds a channel's name, description, group, side and DSP channel, and passes a given property
 * name on to the ChangesNotifier base and to PropertyChanged subscribers.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using SOLRIZO.UI.Tools;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Complex;

namespace SOLRIZO.Tools.Filters.Devices
{
    public class ChannelMap : ChangesNotifier, INotifyPropertyChanged
    {
        public String Name { get; set; }
        public String Description { get; set; }
        public ChannelGroup Group { get; set; }
        public ChannelSide Side { get; set; }
        public DSPChannel Channel { get; set; }

        
        public override string ToString()
        {
            // With Name "Left" and Description "Front" this gives "Left (Front)"; a null part
            // formats as empty text.
            return String.Format("{0} ({1})", this.Name, this.Description);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(String propertyName)
        {
            // The base is notified before any subscriber; the auto-properties above never call
            // this method themselves.
            base.OnInputChanged(propertyName);
            // With no subscribers the event is null, so invoking it unchecked would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
