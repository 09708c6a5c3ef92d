/*
 * Draws a one-pixel 3D edge around whatever the control holds by nesting two borders around the
 * original content once the control is initialized. The top-left border gets a white brush and the
 * bottom-right border a black one, or the reverse when Invert is set. Intensity is used as the
 * alpha of both brushes. Changing either property repaints the edge through UpdateBorder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfLib.Controls
{
    public class Border3D : UserControl
    {
        System.Windows.Controls.Border TopLeftBorder = null;
        System.Windows.Controls.Border BottomRightBorder = null;
        int Intensity_ = 128;
        bool Invert_ = false;
        public Border3D()
        {
        }

		public Int32 Intensity {get{return Intensity_;}set{if (Intensity_!=value) {Intensity_=value;UpdateBorder();}}}

        public bool Invert { get { return Invert_; } set { if (Invert_ != value) { Invert_ = value; UpdateBorder(); } } }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Visibility = System.Windows.Visibility.Visible;

            System.Windows.Controls.Border b_tl = new System.Windows.Controls.Border();
            b_tl.BorderThickness = new System.Windows.Thickness(1, 1, 0, 0);

            System.Windows.Controls.Border b_br = new System.Windows.Controls.Border();
            b_br.BorderThickness = new System.Windows.Thickness(0, 0, 1, 1);

            // Content that is not a UIElement yields null here, so the presenter ends up empty.
            UIElement ue = Content as UIElement;


            ContentPresenter newContent = new ContentPresenter();

            // This assignment detaches the original content before it is handed to the presenter
            // below, because a UIElement cannot have two logical parents at once.
            Content = b_tl;
            b_tl.Child = b_br;
            b_br.Child = newContent;
            newContent.Content = ue;

            BottomRightBorder = b_br;
            TopLeftBorder = b_tl;

            UpdateBorder();
        }

        /// <summary>
        /// The null checks let the property setters run before OnInitialized builds the borders;
        /// initialization then calls this once to apply the brushes. Intensity is cast to byte
        /// unchecked, so 300 becomes alpha 44.
        /// </summary>
        void UpdateBorder()
        {
            byte bright = 255;
            byte dark = 0;
            if (Invert_)
            {
                bright = 0;
                dark = 255;
            }
            if (TopLeftBorder!=null) TopLeftBorder.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)Intensity_,bright,bright,bright)); 
            if (BottomRightBorder!=null) BottomRightBorder.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)Intensity_,dark,dark,dark)); 
        }
    }
}
