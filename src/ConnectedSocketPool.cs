using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Timers;

namespace GarmeTor
{
    // Pools Open and Connected Sockets
    // A connected socket can be put here and later taken back
    // for the same endpoint and registration, so it does not
    // have to be closed and another one opened.
    public static class ConnectedSocketPool
    {
        /// <summary>
        /// Guards connectedSockets, which is touched both by callers and by the timer thread.
        /// </summary>
        private static object accessLock = new object();

        private static List<ConnectedSocket> connectedSockets = new List<ConnectedSocket>();

        /// <summary>
        /// Created lazily on the first PutSocket and then fires every 30 seconds to evict stale
        /// sockets.
        /// </summary>
        private static Timer autoRemoveInvalidSocketsTimer = null;

        /// <summary>
        /// Runs on a thread-pool thread, so exceptions are logged here instead of escaping.
        /// </summary>
        private static void OnRemoveInvalidSocketsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                RemoveInvalidSockets();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log("OnRemoveInvalidSocketsTimerElapsed Failure: {0}", ex);
            }
        }

        /// <summary>
        /// Registration is compared with Equals in GetSocket, so only a caller passing an equal
        /// registration object can take this socket back.
        /// </summary>
        public static void PutSocket(Socket connectedSocket, object socketRegistration)
        {
            if (connectedSocket == null) throw new ArgumentException("connectedSocket");
            if (socketRegistration == null) throw new ArgumentException("socketRegistration");
            lock (accessLock)
            {
                connectedSockets.Add(new ConnectedSocket()
                {
                    utcPutTime = DateTime.UtcNow,
                    socket = connectedSocket,
                    registration = socketRegistration
                });

                // Checked under the lock so that only one timer is ever created, even when several
                // threads put sockets at once.
                if (autoRemoveInvalidSocketsTimer == null)
                {
                    autoRemoveInvalidSocketsTimer = new Timer()
                    {
                        Enabled = false,
                        AutoReset = true,
                        Interval = 30000
                    };
                    autoRemoveInvalidSocketsTimer.Elapsed += OnRemoveInvalidSocketsTimerElapsed;
                    autoRemoveInvalidSocketsTimer.Start();
                }
            }
        }

        /// <summary>
        /// Returns null when no pooled socket matches; the caller then opens its own. A socket
        /// returned here leaves the pool and belongs to the caller.
        /// </summary>
        public static Socket GetSocket(IPEndPoint remoteEndpoint, SocketType socketType, ProtocolType protocolType, object socketRegistration)
        {
            if (remoteEndpoint == null) throw new ArgumentException("remoteEndpoint");
            if (socketRegistration == null) throw new ArgumentException("socketRegistration");
            // Prunes before searching so a dead or expired socket is never handed out.
            RemoveInvalidSockets();
            // A socket with unread bytes would hand leftover data from an earlier exchange to the
            // next user, so it is discarded.
            RemoveSocketsWithLingeringData();
            lock (accessLock)
            {
                for (int i = 0; i < connectedSockets.Count; i++)
                {
                    ConnectedSocket connectedSocket = connectedSockets[i];
                    if (connectedSocket.socket.RemoteEndPoint.Equals(remoteEndpoint) == true &&
                        connectedSocket.socket.SocketType == socketType &&
                        connectedSocket.socket.ProtocolType == protocolType &&
                        connectedSocket.registration.Equals(socketRegistration) == true)
                    {
                        connectedSockets.RemoveAt(i);
                        return connectedSocket.socket;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A socket is evicted when disconnected, when it polls readable with no data (the peer
        /// closed it), or after 60 seconds in the pool.
        /// </summary>
        public static void RemoveInvalidSockets()
        {
            RemoveSockets(delegate (ConnectedSocket connectedSocket)
            {
                if (connectedSocket.socket.Connected == false) return true;
                if (connectedSocket.socket.Poll(1, SelectMode.SelectRead) && !connectedSocket.HasAvailableData) return true;
                if ((DateTime.UtcNow - connectedSocket.utcPutTime).TotalSeconds >= 60) return true;

                return false;
            });
        }

        private static void RemoveSocketsWithLingeringData()
        {
            RemoveSockets(delegate (ConnectedSocket connectedSocket)
            {
                return (connectedSocket.socket.Available > 0);
            });
        }

        private static void RemoveSockets(Predicate<ConnectedSocket> predicate)
        {
            lock (accessLock)
            {
                for (int i = 0; i < connectedSockets.Count; i++)
                {
                    ConnectedSocket connectedSocket = connectedSockets[i];
                    if (predicate(connectedSocket) == true)
                    {
                        // Decrementing i after RemoveAt keeps the loop from skipping the element
                        // that moved into this index.
                        connectedSockets.RemoveAt(i--);
                        connectedSocket.ShutDownAndDispose();
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down the timer and closes every pooled socket; later PutSocket calls will not
        /// create the timer again because the field stays set.
        /// </summary>
        public static void Cleanup()
        {
            lock (accessLock)
            {
                if (autoRemoveInvalidSocketsTimer != null)
                {
                    autoRemoveInvalidSocketsTimer.Stop();
                    autoRemoveInvalidSocketsTimer.Dispose();
                }
                foreach (ConnectedSocket connectedSocket in connectedSockets)
                {
                    connectedSocket.ShutDownAndDispose();
                }
                connectedSockets.Clear();
            }
        }

        private class ConnectedSocket
        {
            public DateTime utcPutTime;

            public Socket socket;

            public object registration;

            public bool HasAvailableData
            {
                get { return socket != null && socket.Available > 0; }
            }

            /// <summary>
            /// Shutdown errors are swallowed so the socket is always disposed.
            /// </summary>
            public void ShutDownAndDispose()
            {
                if (socket.Connected == true)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Disconnect(false);
                    }
                    catch
                    {
                    }
                }
                socket.Dispose();
            }
        }
    }
}
