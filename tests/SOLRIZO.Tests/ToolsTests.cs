/*
 * Exercises the shared UI tools: enum display text, property-change notification, checkable lists
 * and XML save and load. The nested Model is the common fixture. It logs each child property name
 * it is told about and counts Deserialized calls, so the tests can see how often each hook fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SOLRIZO.FFT;
using SOLRIZO.UI.Tools;
using Xunit;

namespace SOLRIZO.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Both overrides record the call first and then call the base, so the notifier's own
        /// handling still runs.
        /// </summary>
        public class Model : ChangesNotifier
        {
            public List<string> ChildChanges = new List<string>();
            public int DeserializedCalls;

            private double _Gain;
            /// <summary>
            /// SetField raises PropertyChanged only for a new value: setting 1 twice raises once.
            /// </summary>
            public double Gain { get => _Gain; set => SetField(ref _Gain, value); }
            public EnumList<WindowType> Window { get; set; } = new EnumList<WindowType>(WindowType.Hann, true);
            public ListItemList Device { get; set; } = new ListItemList();
            public Model Inner { get; set; }

            public override void OnChildPropertyChanged(string propertyName)
            {
                ChildChanges.Add(propertyName);
                base.OnChildPropertyChanged(propertyName);
            }

            public override void Deserialized()
            {
                DeserializedCalls++;
                base.Deserialized();
            }
        }

        [Fact]
        public void GetDescription_ReadsDisplayText()
        {
            Assert.Equal("Blm-Harris", WindowType.BlackmanHarris.GetDescription());
            Assert.Equal("65K", FFT.FFT.FFTResolution.FFT65536.GetDescription());
            // An undefined value such as 5 has no description, so its number comes back as text.
            Assert.Equal("5", ((WindowType)5).GetDescription());
        }

        [Fact]
        public void ChangesNotifier_RaisesOnRealChangesAndNamesTheChildProperty()
        {
            var m = new Model();
            var raised = new List<string>();
            m.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            m.Gain = 1;
            m.Gain = 1;
            Assert.Equal(new[] { "Gain" }, raised);

            m.SubscribeToChildren();
            // Subscribing twice still yields one child change, so a repeated call does not add a
            // second handler.
            m.SubscribeToChildren();
            m.Window.Value = WindowType.Blackman;
            Assert.Equal(new[] { "Window" }, m.ChildChanges);

            // Checking an item selects it. Value, SelectedItem and IntValue follow, and the
            // previously checked Blackman item is unchecked.
            m.Window.Items.First(i => i.Value == WindowType.FlatTop_SRS).Checked = true;
            Assert.Equal(WindowType.FlatTop_SRS, m.Window.Value);
            Assert.Equal("FT-SRS", m.Window.SelectedItem);
            Assert.Equal(303, m.Window.IntValue);
            Assert.Single(m.Window.Items, i => i.Checked);
        }

        [Fact]
        public void ListItemList_SelectsByCheckAndKeepsSelectionById()
        {
            var list = new ListItemList(null, new[] { new ListItem { ID = "1", Name = "A" }, new ListItem { ID = "2", Name = "B" } }, true);
            list.Items[1].Checked = true;
            Assert.Equal("B", list.SelectedItem);

            // Selection is kept by ID rather than by object: ID "2" survives the swap, so the new
            // item B2, now first, becomes checked.
            list.SetRange(new[] { new ListItem { ID = "2", Name = "B2" }, new ListItem { ID = "3", Name = "C" } });
            Assert.Equal("B2", list.SelectedItem);
            Assert.True(list.Items[0].Checked);

            list.Clear();
            Assert.Null(list.Value);
        }

        [Fact]
        public void XMLIO_RoundTripsAndCallsDeserializedOnce()
        {
            // The random folder does not exist yet, so the test relies on Save creating it.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "m.xml");
            var m = new Model { Gain = -3, Inner = new Model { Gain = 2 } };
            m.Window.Value = WindowType.KaiserBessel75;
            m.Device.SetRange(new[] { new ListItem { ID = "7", Name = "Dummy" } });
            m.Device.Value = m.Device.Items[0];

            XMLIO.Save(file, m);
            var loaded = XMLIO.Load<Model>(file);

            Assert.Equal(-3, loaded.Gain);
            Assert.Equal(WindowType.KaiserBessel75, loaded.Window.Value);
            // Loading gives exactly one item per WindowType member, so deserialization does not
            // add to the items the constructor built.
            Assert.Equal(Enum.GetValues(typeof(WindowType)).Length, loaded.Window.Items.Count);
            // After loading, Value is the very item held in Items, not a separate copy.
            Assert.Same(loaded.Device.Items[0], loaded.Device.Value);
            Assert.Equal(1, loaded.DeserializedCalls);
            Assert.Equal(1, loaded.Inner.DeserializedCalls);
            // A missing file gives back a new object rather than null.
            Assert.NotNull(XMLIO.Load<Model>(file + ".missing"));
        }
    }
}
