using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WpfLib
{
    /// <summary>
    /// WPF helpers and the text look-up. No static field of a WPF type here: LStr is called from
    /// code that runs without WPF.
    /// </summary>
    public static class Lib
    {
        /// <summary>
        /// Text look-up for messages and labels. There is no translation table, so the text comes
        /// back as it is given.
        /// </summary>
        public static string LStr(string text)
        {
            return text;
        }

        /// <summary>
        /// The first descendant of parent, in the logical tree, of type T with the given name, or
        /// null. The logical tree is there as soon as InitializeComponent has run.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                DependencyObject element = child as DependencyObject;
                if (element == null) continue;
                T found = element as T;
                if (found != null && found.Name == name) return found;
                found = FindChild<T>(element, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Gives a window of this library the application's resources (styles, brushes), so that
        /// it looks like the application's own windows.
        /// </summary>
        public static void SetResources(Window window)
        {
            if (Application.Current != null && !window.Resources.MergedDictionaries.Contains(Application.Current.Resources))
                window.Resources.MergedDictionaries.Add(Application.Current.Resources);
        }

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Removes the system menu, and with it the close button, from the window's title bar. The
        /// window must have its handle (call it from Loaded).
        /// </summary>
        public static void Window_RemoveSysmenu(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
