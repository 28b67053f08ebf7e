using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

// The default look of MicroWidget is in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace SA01
{
    /// <summary>
    /// A side-panel widget: a title and a compact MicroContent; a click opens the DetailContent in
    /// a popup, and pinning (IsExpanded) keeps the DetailContent in the panel instead.
    /// </summary>
    public class MicroWidget : Control
    {
        public delegate void PinnedChangedEventHandler(object sender, bool isPinned);

        /// <summary>
        /// Raised by Pin_Click with the pinned state, so the window can widen its columns.
        /// </summary>
        public event PinnedChangedEventHandler PinnedChanged;

        /// <summary>
        /// The chart's card. It takes no clicks while a popup is open, so the click that closes the
        /// popup does not also start a zoom or a marker on the chart.
        /// </summary>
        public static Card NoClickCard;

        ContentPresenter pinnedDetail;
        ContentPresenter popupDetail;

        static MicroWidget()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MicroWidget), new FrameworkPropertyMetadata(typeof(MicroWidget)));
        }

        public static readonly DependencyProperty TitleContentProperty = DependencyProperty.Register("TitleContent", typeof(object), typeof(MicroWidget), new PropertyMetadata(null));
        public object TitleContent
        {
            get { return GetValue(TitleContentProperty); }
            set { SetValue(TitleContentProperty, value); }
        }

        public static readonly DependencyProperty MicroContentProperty = DependencyProperty.Register("MicroContent", typeof(object), typeof(MicroWidget), new PropertyMetadata(null));
        public object MicroContent
        {
            get { return GetValue(MicroContentProperty); }
            set { SetValue(MicroContentProperty, value); }
        }

        public static readonly DependencyProperty DetailContentProperty = DependencyProperty.Register("DetailContent", typeof(object), typeof(MicroWidget), new PropertyMetadata(null, (d, e) => ((MicroWidget)d).PlaceDetail()));
        public object DetailContent
        {
            get { return GetValue(DetailContentProperty); }
            set { SetValue(DetailContentProperty, value); }
        }

        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(MicroWidget), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsPopupOpenChanged));
        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(MicroWidget), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((MicroWidget)d).PlaceDetail()));
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            pinnedDetail = GetTemplateChild("PART_PinnedDetail") as ContentPresenter;
            popupDetail = GetTemplateChild("PART_PopupDetail") as ContentPresenter;
            var micro = GetTemplateChild("PART_Micro") as FrameworkElement;
            var pin = GetTemplateChild("PART_Pin") as ButtonBase;
            if (pin != null) { pin.Click += Pin_Click; }
            if (micro != null) { micro.MouseLeftButtonUp += Open_Click; }
            var title = GetTemplateChild("PART_Title") as FrameworkElement;
            if (title != null) { title.MouseLeftButtonUp += Open_Click; }
            PlaceDetail();
        }

        /// <summary>
        /// The card takes clicks again only after the click that closed the popup has been handled.
        /// </summary>
        private static void IsPopupOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (NoClickCard == null) { return; }
            if ((bool)e.NewValue) { NoClickCard.IsHitTestVisible = false; }
            else { NoClickCard.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => NoClickCard.IsHitTestVisible = true)); }
        }

        /// <summary>
        /// The details are one element, so they sit either in the panel (pinned) or in the popup.
        /// </summary>
        private void PlaceDetail()
        {
            if (pinnedDetail == null || popupDetail == null) { return; }
            popupDetail.Content = null;
            pinnedDetail.Content = null;
            if (IsExpanded)
            {
                IsPopupOpen = false;
                pinnedDetail.Content = DetailContent;
            }
            else
            {
                popupDetail.Content = DetailContent;
            }
            pinnedDetail.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The pin button has already set IsExpanded; this passes the state on. WindowSettingsState
        /// calls it with nulls after setting IsExpanded itself.
        /// </summary>
        public void Pin_Click(object sender, RoutedEventArgs e)
        {
            IsPopupOpen = false;
            PinnedChanged?.Invoke(this, IsExpanded);
        }

        private void Open_Click(object sender, MouseButtonEventArgs e)
        {
            if (!IsExpanded) { IsPopupOpen = true; }
        }
    }
}
