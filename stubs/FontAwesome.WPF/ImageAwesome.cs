// Stand-in for the FontAwesome.WPF package (not served by any registry here): the ImageAwesome
// element that MainWindow.xaml places, with its Icon and Foreground. It draws nothing; the real
// package renders the icon from its font.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>The icons the program names.</summary>
    public enum FontAwesomeIcon
    {
        None,
        Upload
    }

    /// <summary>An image showing one icon in one colour.</summary>
    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None));

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(ImageAwesome), new PropertyMetadata(Brushes.Black));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }
    }
}
