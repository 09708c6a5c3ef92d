/*
 * A text box for decimal numbers built on FilteredEditBox. Its validator filters each typed or
 * pasted character. Value parses the text with the invariant culture and writes numbers back
 * through the filtered Text setter. Setting MinValue or MaxValue, or losing focus, reassigns Value
 * to itself, which re-parses the text and rewrites it as a normalized number.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace WpfLib.Controls
{
    public class DoubleEditBox:FilteredEditBox
    {
        public DoubleEditBox():base()
        {
            ValidateEvent +=new ValidateEventDelegate(DoubleEditBox_ValidateEvent);
            LostFocus+=new RoutedEventHandler(DoubleEditBox_LostFocus);
            FreeStringValue=0;
            MinValue=0;
            MaxValue=100;
            MaxLength=6;
        }

        void DoubleEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Value=Value;    
        }

        /// <summary>
        /// Returns false to drop the character. Only Insert is checked; deletes and end-of-change
        /// notices always pass.
        /// </summary>
        bool DoubleEditBox_ValidateEvent(FilteredEditBox.ValidateEventType type, int position, ref char insert, String text)
        {
            bool valid=true;
            try
            {
                switch (type)
                {
                    case FilteredEditBox.ValidateEventType.Insert :  
                                                                    // Rewriting the character through the ref parameter
                                                                    // makes the box store a dot, so text formatted with
                                                                    // a comma as decimal separator still parses with the
                                                                    // invariant culture.
                                                                    if (insert==',') insert='.';
                                                                    if (insert=='-')
                                                                    {
                                                                        // A minus is accepted at any position, but only when
                                                                        // negative values are allowed.
                                                                        valid=MinValue_<0;
                                                                    }
                                                                    else if (insert=='.')
                                                                    {
                                                                        valid=text.IndexOf('.')<0;
                                                                    }
                                                                    else
                                                                    {
                                                                        valid="-0123456789".IndexOf(insert)>=0;
                                                                    }
                                                                    // text is the content before the insert, so once it
                                                                    // holds MaxLength characters every further character
                                                                    // is dropped; with MaxLength 6, writing 12.34567
                                                                    // leaves 12.345.
                                                                    if (MaxLength<=text.Length) valid=false;
                                                                    break;
                }
            }
            catch
            {

            }
            return valid;
        }

        public double Value {get{
            double value;
            // Text that is empty or cannot be parsed falls back to FreeStringValue.
            if (!double.TryParse(Text,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out value)) value=FreeStringValue;
            return UtilsLib.Lib.Sat(value,MinValue,MaxValue);
        } set {double val=UtilsLib.Lib.Sat(value,MinValue,MaxValue);Text=SetValueFormat!=null ? val.ToString(SetValueFormat) : val.ToString();}}

        Double MaxValue_;
        public Double MaxValue {get{return MaxValue_;} set{MaxValue_=value;Value=Value;}}

        Double MinValue_;
        public Double MinValue {get{return MinValue_;} set{MinValue_=value;Value=Value;}}


        public Double FreeStringValue {get;set;}

        public int MaxLength { get; set; }
        
        public String SetValueFormat { get; set; }
    }
}
