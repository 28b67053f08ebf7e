/*
 * Holds choices identified by string ID, with one selected ListItem kept in step with the items'
 * Checked flags. The list subscribes to each item it holds, so checking an item makes it Value,
 * and a new Value unchecks the others. SetRange swaps the items and keeps the selection by
 * matching ID. Deserialized uses SetRange to link the loaded Value to the loaded items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace SOLRIZO.UI.Tools
{
    /// <summary>
    /// One choice of a ListItemList (device, rate, depth, channel pair...); ID holds the value.
    /// </summary>
    public class ListItem : ChangesNotifier
    {
        private string _ID;
        public string ID { get => _ID; set => SetField(ref _ID, value); }

        private bool _Checked;
        public bool Checked { get => _Checked; set => SetField(ref _Checked, value); }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Selection list with a current Value; checking an item selects it, and SetRange keeps the
    /// selection by ID.
    /// </summary>
    public class ListItemList : ChangesNotifier
    {
        private ListItem _Value;
        public ListItem Value
        {
            get => _Value;
            set
            {
                // A Value not among Items leaves every item unchecked but itself.
                if (SetField(ref _Value, value))
                {
                    foreach (var item in Items)
                        if (!ReferenceEquals(item, value)) item.Checked = false;
                    if (value != null) value.Checked = true;
                }
            }
        }

        public ObservableCollection<ListItem> Items { get; set; } = new ObservableCollection<ListItem>();

        public string SelectedItem => Value?.Name;

        [XmlIgnore]
        public bool CanHaveEmptyItem { get; set; }

        public ListItemList() { }

        public ListItemList(ListItem value, IEnumerable<ListItem> items, bool canHaveEmptyItem)
        {
            CanHaveEmptyItem = canHaveEmptyItem;
            // Items come first so the Value setter below can uncheck them.
            SetRange(items);
            if (value != null) Value = value;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (ListItem)sender;
            if (e.PropertyName == nameof(ListItem.Checked) && item.Checked) Value = item;
        }

        public void SetRange(IEnumerable<ListItem> items)
        {
            foreach (var item in Items)
                item.PropertyChanged -= Item_PropertyChanged;
            Items.Clear();
            foreach (var item in items ?? Enumerable.Empty<ListItem>())
            {
                Items.Add(item);
                item.PropertyChanged += Item_PropertyChanged;
            }
            // Matches by ID, so a Value loaded as a separate object is swapped for its equal item.
            // With no match, Value keeps its old object.
            var kept = _Value == null ? null : Items.FirstOrDefault(a => a.ID == _Value.ID);
            if (kept != null)
            {
                // No PropertyChanged here. The check raised next reaches Item_PropertyChanged,
                // which finds Value already equal.
                _Value = kept;
                kept.Checked = true;
            }
        }

        public void Clear()
        {
            foreach (var item in Items)
                item.PropertyChanged -= Item_PropertyChanged;
            Items.Clear();
            Value = null;
        }

        public override void Deserialized()
        {
            // The copy is required: SetRange clears Items before reading its argument, so passing
            // Items itself would leave the list empty.
            SetRange(Items.ToList());
            base.Deserialized();
        }
    }
}
