/*
 * Offers every member of an enum as a checkable EnumItem and keeps the list's Value in step with
 * them. Checking an item sets Value to that item's value. A changed Value then rechecks all items,
 * so those equal to it are checked and the rest cleared. Unchecking an item leaves Value alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace SOLRIZO.UI.Tools
{
    /// <summary>
    /// One choice of an EnumList; checking it selects it in its list.
    /// </summary>
    public class EnumItem<T> : ChangesNotifier where T : struct, Enum
    {
        public T Value { get; set; }

        private bool _Checked;
        public bool Checked { get => _Checked; set => SetField(ref _Checked, value); }

        public string Description => Value.GetDescription();

        /// <summary>
        /// Needed by XmlSerializer; Value stays at the enum's zero value and Name unset.
        /// </summary>
        public EnumItem() { }

        public EnumItem(T value)
        {
            Value = value;
            Name = value.ToString();
        }

        public override string ToString() => Description;
    }

    /// <summary>
    /// Selection model of one enum value; raises "Value" when the selection changes.
    /// </summary>
    public class EnumList<T> : ChangesNotifier where T : struct, Enum
    {
        private T _Value;
        public T Value
        {
            get => _Value;
            set
            {
                if (SetField(ref _Value, value))
                    CheckSelected();
            }
        }

        /// <summary>
        /// Not saved: the constructor rebuilds the items from Enum.GetValues, so only Value needs
        /// storing.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<EnumItem<T>> Items { get; } = new ObservableCollection<EnumItem<T>>();

        [XmlIgnore]
        public List<T> ValueList => Items.Select(a => a.Value).ToList();

        public int IntValue => Convert.ToInt32(Value);

        /// <summary>
        /// An enum value outside int range, such as a long member 1L &lt;&lt; 40, gives 0 here
        /// instead of throwing.
        /// </summary>
        public int SafeIntValue
        {
            get
            {
                try { return Convert.ToInt32(Value); }
                catch (OverflowException) { return 0; }
            }
        }

        /// <summary>
        /// Display text of the selected value.
        /// </summary>
        public string SelectedItem => Value.GetDescription();

        public bool CanHaveEmptyItem { get; set; }
        public FlowDirection Direction { get; set; }
        public int Columns { get; set; }

        /// <summary>
        /// Starts at default(T); if the enum has no member with value 0, no item is checked.
        /// </summary>
        public EnumList() : this(default, true) { }

        public EnumList(T value, bool canHaveEmptyItem) : this(value, canHaveEmptyItem, FlowDirection.LeftToRight, 0) { }

        public EnumList(T value, bool canHaveEmptyItem, FlowDirection direction, int columns)
        {
            CanHaveEmptyItem = canHaveEmptyItem;
            Direction = direction;
            Columns = columns;
            foreach (T v in Enum.GetValues(typeof(T)))
            {
                var item = new EnumItem<T>(v);
                item.PropertyChanged += (s, e) =>
                {
                    // Only checking reacts. When CheckSelected rechecks the matching item, Value
                    // already equals it, so SetField returns false and nothing repeats.
                    if (e.PropertyName == nameof(EnumItem<T>.Checked) && item.Checked) Value = item.Value;
                };
                Items.Add(item);
            }
            // Set through the field because, with value equal to default(T), the property would
            // see no change and skip CheckSelected, leaving all items unchecked.
            _Value = value;
            CheckSelected();
        }

        private void CheckSelected()
        {
            foreach (var item in Items)
                item.Checked = EqualityComparer<T>.Default.Equals(item.Value, _Value);
        }
    }
}
