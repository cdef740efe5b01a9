using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Data;
using Quavilor.ValnoRia.Notification.Managers;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxvaLor.Clipboard
{
    /// <summary>
    /// The desktop clipboard watcher. It answers ClipboardManager's register and deregister
    /// requests by watching the Windows clipboard, and hands each change to ClipboardManager,
    /// which reads the clipboard and sends it to the phone.
    /// </summary>
    public static class ClipboardManagerDesktop
    {
        private const int PollingIntervalMilliseconds = 500;

        private static readonly object watchLock = new object();
        private static CancellationTokenSource watchCancellation;

        /// <summary>
        /// The sequence number changes whenever the contents of the clipboard change.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        public static void RegisterClipboardChangedEventRequested()
        {
            ClipboardManager.Instance.ClipboardChangedEventRequested -= ClipboardManager_ClipboardChangedEventRequested;
            ClipboardManager.Instance.ClipboardChangedEventRequested += ClipboardManager_ClipboardChangedEventRequested;
        }

        private static void ClipboardManager_ClipboardChangedEventRequested(object sender, ClipboardData clipboardData)
        {
            LogManager.Instance.Write("EventRequestType : " + (ClipboardEventRequestType)clipboardData.EventRequestType);

            switch ((ClipboardEventRequestType)clipboardData.EventRequestType)
            {
                case ClipboardEventRequestType.Register:
                    StartWatching();
                    break;

                case ClipboardEventRequestType.Deregister:
                    StopWatching();
                    break;
            }
        }

        private static void StartWatching()
        {
            lock (watchLock)
            {
                if (watchCancellation != null)
                {
                    return;
                }

                watchCancellation = new CancellationTokenSource();
                CancellationToken token = watchCancellation.Token;
                Thread watchThread = new Thread(() => WatchClipboard(token));
                watchThread.IsBackground = true;
                watchThread.SetApartmentState(ApartmentState.STA);
                watchThread.Start();
            }
        }

        private static void StopWatching()
        {
            lock (watchLock)
            {
                watchCancellation?.Cancel();
                watchCancellation = null;
            }
        }

        /// <summary>
        /// The number is taken when watching starts, so contents that were already on the
        /// clipboard, or that ClipboardManager has just written, are not sent back.
        /// </summary>
        private static void WatchClipboard(CancellationToken token)
        {
            try
            {
                uint lastSequenceNumber = GetClipboardSequenceNumber();
                while (!token.WaitHandle.WaitOne(PollingIntervalMilliseconds))
                {
                    uint sequenceNumber = GetClipboardSequenceNumber();
                    if (sequenceNumber != lastSequenceNumber)
                    {
                        lastSequenceNumber = sequenceNumber;
                        LogManager.Instance.Write("Clipboard changed");
                        _ = ClipboardManager.Instance.WaitAndGetClipboard();
                    }
                }
            }
            catch (Exception exception)
            {
                LogManager.Instance.Write("Exception : " + exception.Message);
                lock (watchLock)
                {
                    if (watchCancellation != null && watchCancellation.Token == token)
                    {
                        watchCancellation = null;
                    }
                }
            }
        }
    }
}
