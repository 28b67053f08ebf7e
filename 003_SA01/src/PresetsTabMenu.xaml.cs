using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SOLRIZO.UI.Tools;

namespace SA01
{
    /// <summary>
    /// The tab row of the main window. Each tab is a settings file: a session tab keeps its file in
    /// the session folder, and a preset tab starts from a preset file (the window then moves it to
    /// the session folder under its title).
    /// </summary>
    public partial class PresetsTabMenu : UserControl
    {
        public delegate void PresetTabItemEventHandler(PresetTabItem item);

        /// <summary>
        /// Raised when a tab's Selected changes, for the tab left as well as the tab chosen.
        /// </summary>
        public event PresetTabItemEventHandler ItemSelected;
        public event PresetTabItemEventHandler ItemRemoved;
        public event PresetTabItemEventHandler ItemSave;

        public TabsCollection tabsCollection = new TabsCollection();

        List<PresetTabItem> presets = new List<PresetTabItem>();
        string sessionFolder = "";

        public PresetsTabMenu()
        {
            InitializeComponent();
            tabStrip.ItemsSource = tabsCollection.Items;
        }

        /// <summary>
        /// The settings files (*.xml) of a folder, by name; a missing folder has none.
        /// </summary>
        static IEnumerable<PresetTabItem> ReadFolder(PresetsTabMenu owner, string folder, bool isPreset)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { return new PresetTabItem[0]; }
            return Directory.GetFiles(folder, "*.xml").OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                .Select(a => new PresetTabItem(owner, Path.GetFileNameWithoutExtension(a), a, isPreset));
        }

        /// <summary>
        /// The presets offered for new tabs: the program's own, then the user's.
        /// </summary>
        public void LoadPresets(string appPresetsFolder, string userPresetsFolder)
        {
            presets = ReadFolder(this, appPresetsFolder, true).Concat(ReadFolder(this, userPresetsFolder, true)).ToList();
        }

        /// <summary>
        /// One tab per settings file of the last session. With no session yet, the program's presets
        /// open as the first tabs.
        /// </summary>
        public void LoadTabs(string sessionFolder, string presetsFolder)
        {
            this.sessionFolder = sessionFolder;
            tabsCollection.Items.Clear();
            foreach (var item in ReadFolder(this, sessionFolder, false)) { tabsCollection.Items.Add(item); }
            if (tabsCollection.Items.Count == 0)
            {
                foreach (var item in ReadFolder(this, presetsFolder, true)) { tabsCollection.Items.Add(item); }
            }
        }

        /// <summary>
        /// A title no tab and no session file has yet: "Tab 1", "Tab 2"...
        /// </summary>
        string NewTitle()
        {
            for (int i = 1; ; i++)
            {
                string title = "Tab " + i;
                if (!tabsCollection.Items.Any(a => a.Title == title) && !File.Exists(Path.Combine(sessionFolder, title + ".xml"))) { return title; }
            }
        }

        /// <summary>
        /// Adds the tab and selects it, so its settings load. A preset already open as a tab is only
        /// selected.
        /// </summary>
        void AddTab(PresetTabItem item)
        {
            var open = tabsCollection.Items.FirstOrDefault(a => a.Title == item.Title);
            if (open == null)
            {
                tabsCollection.Items.Add(item);
                open = item;
            }
            open.Selected = true;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            var empty = new MenuItem() { Header = "Empty" };
            empty.Click += (s, a) => { string title = NewTitle(); AddTab(new PresetTabItem(this, title, Path.Combine(sessionFolder, title + ".xml"), false)); };
            menu.Items.Add(empty);
            if (presets.Count > 0) { menu.Items.Add(new Separator()); }
            foreach (var preset in presets)
            {
                var entry = new MenuItem() { Header = preset.Title };
                entry.Click += (s, a) => AddTab(new PresetTabItem(this, preset.Title, preset.FileName, true));
                menu.Items.Add(entry);
            }
            menu.PlacementTarget = (UIElement)sender;
            menu.IsOpen = true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as PresetTabItem;
            if (item != null) { ItemSave?.Invoke(item); }
        }

        /// <summary>
        /// Removes the tab in use, then selects its neighbour.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as PresetTabItem;
            if (item == null) { return; }
            int index = tabsCollection.Items.IndexOf(item);
            tabsCollection.Items.Remove(item);
            ItemRemoved?.Invoke(item);
            if (tabsCollection.Items.Count > 0)
            {
                tabsCollection.Items[System.Math.Max(0, index - 1)].Selected = true;
            }
        }

        public class TabsCollection
        {
            public ObservableCollection<PresetTabItem> Items { get; } = new ObservableCollection<PresetTabItem>();
        }

        public class PresetTabItem : ChangesNotifier
        {
            readonly PresetsTabMenu owner;

            public PresetTabItem(PresetsTabMenu owner, string title, string fileName, bool isPreset)
            {
                this.owner = owner;
                Title = title;
                FileName = fileName;
                IsPreset = isPreset;
            }

            public string Title { get; private set; }
            public string FileName { get; set; }
            public bool IsPreset { get; private set; }

            bool _Selected;
            /// <summary>
            /// Selecting a tab clears the others first, then raises ItemSelected.
            /// </summary>
            public bool Selected
            {
                get { return _Selected; }
                set
                {
                    if (SetField(ref _Selected, value))
                    {
                        if (value)
                        {
                            foreach (var other in owner.tabsCollection.Items.Where(a => a != this)) { other.Selected = false; }
                        }
                        owner.ItemSelected?.Invoke(this);
                    }
                }
            }
        }
    }
}
