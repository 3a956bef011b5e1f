// Stand-in for Mirror's transport and network loop (Mirror networking), written for this project's callers: the host's
// server and client talk through in-process queues. A message sent during a frame is flushed at that frame's end
// (Engine.LateTick) and handled at the next frame's start (Engine.EarlyUpdate); messages not yet flushed when the
// connection closes are lost, as with a real transport. SyncVars are compared at Engine.LateTick.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Mirror
{
    internal static class LocalTransport
    {
        private struct Envelope
        {
            public NetworkConnectionToClient From;   // server-bound: the sending connection
            public int Session;                      // client-bound: the client session it belongs to
            public Type Type;
            public byte[] Payload;
            public bool Disconnect;                  // client-bound: the server closed the connection (or none was there)
        }

        private static readonly List<Envelope> ToServerUnsent = new List<Envelope>();
        private static readonly List<Envelope> ToServerInFlight = new List<Envelope>();
        private static readonly List<Envelope> ToClientUnsent = new List<Envelope>();
        private static readonly List<Envelope> ToClientInFlight = new List<Envelope>();

        private static bool _hooked;
        // Sends may come from a continuation off the main thread; the queues are guarded.
        private static readonly object Sync = new object();

        /// <summary>Hooks the network updates into the engine's frame, once.</summary>
        internal static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            Engine.EarlyUpdate += EarlyUpdate;
            Engine.LateTick += LateTick;
        }

        private static byte[] Pack<T>(T message)
        {
            var writer = new NetworkWriter();
            writer.Write(message);
            return writer.ToArray();
        }

        internal static void SendToServer<T>(NetworkConnectionToClient from, T message)
        {
            var e = new Envelope { From = from, Type = typeof(T), Payload = Pack(message) };
            lock (Sync) ToServerUnsent.Add(e);
        }

        internal static void SendToClient<T>(T message)
        {
            var e = new Envelope { Session = NetworkClient.Session, Type = typeof(T), Payload = Pack(message) };
            lock (Sync) ToClientUnsent.Add(e);
        }

        /// <summary>The server closed the local client's connection: unsent messages are lost; the client hears of it
        /// after the messages already under way.</summary>
        internal static void ServerClosedLocalConnection(int session)
        {
            lock (Sync)
            {
                ToClientUnsent.Clear();
                ToClientInFlight.Add(new Envelope { Session = session, Disconnect = true });
            }
        }

        /// <summary>The client connected to an address where no server is running: it hears at the next frame.</summary>
        internal static void ConnectionRefused(int session)
        {
            lock (Sync) ToClientInFlight.Add(new Envelope { Session = session, Disconnect = true });
        }

        /// <summary>The client closed its connection: what it had not sent yet is lost.</summary>
        internal static void ClientClosedConnection(NetworkConnectionToClient serverSide)
        {
            lock (Sync) ToServerUnsent.RemoveAll(e => ReferenceEquals(e.From, serverSide));
        }

        private static void EarlyUpdate()
        {
            DeliverToServer();
            DeliverToClient();
        }

        private static void LateTick()
        {
            CheckSyncVars();
            lock (Sync)
            {
                ToServerInFlight.AddRange(ToServerUnsent);
                ToServerUnsent.Clear();
                ToClientInFlight.AddRange(ToClientUnsent);
                ToClientUnsent.Clear();
            }
        }

        private static void DeliverToServer()
        {
            Envelope[] batch;
            lock (Sync)
            {
                if (ToServerInFlight.Count == 0) return;
                batch = ToServerInFlight.ToArray();
                ToServerInFlight.Clear();
            }
            foreach (var e in batch)
            {
                if (!NetworkServer.active || !e.From._connected) continue;
                NetworkServer.HandleMessage(e.From, e.Type, e.Payload);
            }
        }

        private static void DeliverToClient()
        {
            Envelope[] batch;
            lock (Sync)
            {
                if (ToClientInFlight.Count == 0) return;
                batch = ToClientInFlight.ToArray();
                ToClientInFlight.Clear();
            }
            foreach (var e in batch)
            {
                if (!NetworkClient.active || e.Session != NetworkClient.Session) continue;
                if (e.Disconnect) NetworkClient.TransportDisconnected();
                else NetworkClient.HandleMessage(e.Type, e.Payload);
            }
        }

        /// <summary>Each spawned behaviour's SyncVars against their last values; hooks run where the host client has the object.</summary>
        private static void CheckSyncVars()
        {
            if (NetworkServer.spawned.Count == 0) return;
            foreach (var identity in NetworkServer.spawned.Values.ToArray())
            {
                if (identity == null || identity.netId == 0) continue;
                foreach (var nb in identity.NetworkBehaviours)
                {
                    if (nb == null) continue;
                    nb.CheckSyncVars(identity.isClient);
                }
            }
        }

        /// <summary>Drops everything under way (server and client both stopped).</summary>
        internal static void ResetIfIdle()
        {
            if (NetworkServer.active || NetworkClient.active) return;
            lock (Sync)
            {
                ToServerUnsent.Clear();
                ToServerInFlight.Clear();
                ToClientUnsent.Clear();
                ToClientInFlight.Clear();
            }
        }
    }
}
