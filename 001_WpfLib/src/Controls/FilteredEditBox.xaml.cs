/*
 * A text box that splits every edit into single-character inserts and deletes, whether typed,
 * pasted, cut, deleted or assigned through Text. The ValidateEvent handler may accept or reject
 * each one, and may rewrite inserts. The TextBox's own handling of text input, cut, paste, Space,
 * Backspace and Delete is marked handled, and these routes call DeleteSelected and InsertText
 * instead. After a batch that changed something, the handler gets one EndOfChanges call. An
 * attached UpDownBox is shown always, never, or only while the mouse is over the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace WpfLib.Controls
{
    /// <summary>
    /// FilteredEditBox.xaml 
    /// </summary>
    public partial class FilteredEditBox : UserControl
    {
        public FilteredEditBox()
        {
            InitializeComponent();

            MouseEnter+=new MouseEventHandler(FilteredEditBox_MouseEnter);
            MouseLeave+=new MouseEventHandler(FilteredEditBox_MouseLeave);
        }

        /// <summary>
        /// Guards the Text setter against re-entry, for example when a validation handler assigns
        /// Text while a replacement is still running.
        /// </summary>
        bool changeLock=false;

        private void tBox_Loaded(object sender, RoutedEventArgs e)
        {

        }

        
        
        /// <summary>
        /// Return false to refuse the edit. For Insert, the handler may change insert to store a
        /// different character; position is the caret index and text is the content before the
        /// edit. With several handlers attached, only the last one's result counts.
        /// </summary>
        public delegate bool ValidateEventDelegate(ValidateEventType type,int position,ref char insert,String text);
        
        public event ValidateEventDelegate ValidateEvent;


        public String Text { 
            get {return tBox.Text;} 
            set {
                    if (!changeLock)
                    {
                        try
                        {
                            changeLock=true;
                            // Assigning the same text does nothing, so no validation calls fire.
                            // Otherwise the old content is deleted and the new text inserted
                            // character by character, so refused characters are simply missing
                            // from the result.
                            if (tBox.Text!=value) 
                            {
                                tBox.SelectAll();
                                DeleteSelected();
                                InsertText(value);   
                            }
                        }
                        finally
                        {
                            changeLock=false;
                        }
                    }
                }
        }

        public TextBox EditControl {get{return tBox;}}

        public UpDownBox UpDownControl {get{return upDownBox;}}


        public enum ValidateEventType
        {
            Insert,Delete,EndOfChanges
        }


        /// <summary>
        /// Removes the selected characters one at a time, asking the handler about each. A refused
        /// character stays and the index moves past it. For example, with selection a1b from index
        /// 0 and deletion of digits refused: a goes; 1 stays at index 0, so the index moves to 1;
        /// then b at index 1 goes, leaving 1.
        /// </summary>
        void DeleteSelected()
        {
            if (tBox.SelectionLength>0)
            {
                bool changed=false;
                char c='\0';
                int count=tBox.SelectionLength;
                int index=tBox.SelectionStart;
                while (count>0)
                {
                    tBox.SelectionStart=index;
                    tBox.SelectionLength=1;
                    if ((ValidateEvent==null) || (ValidateEvent(ValidateEventType.Delete,tBox.SelectionStart,ref c,tBox.Text)))
                    {
                        tBox.SelectedText="";
                        changed=true;
                    }
                    else
                    {
                        index++;
                    }
                    count--;
                }
                if ((changed) && (ValidateEvent!=null)) ValidateEvent(ValidateEventType.EndOfChanges,0,ref c,tBox.Text);
            }
        }

        /// <summary>
        /// Each character is offered at the caret. Accepted ones are written there and the caret
        /// moves past them; refused ones are dropped, and the next character is tried at the same
        /// spot.
        /// </summary>
        void InsertText(String text)
        {
            bool changed=false;
            char c='\0';

            for (int i=0;i<text.Length;i++)
            {
                char ch=text[i];
                if ((ValidateEvent==null) || (ValidateEvent(ValidateEventType.Insert,tBox.SelectionStart,ref ch,tBox.Text)))
                {
                    tBox.SelectionLength=0;
                    tBox.SelectedText=new String(ch,1);
                    tBox.SelectionStart++;
                    tBox.SelectionLength=0;
                    changed=true;
                }
                
            }
            if ((changed) && (ValidateEvent!=null)) ValidateEvent(ValidateEventType.EndOfChanges,0,ref c,tBox.Text);
        }

        /// <summary>
        /// Replaces the selection as normal typing does, but through the validated path. Marking
        /// the event handled keeps the TextBox from inserting the text a second time.
        /// </summary>
        private void tBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DeleteSelected();
            InsertText(e.Text);
            e.Handled=true;
        }

        private void tBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Cut)
            {
                // The command is marked handled even with nothing selected, so the TextBox never
                // runs its own cut.
                if (tBox.SelectedText!=String.Empty) 
                {
                    Clipboard.SetText(tBox.SelectedText,TextDataFormat.Text);
                    DeleteSelected();
                }
                e.Handled = true;
            }
            else
            {
                if (e.Command == ApplicationCommands.Paste)
                {
                    DeleteSelected();
                    // Pasting uses the same delete-then-insert order as typing, so pasted text is
                    // filtered character by character.
                    string text = Clipboard.GetText(TextDataFormat.Text);
                    InsertText(text);
                    e.Handled = true;
                }
            }
        }



        private void tBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Space is routed through InsertText so it is filtered like any other character.
                case Key.Space:
                                e.Handled=true;
                                InsertText(" ");
                                break;
                case Key.Back:  
                                e.Handled=true;
                                if (tBox.SelectedText==String.Empty)
                                {
                                    // Without a selection, the character left of the caret is
                                    // selected and deleted through validation; at the start of the
                                    // text nothing happens.
                                    if (tBox.SelectionStart>0)
                                    {
                                        tBox.SelectionStart--;
                                        tBox.SelectionLength=1;
                                        DeleteSelected();    
                                    }
                                }
                                else
                                {
                                    DeleteSelected();    
                                }
                                break;
                case Key.Delete: 
                                e.Handled=true;
                                if (tBox.SelectedText==String.Empty)
                                {
                                    // Without a selection, the character right of the caret is
                                    // selected and deleted; at the end of the text nothing
                                    // happens.
                                    if (tBox.SelectionStart<tBox.Text.Length)
                                    {
                                        tBox.SelectionLength=1;
                                        DeleteSelected();    
                                    }
                                }
                                else
                                {
                                    DeleteSelected();    
                                }
                                break;
            }
        }

        UpDownVisibility upDownVisibility = UpDownVisibility.Hide;
        /// <summary>
        /// Any value other than Visible hides the buttons here; for OnMouseOver, the mouse handlers
        /// below then show and hide them.
        /// </summary>
        public UpDownVisibility UpDownVisibility {get{return upDownVisibility;}set{upDownVisibility=value;switch (value) 
            {
                case UpDownVisibility.Visible   : upDownBox.Visibility=Visibility.Visible;
                                                    break;
                default                         : upDownBox.Visibility=Visibility.Hidden; 
                                                    break;
            }}}

        private void FilteredEditBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (upDownVisibility==UpDownVisibility.OnMouseOver) UpDownControl.Visibility=Visibility.Hidden;
        }

        private void FilteredEditBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (upDownVisibility==UpDownVisibility.OnMouseOver) UpDownControl.Visibility=Visibility.Visible;
        }

        private void tBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tBox.Focus();
        }
    }

    

    
    
}
