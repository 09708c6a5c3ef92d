/*
 * A pair of up and down buttons that raise UpDownClick at once on press and then repeatedly while
 * held, timed by a thread-pool timer using Delay and Interval. Each timer tick adds the step to a
 * shared counter and queues delivery on the UI thread. There, ticks that piled up are merged into
 * one event carrying the summed count. Releasing the button stops the timer and releases mouse
 * capture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Threading;



namespace WpfLib.Controls
{
    /// <summary>
    /// UpDownBox.xaml 
    /// </summary>
    public partial class UpDownBox : UserControl
    {
        /// <summary>
        /// A System.Threading timer, so its callback runs off the UI thread and must go through the
        /// Dispatcher before raising the event.
        /// </summary>
        Timer timer;
        public UpDownBox()
        {
            InitializeComponent();
            btnUp.PreviewMouseDown+=new MouseButtonEventHandler(BtnUp_MouseDown);
            btnDown.PreviewMouseDown+=new MouseButtonEventHandler(BtnDown_MouseDown);
            btnDown.PreviewMouseUp+=new MouseButtonEventHandler(btnMouseUp);
            btnUp.PreviewMouseUp+=new MouseButtonEventHandler(btnMouseUp);
            timer=new Timer(timerCallback);

        }

        /// <summary>
        /// Set by the pressed button to +1 or -1, the amount each tick adds.
        /// </summary>
        int upDownStep=0;
        /// <summary>
        /// Ticks counted but not yet delivered. Both the timer thread and the UI thread write it,
        /// hence the Interlocked calls.
        /// </summary>
        int upDownCount=0;

        public delegate void UpDownClickEvent(Object sender,int count);
        public event UpDownClickEvent UpDownClick;

        private void doEvent(int count)
        {
            if (UpDownClick!=null)
            {
                UpDownClick(this,count);
            }
        }

        private void timerCallback(Object state)
        {
            
            // The new total travels with the queued call, so each queued call knows how many ticks
            // existed when it was posted.
            int newUpDownCount=Interlocked.Add(ref upDownCount,upDownStep);
            Dispatcher.BeginInvoke(new Action<int>((count)=>
            {
                // Only the call matching the current total delivers. If two ticks post 1 and then
                // 2 before either runs, the first sees 2 and skips; the second subtracts 2 and
                // raises one event with count 2.
                if (count==upDownCount) // Prevent double counts
                {
                    Interlocked.Add(ref upDownCount,-count);
                    doEvent(count);
                }                                                                                       
            }),System.Windows.Threading.DispatcherPriority.Send,newUpDownCount);
        }

        private void btnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Stopping the timer leaves ticks that are already queued to be delivered.
            timer.Change(Timeout.Infinite,Timeout.Infinite);
            Mouse.Capture(null);
        }

        private void BtnDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            upDownCount=0;
            upDownStep=-1;
            doEvent(-1); // Do not wait for the timer before the first click
            timer.Change(Delay,Interval);
            // Capturing the mouse makes the button receive the release even after the pointer has
            // left it, so the timer still gets stopped.
            Mouse.Capture(btnDown);
        }

        private void BtnUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            upDownCount=0;
            upDownStep=+1;
            doEvent(1); // Do not wait for the timer before the first click
            timer.Change(Delay,Interval);
            Mouse.Capture(btnUp);
        }

        /// <summary>
        /// The defaults copy those of RepeatButton and are passed to Timer.Change as milliseconds.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =DependencyProperty.Register("Delay",typeof(int),typeof(UpDownBox),
            new UIPropertyMetadata(RepeatButton.DelayProperty.DefaultMetadata.DefaultValue,(o,e)=>
            {
            }));

          public static readonly DependencyProperty IntervalProperty =DependencyProperty.Register("Interval",typeof(int),typeof(UpDownBox),
            new UIPropertyMetadata(RepeatButton.IntervalProperty.DefaultMetadata.DefaultValue,(o,e)=>
            {
            }));

        public int Delay {get{return (int)GetValue(DelayProperty);} set{SetCurrentValue(DelayProperty,value);}}

        public int Interval {get{return (int)GetValue(IntervalProperty);} set{SetCurrentValue(IntervalProperty,value);}}

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Delay=Delay;
        }
    }
}
