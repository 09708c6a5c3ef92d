/*
 * A progress window with a message, a progress bar and a cancel button, meant to be driven from
 * other threads. The message, progress and Abort members hand their work to the window's
 * Dispatcher. Pressing cancel only marks the dialog as aborting and calls the registered callback;
 * the window closes only through Abort. If Abort runs before the window has loaded, Window_Loaded
 * closes the window as soon as it appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WpfLib.Dialog
{
    /// <summary>
    /// WaitDialog.xaml 
    /// </summary>
    public partial class WaitDialog : Window
    {
        /// <summary>
        /// Set only in Window_Loaded; until then abort_internal leaves the closing to the load
        /// handler.
        /// </summary>
        bool dialog_loaded = false;

        double actual_value = 0;

        bool aborting_ = false;

        public WaitDialog(Window owner)
        {
            InitializeComponent();

            Lib.SetResources(this);
            buttonPanel.ButtonClick += AbortClick;

            Owner = owner;
        }

        public bool IsShown { get { return dialog_loaded; } }

        public bool Aborting { get { return aborting_; } }

        public String DialogCaption { get { return Title; } set { Title = value; } }

        public String DialogMessage
        {
            get
            {
                // Like the setter, the getter may run on a worker thread.
                return Dispatcher.CheckAccess() ? message.Text : Dispatcher.Invoke(() => message.Text);
            }
            set
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Invoke waits until the UI thread has applied the text.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        message.Text = value;
                    }));
                }
                else
                {
                    message.Text = value;
                }
            }
        }

        public delegate void AbortCallbackEvent(WaitDialog dialog, object param);

        /// <summary>
        /// Called with abort_event_param when the cancel button is pressed.
        /// </summary>
        AbortCallbackEvent abort_event = null;
        
        object abort_event_param = null;
    
        /// <summary>
        /// Does not close the window; closing happens only through Abort.
        /// </summary>
        private void abort_begin()
        {
            aborting_ = true;
            buttonPanel.IsEnabled = false;
            if (abort_event != null) abort_event.Invoke(this,abort_event_param);
        }

        private void abort_internal()
        {
            aborting_ = true;
            buttonPanel.IsEnabled = false;
            if (dialog_loaded) Close();      
        }

        public void Abort()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                abort_internal();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (aborting_) Close();//Nachträglicher Abbruch
            dialog_loaded = true;
            Lib.Window_RemoveSysmenu(this);        
        }

        public void AbortClick(DialogButton.ButtonEvent ev)
        {
            if (ev == DialogButton.ButtonEvent.Cancel) abort_begin();
        }

        public void SetAbortEvent(AbortCallbackEvent ev, object param)
        {
            // Handlers accumulate across calls, but the parameter is replaced each time, so every
            // handler receives the last one passed.
            abort_event += ev;
            abort_event_param = param;
        }



        public void set_progress_internal(double min, double max, double value)
        {
            // Each property is written only when its value differs.
            if (progress.Minimum != min) progress.Minimum = min;
            if (progress.Maximum != max) progress.Maximum = max;
            if (progress.Value != value) progress.Value = value;
        }

        DateTime last_progress = new DateTime(1900, 1, 1);

        /// <summary>
        /// A call that repeats the last accepted value does nothing, even with force set. Other
        /// calls within 150 ms of the last accepted one are dropped unless forced; for example,
        /// values sent at 0, 100 and 200 ms update the bar at 0 and 200 ms. A dropped value is not
        /// stored, so sending it again later can still go through. The initial last_progress lies
        /// far in the past, so the first change always passes.
        /// </summary>
        public void SetProgress(double min, double max, double value, bool force=false)
        {
            if (value != actual_value)
            {

                DateTime now = DateTime.Now;
                TimeSpan diff = now - last_progress;
                if (!force && diff.TotalMilliseconds <= 150) return;
                last_progress = now;


                actual_value = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    set_progress_internal(min, max, value);
                }));
            }
        }

        public void HideProgress()
        {
            // The window shrinks by the bar's height so that no empty space remains.
            double h = progress.Height;
            progress.Visibility = Visibility.Collapsed;
            Height = Height - h;
        }

        public void HideButtons()
        {
            double h = buttonPanel.Height;
            buttonPanel.Visibility = Visibility.Collapsed;
            Height = Height - h;
        }
    }
}
