using System;
using System.Windows;
using System.Windows.Controls;

namespace WpfLib.Dialog
{
    /// <summary>
    /// A dialog's button, which tells by its ButtonEvent what a click means.
    /// </summary>
    public class DialogButton : Button
    {
        public enum ButtonEvent { Cancel }

        public ButtonEvent Event { get; private set; }

        public DialogButton(ButtonEvent ev)
        {
            Event = ev;
            Content = Lib.LStr(ev.ToString());
            MinWidth = 80;
            Margin = new Thickness(4);
            IsCancel = ev == ButtonEvent.Cancel;
        }
    }

    /// <summary>
    /// The row of a dialog's buttons (a Cancel button); a click is handed on by ButtonClick.
    /// </summary>
    public class DialogButtonPanel : StackPanel
    {
        public event Action<DialogButton.ButtonEvent> ButtonClick;

        public DialogButtonPanel()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            DialogButton cancel = new DialogButton(DialogButton.ButtonEvent.Cancel);
            cancel.Click += (sender, e) => ButtonClick?.Invoke(cancel.Event);
            Children.Add(cancel);
        }
    }
}
