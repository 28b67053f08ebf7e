/*
 * A numeric keypad control that holds its value as an unsigned digit string in textBox and a
 * separate sign TextBlock, and reads it back by parsing the two joined. Key buttons append digits,
 * toggle the sign, multiply by 1000 or clear; the vertical drag and the mouse wheel write through
 * SetValue(double), which clamps to Min and Max. Every edit of the digits raises OnPreviewChange
 * with the joined string, while OnChange is raised only by the OK button. IsFirstOpen makes the
 * first typed digit replace the shown value instead of extending it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SA01 {

    public partial class NumPad : UserControl {
        /// <summary>
        /// Receives the sign and digits as one string; GetStringValue gives an empty string
        /// whenever no digits are present, even if a sign is set.
        /// </summary>
        public delegate void OnChangeEventHandler(string value);

        /// <summary>
        /// Raised by every TextChanged of the digit box and explicitly for sign changes, because
        /// the sign TextBlock raises no TextChanged of its own.
        /// </summary>
        public event OnChangeEventHandler OnPreviewChange;

        /// <summary>
        /// Raised only from the OK button, with the raw sign and digits.
        /// </summary>
        public event OnChangeEventHandler OnChange;

        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(NumPad), new PropertyMetadata(""));

        /// <summary>
        /// Max and Min both default to 0.0, so until they are set LimitRange turns every value into
        /// 0.
        /// </summary>
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double), typeof(NumPad), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(double), typeof(NumPad), new PropertyMetadata(0.0));

        /// <summary>
        /// While true, the next digit key empties the box first; only Button_Click sets it to false
        /// here.
        /// </summary>
        public bool IsFirstOpen = true;

        private TextBox valueTextbox;

        /// <summary>
        /// Set on press and kept in step with the left button during moves, so a release outside
        /// the control still ends the drag.
        /// </summary>
        private bool isMoving = false;

        /// <summary>
        /// Captured on mouse down; each move is applied as an offset from this value and startPos,
        /// not from the previous move.
        /// </summary>
        private double startValue;

        /// <summary>
        /// Zero means not yet measured; the slider's height is read once on the first press and
        /// reused.
        /// </summary>
        private double sliderHeight = 0;

        private double startPos;

        public NumPad() {
            this.InitializeComponent();
            // Forwards every change of the digit text, including those made by SetValue, to
            // OnPreviewChange.
            textBox.TextChanged += TextBox_TextChanged;
        }

        public string Units {
            get {
                return (string) GetValue(UnitsProperty);
            }
            set {
                SetValue(UnitsProperty, value);
            }
        }

        public double Max {
            get {
                return (double) GetValue(MaxProperty);
            }
            set {
                SetValue(MaxProperty, value);
            }
        }

        public double Min {
            get {
                return (double) GetValue(MinProperty);
            }
            set {
                SetValue(MinProperty, value);
            }
        }

        /// <summary>
        /// Max is tested before Min. NumericInput hands its limits over when it opens the pad.
        /// </summary>
        public double LimitRange(double val) {
            if(val > Max) { return Max; }
            if(val < Min) { return Min; }
            return val;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e) {
            OnPreviewChange?.Invoke(GetStringValue());
        }

        /// <summary>
        /// Value units per pixel of drag, recomputed on each press and never below 0.1.
        /// </summary>
        private double minStep = 0.1;

        private void Button_Click(object sender, RoutedEventArgs e) {
            string value = (string) (sender as Button).Content;
            // A substring test on the button text, so "0", "00", "." and single digits are all
            // appended as text.
            if("00123456789.".Contains(value)) {
                if(IsFirstOpen) {
                    textBox.Text = "";
                    IsFirstOpen = false;
                }
                textBox.Text += value;
            } else if(value == "-") {
                // Toggles the sign without touching the digits, so the preview has to be raised
                // here.
                sign.Text = sign.Text == "" ? "-" : "";
                OnPreviewChange?.Invoke(GetStringValue());
            } else if(value == "k") {
                // Parses, multiplies and clamps, e.g. 2.5 becomes 2500 when Max is at least 2500.
                SetValue(GetValue()*1000);
            } else if(value == "C") {
                textBox.Text = "";
                sign.Text = "";
            }
        }

        public void Display(object sender) {
            if(sender is UIElement) {
                UIElement elm = (UIElement) sender;
                if(elm is TextBox) { valueTextbox = (TextBox) elm; }
                Point point = elm.TransformToAncestor(Application.Current.MainWindow).Transform(new Point(0, 0));
            }
        }

        private void Button_Click_Delete(object sender, RoutedEventArgs e) {
            // Removes the last character; once no digits remain, a further press clears the sign.
            if(textBox.Text.Length > 0) {
                textBox.Text = textBox.Text.Substring(0, textBox.Text.Length - 1);
            } else {
                sign.Text = "";
            }
        }

        private void Button_Click_OK(object sender, RoutedEventArgs e) {
            // Unlike GetStringValue, a sign with no digits is passed on as it stands.
            OnChange?.Invoke(sign.Text + textBox.Text);
        }

        private void Slider_MouseDown(object sender, MouseButtonEventArgs e) {
            isMoving = true;
            startPos = e.GetPosition(slider).Y;
            startValue = GetValue();
            if(sliderHeight == 0) {
                sliderHeight = slider.ActualHeight;
            }
            // Scales the drag to the start value, e.g. 2000 over a 200 px slider gives 10 per
            // pixel; small, zero or negative starts fall back to 0.1.
            minStep = startValue / sliderHeight;
            if(minStep < 0.1) { minStep = 0.1; }
        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e) {
            isMoving = false;
        }

        public string GetStringValue() {
            return textBox.Text != "" ? (sign.Text + textBox.Text) : "";
        }

        public double GetValue() {
            double res = 0;
            // A string that does not parse, such as "." or "", leaves res at 0.
            double.TryParse(GetStringValue(), out res);
            return res;
        }

        public void SetValue(double val) {
            var newValue = LimitRange(val);
            // The digits are kept unsigned and rounded to two places. The sign lives in its own
            // TextBlock and is set first, so the preview raised by the digits carries it; a sign
            // change that leaves the digits as they are raises the preview here.
            string digits = $"{Math.Round(Math.Abs(newValue), 2)}";
            string newSign = newValue < 0 ? "-" : "";
            bool signOnly = textBox.Text == digits && sign.Text != newSign;
            sign.Text = newSign;
            textBox.Text = digits;
            if(signOnly) { OnPreviewChange?.Invoke(GetStringValue()); }
        }

        /// <summary>
        /// Does not clamp; a '-' anywhere in the string sets the sign and every '-' is stripped
        /// from the digits.
        /// </summary>
        public void SetValue(string val) {
            sign.Text = val.Contains("-") ? "-" : "";
            textBox.Text = val.Replace("-", "");
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e) {
            if(e.LeftButton == MouseButtonState.Pressed) {
                isMoving = true;
            } else {
                isMoving = false;
            }
            if(isMoving) {
                var newValue = e.GetPosition(slider).Y;
                // Moving up lowers Y and raises the value, e.g. start 50 with a minStep of 0.25
                // and the pointer 40 px higher gives 50 + 10 = 60.
                SetValue(startValue - minStep * (newValue - startPos));
            }
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e) {
            isMoving = false;
        }

        private void Slider_MouseEnter(object sender, MouseEventArgs e) {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // Case-insensitive: "dB" hides the k key and "Hz" hides the sign key; any other unit
            // shows both.
            switch((Units ?? "").ToLower()) {
                case "db": {
                    bt_k.Visibility = Visibility.Hidden;
                    break;
                }
                case "hz": {
                    bt_minus.Visibility = Visibility.Hidden;
                    break;
                }
            }
        }

        private void slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            double value = GetValue();
            // The step is proportional to the value's size and follows the wheel. For example, 1000
            // or -1000 with Delta 120 gives +120. At 0 the floor of ±0.01 still lets the wheel move
            // away from zero.
            double step = Math.Abs(value) / 1000.0 * e.Delta;
            if(Math.Abs(step) < 0.01) {
                step = e.Delta < 0 ? -0.01 : 0.01;
            }
            SetValue(value + step);
        }
    }
}
