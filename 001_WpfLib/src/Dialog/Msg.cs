using System.Windows;

namespace WpfLib.Dialog
{
    /// <summary>
    /// Message boxes. An owner of null leaves the box without an owner window.
    /// </summary>
    public static class Msg
    {
        private static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            caption = Lib.LStr(caption);
            if (owner == null) return MessageBox.Show(text, caption, buttons, image);
            return MessageBox.Show(owner, text, caption, buttons, image);
        }

        public static void Error(string text)
        {
            Error(null, text);
        }

        public static void Error(Window owner, string text)
        {
            Show(owner, text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Info(Window owner, string text)
        {
            Show(owner, text, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks with Yes and No; true for Yes.
        /// </summary>
        public static bool WarningYesNo(Window owner, string text)
        {
            return Show(owner, text, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
    }
}
