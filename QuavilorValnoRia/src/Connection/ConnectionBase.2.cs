/*
 * Provides the shared keep-alive handling for connections whose subclasses supply SendPacketAsync
 * and Dispose. A periodic sender timer pushes the two-byte packet { 0xff, 0xfe } through
 * SendPacketAsync every 15 seconds. A one-shot receiving timer calls Dispose once 45 seconds pass
 * without a restart, so each call to StartReceivingKeepAliveTimer resets that window.
 * RemoveKeepAlivePacket strips keep-alive markers from the head and tail of received data before
 * it is used. The three flags have protected setters and are left for subclasses to maintain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System.Threading;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.ValnoRia.Connection
{
    public abstract class ConnectionBase : IDisposable
    {
        public bool IsConnected { get; protected set; }

        public bool IsConnecting { get; protected set; }

        public bool IsKeepAlive { get; protected set; }

        public abstract Task SendPacketAsync(byte[] packet);

        public abstract void Dispose();

        /// <summary>
        /// Each timer field holds the single active timer of its kind, or null after Stop, so Start
        /// and Stop can be called in any order.
        /// </summary>
        private ThreadPoolTimer _sendingKeepAliveTimer;
        private ThreadPoolTimer _receivingKeepAliveTimer;

        protected void StartSendingKeepAliveTimer()
        {
            // Cancelling first means a second Start replaces the periodic timer. Without this step
            // the old timer would keep sending and could no longer be cancelled.
            StopSendingKeepAliveTimer();
            // The callback runs on a thread-pool thread every 15 seconds until it is cancelled.
            _sendingKeepAliveTimer = ThreadPoolTimer.CreatePeriodicTimer(async (s) =>
            {
                await SendPacketAsync(new byte[] { 0xff, 0xfe });
            }, TimeSpan.FromSeconds(15));
        }

        protected void StopSendingKeepAliveTimer()
        {
            if (_sendingKeepAliveTimer != null)
            {
                _sendingKeepAliveTimer.Cancel();
                // Clearing the field after Cancel lets a repeated Stop call do nothing.
                _sendingKeepAliveTimer = null;
            }
        }

        protected void StartReceivingKeepAliveTimer()
        {
            // Replacing the pending timer restarts the 45-second countdown from zero.
            StopReceivingKeepAliveTimer();
            // This is a one-shot timer, so it fires at most once per Start.
            _receivingKeepAliveTimer = ThreadPoolTimer.CreateTimer((s) =>
            {
                // Dispose runs on a thread-pool thread, not on the thread that started the timer.
                Dispose();
            }, TimeSpan.FromSeconds(45));
        }

        protected void StopReceivingKeepAliveTimer()
        {
            if (_receivingKeepAliveTimer != null)
            {
                _receivingKeepAliveTimer.Cancel();
                _receivingKeepAliveTimer = null;
            }
        }

        protected byte[] RemoveKeepAlivePacket(byte[] bytes)
        {
            // The bytes are copied into a list, so removing from either end leaves the caller's
            // array unchanged.
            var data = new List<byte>(bytes);
            var isKeepAlive = false;

            // A marker is 0xff followed by 0xfd or 0xfe. At least two bytes are needed before
            // either index is read.
            if (data.Count >= 2 && data[0] == 0xff)
            {
                if (data[1] == 0xfd || data[1] == 0xfe)
                {
                    LogManager.Instance.Write("Keep alive packet is received. (Header position)");
                    data.RemoveRange(0, 2);
                    isKeepAlive = true;

                    // At most two markers are stripped from the head. A third one stays in the
                    // data.
                    if (data.Count >= 2 && data[0] == 0xff)
                    {
                        if (data[1] == 0xfd || data[1] == 0xfe)
                        {
                            LogManager.Instance.Write("Second keep alive packet is received. (Header position)");
                            data.RemoveRange(0, 2);
                        }
                    }
                }
            }

            // The tail check runs on whatever the head step left. For example, { ff fe 01 02 ff fd
            // } becomes { 01 02 ff fd } and then { 01 02 }. The input { ff fe ff fd } becomes
            // empty at the head step, so the tail step is skipped.
            if (data.Count >= 2 && data[data.Count - 2] == 0xff)
            {
                if (data[data.Count - 1] == 0xfd || data[data.Count - 1] == 0xfe)
                {
                    LogManager.Instance.Write("Keep alive packet is received. (Tail position)");
                    data.RemoveRange(data.Count - 2, 2);
                    isKeepAlive = true;

                    if (data.Count >= 2 && data[data.Count - 2] == 0xff)
                    {
                        if (data[data.Count - 1] == 0xfd || data[data.Count - 1] == 0xfe)
                        {
                            LogManager.Instance.Write("Second keep alive packet is received. (Tail position)");
                            data.RemoveRange(data.Count - 2, 2);
                        }
                    }
                }
            }

            // A log line is written only when a marker was removed and payload bytes remain, as
            // with the length 2 in the example above.
            if (isKeepAlive && data.Count > 0)
            {
                LogManager.Instance.Write("Keep alive packet is in the packet. Length = " + data.Count);
            }

            // The result may be empty. Input without markers comes back as an equal copy.
            return data.ToArray();
        }
    }
}
