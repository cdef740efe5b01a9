/*
 * Provides shared keep-alive handling for connection classes. A periodic 15-second timer sends the
 * two bytes 0xff 0xfe through the subclass's SendPacketAsync. A one-shot 45-second timer disposes
 * the connection unless it is stopped or restarted first. Each Start method cancels any running
 * timer of its kind before creating a new one, so calling it again resets that timer.
 * RemoveKeepAlivePacket strips these two-byte markers from the ends of received data. Subclasses
 * supply the transport through SendPacketAsync and the teardown through Dispose, and they set the
 * state flags.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System.Threading;

namespace Quavilor.ValnoRia.Connection
{
    public abstract class ConnectionBase : IDisposable
    {
        #region Property
        public bool IsConnected { get; protected set; } = false;
        public bool IsConnecting { get; protected set; } = false;
        public bool IsKeepAlive { get; protected set; } = false;
        #endregion

        #region SocketKeepAliveHandling
        private ThreadPoolTimer _sendingKeepAliveTimer = null;

        private ThreadPoolTimer _receivingKeepAliveTimer = null;
        protected void StartSendingKeepAliveTimer()
        {
            StopSendingKeepAliveTimer();
            // The first tick comes 15 s after creation. The callback does not wait for the
            // previous send to finish, so a slow send can overlap the next tick.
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
                _sendingKeepAliveTimer = null;
            }
        }

        public abstract Task SendPacketAsync(byte[] packet);

        protected void StartReceivingKeepAliveTimer()
        {
            StopReceivingKeepAliveTimer();
            // One-shot timer: if it is not cancelled within 45 s, it logs and calls Dispose on a
            // thread-pool thread. Calling this method again moves the deadline to 45 s after that
            // call.
            _receivingKeepAliveTimer = ThreadPoolTimer.CreateTimer((s) =>
            {
                LogManager.Instance.Write("Dispose");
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

        /// <summary>
        /// The method copies the input into a list, so the caller's array is never changed and a
        /// new array is returned. For example, ff fe 01 02 ff fd loses its head pair and then its
        /// tail pair, giving 01 02. The input ff fe ff fe loses both pairs at the head, and the
        /// tail check then sees fewer than 2 bytes.
        /// </summary>
        protected byte[] RemoveKeepAlivePacket(byte[] bytes)
        {
            List<byte> packet = new List<byte>(bytes);
            bool isKeepalive = false;
            if (packet.Count >= 2 && packet[0] == 0xff)
            {
                if (packet[1] == 0xfd || packet[1] == 0xfe)
                {
                    LogManager.Instance.Write("Keep alive packet is received. (Header position)");
                    packet.RemoveRange(0, 2);
                    isKeepalive = true;

                    // At most two consecutive markers are removed at each end; a third one stays
                    // in the returned data.
                    if (packet.Count >= 2 && packet[0] == 0xff)
                    {
                        if (packet[1] == 0xfd || packet[1] == 0xfe)
                        {
                            LogManager.Instance.Write("Second keep alive packet is received. (Header position)");
                            packet.RemoveRange(0, 2);
                        }
                    }
                }
            }

            // The tail check runs on what remains after the head was stripped. A 2-byte input made
            // of one marker is therefore removed only once, at the head.
            if (packet.Count >= 2 && packet[packet.Count - 2] == 0xff)
            {
                if (packet[packet.Count - 1] == 0xfd || packet[packet.Count - 1] == 0xfe)
                {
                    LogManager.Instance.Write("Keep alive packet is received. (Tail position)");
                    packet.RemoveRange(packet.Count - 2, 2);
                    isKeepalive = true;

                    if (packet.Count >= 2 && packet[packet.Count - 2] == 0xff)
                    {
                        if (packet[packet.Count - 1] == 0xfd || packet[packet.Count - 1] == 0xfe)
                        {
                            LogManager.Instance.Write("Second keep alive packet is received. (Tail position)");
                            packet.RemoveRange(packet.Count - 2, 2);
                        }
                    }
                }
            }

            // This logs only when a marker was stripped and data bytes remain, which means the
            // keep-alive arrived combined with other data.
            if (isKeepalive && packet.Count > 0)
            {
                LogManager.Instance.Write($"Keep alive packet is in the packet. Length = {packet.Count}");
            }

            return packet.ToArray();
        }
        #endregion

        public abstract void Dispose();
    }
}
