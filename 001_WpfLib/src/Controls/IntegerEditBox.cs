/*
 * An integer edit box built on FilteredEditBox. Its validator admits digits, plus a minus when
 * MinValue is negative, and caps the length at the longer of the two bounds' text forms. Value
 * parses the text and writes numbers back through the filtered Text setter. Setting a bound or
 * losing focus reassigns Value to itself, which rewrites the text. Clicks on the attached
 * UpDownBox add their count to Value.
 */
using System;
using System.Linq;
using System.Windows;

namespace WpfLib.Controls
{
    public class IntegerEditBox : FilteredEditBox
    {
        public IntegerEditBox()
            : base()
        {
            ValidateEvent += new ValidateEventDelegate(IntegerEditBox_ValidateEvent);
            LostFocus += new RoutedEventHandler(IntegerEditBox_LostFocus);
            FreeStringValue = 0;
            upDownBox.UpDownClick += new UpDownBox.UpDownClickEvent(UpDownBox_UpDownClick);
            MinValue = 0;
            MaxValue = 100;
        }

        void IntegerEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Value = Value;
        }

        /// <summary>
        /// Only Insert is checked; deletes and end-of-change notices pass.
        /// </summary>
        bool IntegerEditBox_ValidateEvent(ValidateEventType type, int position, ref char insert, String text)
        {
            bool valid = true;
            try
            {
                switch (type)
                {
                    case ValidateEventType.Insert:  if (insert == '-')
                                                    {
                                                        valid = minValue < 0;
                                                    }
                                                    else
                                                    {
                                                        valid = "0123456789".IndexOf(insert) >= 0;
                                                    }
                                                    // At the length limit, a leading zero is stripped
                                                    // from the box directly and the caret moves one
                                                    // left. Typing into a padded value such as 050 with
                                                    // a limit of 3 therefore turns it into 50, and the
                                                    // new digit still fits. Because text is shortened
                                                    // too, the check below sees the new length.
                                                    if (max_length() <= text.Length)
                                                    {
                                                        int pos = tBox.SelectionStart;
                                                        if (text.StartsWith("0"))
                                                        {
                                                            pos--;
                                                            text = text.Substring(1);
                                                            tBox.Text = text;
                                                        }
                                                        // Math.Max keeps the caret at 0 when it stood before
                                                        // the removed zero.
                                                        tBox.SelectionStart = Math.Max(0, pos);
                                                    }
                                                    if (max_length() <= text.Length) valid = false;
                                                    break;
                }
            }
            catch
            {

            }
            return valid;
        }

        int max_length()
        {
            // For MinValue -50 and MaxValue 100 both lengths are 3, so at most three characters
            // fit; for -500 and 100 the limit is four.
            return Math.Max(MaxValue.ToString().Length,MinValue.ToString().Length);
        }

        /// <summary>
        /// Text that int.TryParse cannot read falls back to FreeStringValue. Both parsed and
        /// fallback values go through UtilsLib.Lib.Sat with the bounds.
        /// </summary>
        public Int32 Value { get { int value; if (!int.TryParse(Text, out value)) value = FreeStringValue; return UtilsLib.Lib.Sat(value, MinValue, MaxValue); } set { int val = UtilsLib.Lib.Sat(value, MinValue, MaxValue); Text = SetValueFormat != null ? val.ToString(SetValueFormat) : val.ToString(); } }

        public int MaxValue { get { return maxValue; } set { maxValue = value; Value = Value; } }
        int maxValue;

        public int MinValue { get { return minValue; } set { minValue = value; Value = Value; } }
        int minValue;

        public Int32 FreeStringValue { get; set; }

        public String SetValueFormat { get; set; }

        private void UpDownBox_UpDownClick(object sender, int count)
        {
            // count can exceed ±1 when several timer ticks are merged into one event; the Value
            // setter clamps the result.
            Value += count;
        }
    }
}
