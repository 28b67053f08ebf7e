/*
 * A Grid that arranges its WrapChildren into columns: items are stacked top to bottom, and a new
 * column starts when their summed heights exceed the panel's ActualHeight. Each column is an inner
 * Grid held in one WrapPanel; its height is bound to the panel's height, and it has one row per
 * item whose unit type comes from the attached WrapHeight. Collection changes and height changes
 * both call RecalcMatrix. RecalcMatrix first computes the target split in SetupMatrix and rebuilds
 * only when that split differs from the current one: it adds or drops column grids, moves items
 * between them and recreates their rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace SA01 {
    /// <summary>
    /// XAML content goes into WrapChildren instead of the Grid's own Children, which hold only the
    /// WrapPanel.
    /// </summary>
    [ContentProperty("WrapChildren")]
    public class WrapGridPanel : Grid {
        /// <summary>
        /// Attached to each item, Auto by default; Star items count only their MinHeight and
        /// margins when columns are split and get a star row.
        /// </summary>
        public static readonly DependencyProperty WrapHeightProperty = DependencyProperty.RegisterAttached("WrapHeight", typeof(GridLength), typeof(WrapGridPanel), new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Auto)));

        public static readonly DependencyProperty WrapChildrenProperty = DependencyProperty.Register("WrapChildren", typeof(ObservableCollection<FrameworkElement>), typeof(WrapGridPanel), new UIPropertyMetadata(null));

        /// <summary>
        /// The computed split: the outer index is the column and the inner order is the row,
        /// rebuilt on every SetupMatrix call.
        /// </summary>
        private List<List<FrameworkElement>> m_elementList;

        /// <summary>
        /// The panel's only direct child; it holds one Grid for each column.
        /// </summary>
        private WrapPanel m_wrapPanel = new WrapPanel();

        public WrapGridPanel() {
            this.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            // One auto column and one star row, so the WrapPanel spans the full height it wraps
            // against.
            this.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            this.Children.Add(m_wrapPanel);
            this.WrapChildren = new ObservableCollection<FrameworkElement>();
            // The handler is attached to the collection created here.
            this.WrapChildren.CollectionChanged += this.WrapChildren_CollectionChanged;
            // ActualHeight raises no change event of its own, so a property descriptor is used to
            // observe it.
            var dpd = DependencyPropertyDescriptor.FromProperty(FrameworkElement.ActualHeightProperty, typeof(WrapGridPanel));
            if(dpd != null) {
                dpd.AddValueChanged(this, ActualHeightChanged);
            }
        }

        public static void SetWrapHeight(DependencyObject element, GridLength value) {
            element.SetValue(WrapHeightProperty, value);
        }

        public static GridLength GetWrapHeight(DependencyObject element) {
            return (GridLength) element.GetValue(WrapHeightProperty);
        }

        public ObservableCollection<FrameworkElement> WrapChildren {
            get { return (ObservableCollection<FrameworkElement>) this.GetValue(WrapChildrenProperty); }
            set { this.SetValue(WrapChildrenProperty, value); }
        }

        private void ActualHeightChanged(object sender, EventArgs e) {
            this.RecalcMatrix();
        }

        private void WrapChildren_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            this.RecalcMatrix();
        }

        /// <summary>
        /// Splits the children greedily into columns. Returns true only when the column count, the
        /// count in any column, or the column or row of any child differs from the current layout.
        /// </summary>
        private bool SetupMatrix() {
            m_elementList = new List<List<FrameworkElement>>();
            double totalHeight = 0;
            // Starts with one empty column, so with no children the split is a single empty
            // column.
            m_elementList.Add(new List<FrameworkElement>());
            int ind = 0;
            if(this.WrapChildren.Count > 0) {
                foreach(var item in this.WrapChildren) {
                    double itemHeight = 0;
                    if(GetWrapHeight(item).GridUnitType != GridUnitType.Star) {
                        // Uses the larger of actual and minimum height plus vertical margins, e.g.
                        // ActualHeight 30, MinHeight 40 and margins 5 and 5 give 50.
                        itemHeight = Math.Max(item.ActualHeight, item.MinHeight) + item.Margin.Top + item.Margin.Bottom;
                    } else {
                        itemHeight = item.MinHeight + item.Margin.Top + item.Margin.Bottom;
                    }
                    totalHeight += itemHeight;
                    // With a panel height of 100 and three items of 40, the third makes 120, so it
                    // starts a second column whose running total is 40.
                    if(totalHeight > this.ActualHeight) {
                        totalHeight = itemHeight;
                        m_elementList.Add(new List<FrameworkElement>());
                        ind++;
                    }
                    m_elementList[ind].Add(item);
                }
            }
            // A differing column count alone is enough to require a rebuild.
            if (m_elementList.Count != m_wrapPanel.Children.Count) { return true; }
            for (int i = 0;i< m_elementList.Count; i++) {
                List<FrameworkElement> item = m_elementList[i];
                // The WrapPanel's children are the column grids created by RecalcMatrix.
                Grid panel=m_wrapPanel.Children[i] as Grid;
                if (item.Count != panel.Children.Count) { return true; }
                for (int j = 0; j < item.Count; j++) {
                    // An item in the wrong column grid, or with a stale row index, also counts as
                    // a change.
                    if (item[j].Parent != panel || Grid.GetRow(item[j]) != j) { return true; }
                }
            }
            return false;
        }
        private void RecalcMatrix() {
            // Before the first layout the height is 0, and every item would overflow into its own
            // column.
            if(this.ActualHeight == 0) { return; }
            if(!SetupMatrix()) { return; }
            // One binding is shared by all new column grids, so each column is as tall as the
            // panel.
            Binding bdg = new Binding { Path = new PropertyPath("ActualHeight"), Source = this };
            while (m_elementList.Count > this.m_wrapPanel.Children.Count) {
                Grid grid = new Grid();
                grid.SetBinding(Grid.HeightProperty, bdg);
                m_wrapPanel.Children.Add(grid);
            }
            // Surplus columns are dropped from the end; clearing them first detaches their items
            // so they can be added to the remaining columns below.
            while (m_elementList.Count < this.m_wrapPanel.Children.Count) {
                Grid grid = m_wrapPanel.Children[m_wrapPanel.Children.Count - 1] as Grid;
                grid.Children.Clear();
                m_wrapPanel.Children.Remove(grid);

            }
            for(int i = 0; i < m_elementList.Count; i++) {
                List<FrameworkElement> element = m_elementList[i];
                Grid panel = m_wrapPanel.Children[i] as Grid;
                // Rows are rebuilt on every pass to match the new item order, and items no longer
                // in this column, such as removed ones, leave it.
                panel.RowDefinitions.Clear();
                // Collected with ToList before any removal, because the Children collection cannot
                // change while it is being enumerated.
                foreach(var old in panel.Children.OfType<FrameworkElement>().Where(a => !element.Contains(a)).ToList()) {
                    panel.Children.Remove(old);
                }
                for(int j = 0; j < element.Count; j++) {
                    FrameworkElement item = element[j];
                    GridLength height = GetWrapHeight(item);
                    Grid.SetRow(item, j);
                    // An element can have only one parent, so an item coming from another column
                    // must be removed there before it is added here.
                    Grid grid = item.Parent as Grid;
                    if(grid != panel) {
                        if(grid != null) {
                            grid.Children.Remove(item);
                        }
                        panel.Children.Add(item as FrameworkElement);
                    }
                    RowDefinition row = new RowDefinition();
                    // The row keeps the item's unit type with MinHeight, at least 1, as its size,
                    // e.g. star items with MinHeight 0 and 50 get 1* and 50*.
                    row.Height = new GridLength(Math.Max(1, item.MinHeight), height.GridUnitType);
                    panel.RowDefinitions.Add(row);
                }
            }
        }
    }
}
