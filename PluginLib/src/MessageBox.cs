using System;
using System.Windows;

namespace PluginLib
{
    /// <summary>
    /// The message box of TSS and its plugins.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Shows a message box over wOwner. Without an owner, bAllowOffscreen lets the box show on
        /// the desktop even while the application's window is hidden or minimized.
        /// </summary>
        public static MessageBoxResult Show(string sMessage, string sCaption, MessageBoxButton mbButton,
                                            MessageBoxImage mbImage, Window wOwner = null, bool bAllowOffscreen = false)
        {
            if (wOwner != null)
            {
                return System.Windows.MessageBox.Show(wOwner, sMessage, sCaption, mbButton, mbImage);
            }

            return System.Windows.MessageBox.Show(sMessage, sCaption, mbButton, mbImage, MessageBoxResult.None,
                                                  bAllowOffscreen ? MessageBoxOptions.DefaultDesktopOnly : MessageBoxOptions.None);
        }
    }
}
