// Stand-in for the WinRT toast types Windows.UI.Notifications (Windows.winmd), which are no NuGet
// package here: compile stand-in with the members TSS calls. There is no toast surface behind it:
// a toast that is shown times out (Dismissed) as one the user leaves alone.
using System;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled = 0
    }

    public enum ToastTemplateType
    {
        ToastText02 = 5
    }

    public sealed class ToastDismissedEventArgs
    {
    }

    public sealed class ToastFailedEventArgs
    {
        public Exception ErrorCode { get; internal set; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
        }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void RaiseDismissed()
        {
            TypedEventHandler<ToastNotification, ToastDismissedEventArgs> handler = Dismissed;
            if (handler != null)
            {
                handler(this, new ToastDismissedEventArgs());
            }
        }
    }

    public sealed class ToastNotifier
    {
        // Toast display time before it times out
        private const int N_TOAST_DURATION_MS = 7000;

        public NotificationSetting Setting
        {
            get { return NotificationSetting.Enabled; }
        }

        public void Show(ToastNotification notification)
        {
            Task.Delay(N_TOAST_DURATION_MS).ContinueWith(t => notification.RaiseDismissed());
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string sApplicationId)
        {
            return new ToastNotifier();
        }

        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<toast><visual><binding template=\"" + type.ToString() +
                "\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return doc;
        }
    }
}
