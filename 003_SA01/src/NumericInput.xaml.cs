/*
 * Implements a numeric entry box that keeps a decimal Value inside Min..Max, and the box, keys,
 * buttons and a pop-up numpad all write to it. Every change is parsed and clamped before it is
 * stored, and the value-changed callback keeps the text in step with Value. When the control
 * loads, a unit string picks the range and step sizes, but only for limits still holding their
 * registered placeholder. The numpad gets the current value and limits when it opens, and its
 * single change event both stores the value and closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SA01
{
    /// <summary>
    /// Interaction logic for NumericInput.xaml
    /// </summary>
    public partial class NumericInput : UserControl
    {
        decimal value;


        /// <summary>
        /// Any value below -1000 counts as unset and is swapped for def. An explicit Min of -5000
        /// is therefore also replaced.
        /// </summary>
        public decimal DefaultValue(decimal val,decimal def)
        {
            if (val < -1000) return def;

            return val;
        }

        public NumericInput()
        {
            InitializeComponent();
            // OK on the pad sets the value, then closes the pad.
            numpad.OnChange += Numpad_OnChange;
            numpad.OnChange += Numpad_OnChange_1;
        }


        /// <summary>
        /// The unit match ignores case, so "dB" and "DB" both take the first branch, and an empty
        /// or null Units falls to the default branch. Example: with Units "Hz" and Min untouched at
        /// -10000, Min becomes 1. Running this again gives the same values, because every default
        /// it writes either passes the -1000 test or is written back unchanged.
        /// </summary>
        public void SetDefaults()
        {
            switch (Units?.ToLower())
            {
                case "db":
                    Min = DefaultValue(Min, -200);
                    Max = DefaultValue(Max, 200);
                    MajorStep = DefaultValue(MajorStep, 1);
                    MinStep = DefaultValue(MinStep, 0.1M);
                    break;
                case "hz":
                    Min = DefaultValue(Min, 1);
                    Max = DefaultValue(Max, 100000);
                    MajorStep = DefaultValue(MajorStep, 100);
                    MinStep = DefaultValue(MinStep, 1);
                    break;
                default:
                    Min = DefaultValue(Min, -100000);
                    Max = DefaultValue(Max, 100000);
                    MajorStep = DefaultValue(MajorStep, 1);
                    MinStep = DefaultValue(MinStep, 0.1M);
                    break;
            }

        }
        public static readonly DependencyProperty LabelWidthProperty =
            DependencyProperty.Register("LabelWidth", typeof(decimal), typeof(NumericInput), new FrameworkPropertyMetadata(50M,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public decimal LabelWidth
        {
            get
            {
                // Only reads through this wrapper see the 0. WPF bindings and GetValue read the
                // stored number directly.
                if (Label=="" || Label == null) return 0;

                return (decimal)GetValue(LabelWidthProperty); 

            }
            set { SetValue(LabelWidthProperty, value); }
        }


        public static readonly DependencyProperty UnitsProperty =
            DependencyProperty.Register("Units", typeof(string), typeof(NumericInput), new PropertyMetadata(""));
        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(NumericInput), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string UnparseValue(decimal val)
        {
            return val.ToString();
        }

        /// <summary>
        /// Input that fails to parse becomes 0, and the callers then clamp it. Example: "abc" in a
        /// Hz box becomes 0, then 1.
        /// </summary>
        public decimal ParseValue(string val)
        {
            decimal v = 0;
            decimal.TryParse(val, out v);
            return v;
        }
        /// <summary>
        /// WPF runs this only when the new value differs from the old one, so the text box is
        /// refreshed only on a real change.
        /// </summary>
        private static void ValueChangedCallBack(DependencyObject property, DependencyPropertyChangedEventArgs args)
        {
            (property as NumericInput).text.Text = ((decimal)args.NewValue).ToString();
        }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(decimal), typeof(NumericInput),new FrameworkPropertyMetadata(0M,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValueChangedCallBack)
);
        public decimal Value
        {
            get { return (decimal)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// The -10000 default here and for Min and both steps lies below the -1000 threshold in
        /// DefaultValue, which marks the property as not set.
        /// </summary>
        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(decimal), typeof(NumericInput), new PropertyMetadata(-10000M));
        public decimal Max
        {
            get { return (decimal)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Min", typeof(decimal), typeof(NumericInput), new PropertyMetadata(-10000M));
        public decimal Min
        {
            get { return (decimal)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        /// <summary>
        /// Max is tested first. Example: with range -200..200, 250 gives 200 and -300 gives -200.
        /// </summary>
        public decimal LimitRange(decimal val)
        {
            if (val > Max) return Max;
            if (val < Min) return Min;
            return val;
        }

        public static readonly DependencyProperty MajorStepProperty =
            DependencyProperty.Register("MajorStep", typeof(decimal), typeof(NumericInput), new PropertyMetadata(-10000M));
        public decimal MajorStep
        {
            get { return (decimal)GetValue(MajorStepProperty); }
            set { SetValue(MajorStepProperty, value); }
        }


        public static readonly DependencyProperty MinStepProperty =
            DependencyProperty.Register("MinStep", typeof(decimal), typeof(NumericInput), new PropertyMetadata(-10000M));
        public decimal MinStep
        {
            get { return (decimal)GetValue(MinStepProperty); }
            set { SetValue(MinStepProperty, value); }
        }

        /// <summary>
        /// The multiplier scales the step. With MajorStep 100 and Shift held, the multiplier is
        /// 0.001, so one press adds 0.1.
        /// </summary>
        public void TenUp(decimal multiplier)
        {
            Value=LimitRange(Value + multiplier*MajorStep);
        }
        public void TenDown(decimal multiplier)
        {
            Value = LimitRange(Value - multiplier * MajorStep);
        }

        public void OneDown(decimal multiplier)
        {
            Value = LimitRange(Value - multiplier * MinStep);
        }
        public void OneUp(decimal multiplier)
        {
            Value = LimitRange(Value + multiplier * MinStep);
        }


        private void Text_KeyDown(object sender, KeyEventArgs e)
        {
            bool handled = true;
            decimal multiplier = 1;
            // The modifiers multiply together, so Shift and Ctrl held at once give a multiplier of
            // 0.0000001.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) multiplier *= 0.001M;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) multiplier *= 0.0001M;

            // Left and Right move by MajorStep, while Up, Down and the buttons move by MinStep.
            // All of them are clamped to the range, and the key goes no further.
            if (e.Key == Key.Right) TenUp(multiplier);
            else if (e.Key == Key.Left) TenDown(multiplier);
            else if (e.Key == Key.Down) OneDown(multiplier);
            else if (e.Key == Key.Up) OneUp(multiplier);
            else handled = false;

            // Keys other than the four arrows stay unhandled, so typing digits into the box still
            // works.
            if (handled) e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void BtUP_Click(object sender, RoutedEventArgs e)
        {
            OneUp(1);
        }

        private void BtDOWN_Click(object sender, RoutedEventArgs e)
        {
            OneDown(1);
        }

        /// <summary>
        /// Selecting all text on focus means the first typed digit replaces the shown value.
        /// </summary>
        private void Text_GotFocus(object sender, RoutedEventArgs e)
        {
            text.SelectAll();
        }

        private void Text_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box commits the typed number, clamped to the range. Clearing the box and
            // leaving it sets Value to 0 without clamping, so the result can lie outside Min..Max.
            if (text.Text == "") Value = 0;
            else Value = LimitRange(ParseValue(text.Text));
            // The callback alone can't be relied on here. If Value is already 10 (the Max) and the
            // user types 50, the clamp gives 10 again, Value doesn't change, and only this line
            // turns the text back into "10".
            text.Text = UnparseValue(Value);
        }

        public void OpenNumPad()
        {

            // The limits and the starting value go to the pad before the popup opens. Focus moves
            // to the pad's text box after that.
            numpad.IsFirstOpen = true;
            // The pad clamps the 'k', wheel and drag changes to these limits.
            numpad.Min = (double)Min;
            numpad.Max = (double)Max;
            numpad.Units = Units;
            // The pad receives the value as text and returns text to Numpad_OnChange, so every
            // value from the pad passes through ParseValue.
            numpad.SetValue(Value.ToString());
            popup.IsOpen = true;
            numpad.textBox.Focus();
        }
        private void Text_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenNumPad();
        }

        private void Numpad_OnChange(string value)
        {
            // The pad's own limits are doubles, so the clamp here still applies to the decimal
            // range.
            Value=LimitRange(ParseValue(value));
        }

        private void Numpad_OnChange_1(string value)
        {
            popup.IsOpen = false;
        }

        /// <summary>
        /// This preview handler runs before the text box's own KeyDown. Escape is consumed only
        /// while the popup is open and otherwise passes through.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape && popup.IsOpen)
            {
                popup.IsOpen=false;
                e.Handled = true;
            }
            // Enter commits the typed number as leaving the box does.
            if (e.Key == Key.Enter && text.IsKeyboardFocusWithin)
            {
                // Calling the lost-focus handler directly commits the number while focus stays in
                // the box.
                Text_LostFocus(text, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Because SetDefaults runs at load, limits set in XAML are already in place and are kept
        /// when they are -1000 or more.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetDefaults();
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenNumPad();
        }
    }
}
