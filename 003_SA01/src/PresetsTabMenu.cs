using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace SA01
{
    public class PresetsTabMenu : UserControl
    {
        public delegate void PresetTabItemEventHandler(PresetTabItem item);
        public event PresetTabItemEventHandler ItemSelected;
        public event PresetTabItemEventHandler ItemRemoved;
        public event PresetTabItemEventHandler ItemSave;

        public TabsCollection tabsCollection = new TabsCollection();

        public void LoadPresets(string appPresetsFolder, string userPresetsFolder)
        {
        }

        public void LoadTabs(string sessionFolder, string presetsFolder)
        {
        }

        public class TabsCollection
        {
            public ObservableCollection<PresetTabItem> Items { get; } = new ObservableCollection<PresetTabItem>();
        }

        public class PresetTabItem
        {
            public string Title { get; set; }
            public string FileName { get; set; }
            public bool IsPreset { get; set; }
            public bool Selected { get; set; }
        }
    }
}
