// Stand-in for the Windows Runtime namespace Windows.UI.Notifications (toasts: what is shown is kept in the history).
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public sealed class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception errorCode)
        {
            ErrorCode = errorCode;
        }

        public Exception ErrorCode { get; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }

        public DateTimeOffset? ExpirationTime { get; set; }

        public string Group { get; set; } = string.Empty;

        public string Tag { get; set; } = string.Empty;

        public bool SuppressPopup { get; set; }

        /// <summary>
        /// This stub never raises Failed, whereas Windows raises it on a toast when showing that
        /// toast fails.
        /// </summary>
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;
    }

    /// <summary>Shows toasts by putting them in the history (a toast with the same tag and group is replaced).</summary>
    public sealed class ToastNotifier
    {
        internal ToastNotifier()
        {
        }

        public void Show(ToastNotification notification)
        {
            if (notification == null) throw new ArgumentNullException(nameof(notification));
            ToastNotificationManager.History.Add(notification);
        }
    }

    /// <summary>The toasts shown and not yet removed or expired, oldest first.</summary>
    public sealed class ToastNotificationHistory
    {
        private readonly List<ToastNotification> _toasts = new List<ToastNotification>();

        internal ToastNotificationHistory()
        {
        }

        internal void Add(ToastNotification notification)
        {
            lock (_toasts)
            {
                if (!string.IsNullOrEmpty(notification.Tag))
                {
                    _toasts.RemoveAll(t => t.Tag == notification.Tag && t.Group == notification.Group);
                }
                _toasts.Add(notification);
            }
        }

        public void Clear()
        {
            lock (_toasts) _toasts.Clear();
        }

        public void Remove(string tag, string group)
        {
            lock (_toasts) _toasts.RemoveAll(t => t.Tag == (tag ?? string.Empty) && t.Group == (group ?? string.Empty));
        }

        public IReadOnlyList<ToastNotification> GetHistory()
        {
            lock (_toasts)
            {
                var now = DateTimeOffset.Now;
                _toasts.RemoveAll(t => t.ExpirationTime.HasValue && t.ExpirationTime.Value <= now);
                return _toasts.ToList();
            }
        }
    }

    public static class ToastNotificationManager
    {
        private static readonly ToastNotificationHistory HistoryValue = new ToastNotificationHistory();

        public static ToastNotificationHistory History => HistoryValue;

        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
    }
}
