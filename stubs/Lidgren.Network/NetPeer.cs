// Replaces Lidgren.Network: the peers and their connections, over TCP (System.Net.Sockets). Each
// frame on the wire is its length (4 bytes), its kind (1 byte) and its body. A client opens with a
// Hello (application identifier, its unique identifier, the hail); the server answers Welcome (its
// own identifier) or Goodbye (the reason). Data carries the delivery method, the channel and the
// message; Goodbye ends a connection with its reason.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
    public class NetPeerConfiguration
    {
        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        public string AppIdentifier { get; private set; }
        public int Port { get; set; }
        public int MaximumConnections { get; set; } = 32;
        public bool AutoFlushSendQueue { get; set; } = true;
    }

    internal enum FrameKind : byte { Hello, Welcome, Data, Goodbye }

    public class NetConnection
    {
        private readonly TcpClient socket;
        private readonly Stream stream;
        private readonly List<byte[]> unsent = new List<byte[]>();

        internal NetConnection(TcpClient socket)
        {
            this.socket = socket;
            stream = socket.GetStream();
            RemoteEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
        }

        public long RemoteUniqueIdentifier { get; internal set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public NetConnectionStatus Status { get; internal set; } = NetConnectionStatus.InitiatedConnect;

        internal void Send(FrameKind kind, byte[] data, bool now)
        {
            byte[] frame = new byte[5 + data.Length];
            BitConverter.GetBytes(data.Length + 1).CopyTo(frame, 0);
            frame[4] = (byte)kind;
            data.CopyTo(frame, 5);
            lock (unsent)
                unsent.Add(frame);
            if (now)
                Flush();
        }

        internal void Flush()
        {
            lock (unsent)
            {
                try
                {
                    foreach (byte[] frame in unsent)
                        stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // A broken socket ends the connection in its receiving thread.
                }
                unsent.Clear();
            }
        }

        /// <summary>The next frame as its kind and body, or null once the remote side has closed.</summary>
        internal byte[] ReadFrame()
        {
            byte[] length = ReadExactly(4);
            return length == null ? null : ReadExactly(BitConverter.ToInt32(length, 0)) ?? throw new EndOfStreamException();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count;)
            {
                int read = stream.Read(data, done, count - done);
                if (read == 0)
                    return null;
                done += read;
            }
            return data;
        }

        internal void Close()
        {
            socket.Close();
        }
    }

    public class NetPeer
    {
        private readonly ConcurrentQueue<NetIncomingMessage> received = new ConcurrentQueue<NetIncomingMessage>();
        private readonly List<NetConnection> connections = new List<NetConnection>();
        private SendOrPostCallback receivedCallback;
        private SynchronizationContext callbackContext;

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
            UniqueIdentifier = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        }

        public NetPeerConfiguration Configuration { get; private set; }
        public long UniqueIdentifier { get; private set; }

        /// <summary>A fresh list of the connections that are up.</summary>
        public List<NetConnection> Connections
        {
            get
            {
                lock (connections)
                    return new List<NetConnection>(connections);
            }
        }

        /// <summary>
        /// This does nothing for a plain peer or a client, so a NetClient can Connect without
        /// calling Start, whereas Lidgren's Start binds the socket and its Connect throws until
        /// Start has run.
        /// </summary>
        public virtual void Start() { }

        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage();

        public NetOutgoingMessage CreateMessage(string content)
        {
            NetOutgoingMessage message = new NetOutgoingMessage();
            message.Write(content);
            return message;
        }

        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
        {
            SendMessage(msg, new List<NetConnection> { recipient }, method, sequenceChannel);
        }

        /// <summary>
        /// The delivery method and channel are only written into the frame for the receiver to read
        /// back. Every message goes reliably and in order over the one TCP stream, so Unreliable
        /// never drops or reorders as it may in Lidgren, and all channels share one ordering.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, List<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            NetOutgoingMessage frame = new NetOutgoingMessage();
            frame.Write((byte)method);
            frame.Write((byte)sequenceChannel);
            frame.Write(msg.ToArray());
            byte[] data = frame.ToArray();
            foreach (NetConnection recipient in recipients)
                recipient.Send(FrameKind.Data, data, Configuration.AutoFlushSendQueue);
        }

        public void FlushSendQueue()
        {
            foreach (NetConnection connection in Connections)
                connection.Flush();
        }

        /// <summary>The next message received, or null when none waits.</summary>
        public NetIncomingMessage ReadMessage()
        {
            NetIncomingMessage message;
            return received.TryDequeue(out message) ? message : null;
        }

        /// <summary>The callback runs on the SynchronizationContext current now, or directly where there is none.</summary>
        public void RegisterReceivedCallback(SendOrPostCallback callback)
        {
            // A later call replaces the earlier callback, where Lidgren adds each callback to a
            // list and calls them all. Where no SynchronizationContext is current, Lidgren throws,
            // while this one runs the callback on the thread that received the message.
            receivedCallback = callback;
            callbackContext = SynchronizationContext.Current;
        }

        /// <summary>Ends every connection with the reason, telling the other side.</summary>
        public virtual void Shutdown(string bye)
        {
            foreach (NetConnection connection in Connections)
                Close(connection, bye);
        }

        internal void Close(NetConnection connection, string reason)
        {
            NetOutgoingMessage goodbye = new NetOutgoingMessage();
            goodbye.Write(reason);
            connection.Send(FrameKind.Goodbye, goodbye.ToArray(), true);
            Drop(connection, reason);
        }

        internal void Deliver(NetIncomingMessage message)
        {
            received.Enqueue(message);
            if (receivedCallback == null)
                return;
            if (callbackContext != null)
                callbackContext.Post(receivedCallback, this);
            else
                receivedCallback(this);
        }

        internal void StatusChanged(NetConnection connection, NetConnectionStatus status, string reason)
        {
            NetOutgoingMessage body = new NetOutgoingMessage();
            body.Write((byte)status);
            body.Write(reason);
            Deliver(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, connection, body.ToArray(), 0));
        }

        /// <summary>Takes the connection on, sending the welcome if one is given; false when there is no room.</summary>
        internal bool Add(NetConnection connection, NetOutgoingMessage welcome)
        {
            lock (connections)
            {
                if (connections.Count >= Configuration.MaximumConnections)
                    return false;
                if (welcome != null)
                    connection.Send(FrameKind.Welcome, welcome.ToArray(), true);
                connection.Status = NetConnectionStatus.Connected;
                connections.Add(connection);
            }
            StatusChanged(connection, NetConnectionStatus.Connected, "Connected");
            return true;
        }

        /// <summary>Reads the connection's frames until it ends, then drops it.</summary>
        internal void Receive(NetConnection connection)
        {
            string reason = "Connection lost";
            try
            {
                byte[] frame;
                while ((frame = connection.ReadFrame()) != null)
                {
                    if (frame[0] == (byte)FrameKind.Goodbye)
                    {
                        reason = new NetIncomingMessage(NetIncomingMessageType.Data, connection, frame, 1).ReadString();
                        break;
                    }
                    Deliver(new NetIncomingMessage(NetIncomingMessageType.Data, connection, frame, 3)
                    {
                        DeliveryMethod = (NetDeliveryMethod)frame[1],
                        SequenceChannel = frame[2],
                    });
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            Drop(connection, reason);
        }

        private void Drop(NetConnection connection, string reason)
        {
            lock (connections)
            {
                if (connection.Status == NetConnectionStatus.Disconnected)
                    return;
                connection.Status = NetConnectionStatus.Disconnected;
                connections.Remove(connection);
            }
            connection.Close();
            StatusChanged(connection, NetConnectionStatus.Disconnected, reason);
        }

        internal static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }

    public class NetServer : NetPeer
    {
        private TcpListener listener;

        public NetServer(NetPeerConfiguration config) : base(config) { }

        /// <summary>Listens on the configured port on all interfaces.</summary>
        public override void Start()
        {
            if (listener != null)
                return;
            listener = new TcpListener(IPAddress.Any, Configuration.Port);
            listener.Start();
            TcpListener listening = listener;
            Background(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listening.AcceptTcpClient();
                        Background(() => Serve(socket));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // The listener was stopped.
                }
            });
        }

        private void Serve(TcpClient socket)
        {
            NetConnection connection = new NetConnection(socket);
            try
            {
                byte[] frame = connection.ReadFrame();
                if (frame == null || frame[0] != (byte)FrameKind.Hello)
                {
                    connection.Close();
                    return;
                }
                NetIncomingMessage hello = new NetIncomingMessage(NetIncomingMessageType.Data, connection, frame, 1);
                string appIdentifier = hello.ReadString();
                connection.RemoteUniqueIdentifier = hello.ReadInt64();
                NetOutgoingMessage welcome = new NetOutgoingMessage();
                welcome.Write(UniqueIdentifier);
                string refusal = appIdentifier != Configuration.AppIdentifier ? "Wrong application identifier!"
                    : Add(connection, welcome) ? null : "Server full";
                if (refusal != null)
                {
                    NetOutgoingMessage goodbye = new NetOutgoingMessage();
                    goodbye.Write(refusal);
                    connection.Send(FrameKind.Goodbye, goodbye.ToArray(), true);
                    connection.Close();
                    return;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                connection.Close();
                return;
            }
            Receive(connection);
        }

        public override void Shutdown(string bye)
        {
            listener?.Stop();
            listener = null;
            base.Shutdown(bye);
        }
    }

    public class NetClient : NetPeer
    {
        private NetConnection serverConnection;

        public NetClient(NetPeerConfiguration config) : base(config) { }

        /// <summary>Connects in the background; a StatusChanged message tells how it went.</summary>
        public void Connect(string host, int port, NetOutgoingMessage hailMessage)
        {
            // Lidgren's Connect returns the new NetConnection at once, but this returns nothing;
            // the connection becomes known only through the StatusChanged message after the
            // handshake.
            Background(() =>
            {
                NetConnection connection = null;
                try
                {
                    TcpClient socket = new TcpClient();
                    socket.Connect(host, port);
                    connection = new NetConnection(socket);
                    NetOutgoingMessage hello = new NetOutgoingMessage();
                    hello.Write(Configuration.AppIdentifier);
                    hello.Write(UniqueIdentifier);
                    // The hail follows the two identifiers, but Serve never reads past them, so
                    // the server gets no hail; Lidgren gives the hail to the server as the
                    // connection's RemoteHailMessage.
                    hello.Write(hailMessage.ToArray());
                    connection.Send(FrameKind.Hello, hello.ToArray(), true);
                    byte[] frame = connection.ReadFrame() ?? throw new EndOfStreamException("Connection closed");
                    NetIncomingMessage answer = new NetIncomingMessage(NetIncomingMessageType.Data, connection, frame, 1);
                    if (frame[0] != (byte)FrameKind.Welcome)
                    {
                        connection.Close();
                        StatusChanged(connection, NetConnectionStatus.Disconnected, answer.ReadString());
                        return;
                    }
                    connection.RemoteUniqueIdentifier = answer.ReadInt64();
                    serverConnection = connection;
                    Add(connection, null);
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    StatusChanged(connection, NetConnectionStatus.Disconnected, e.Message);
                    return;
                }
                Receive(connection);
            });
        }

        /// <summary>Sends to the server; dropped while there is no connection.</summary>
        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            // Lidgren's SendMessage returns a NetSendResult that reports the failure when not
            // connected; here the message is dropped with no sign.
            NetConnection connection = serverConnection;
            if (connection != null && connection.Status == NetConnectionStatus.Connected)
                SendMessage(msg, connection, method, 0);
        }

        public void Disconnect(string byeMessage)
        {
            Shutdown(byeMessage);
        }
    }
}
