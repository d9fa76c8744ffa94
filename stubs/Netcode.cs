// Stand-in for Unity's Netcode for GameObjects (with Unity.Collections' Allocator): a host and its clients over
// TCP on loopback, named messages that reach their handler during a frame on the main thread, and the host's
// clock, which a client learns when it connects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public double Time;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        // The port on loopback, set by the example
        public int Port = 7777;
        public bool IsServer { get; private set; }
        /// <summary>
        /// This is always false here, while in Netcode it is true while a shutdown is under way.
        /// </summary>
        public bool ShutdownInProgress => false;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new();
        public event Action<ulong> OnClientConnectedCallback;
        public NetworkTime ServerTime => new() { Time = clock.Elapsed.TotalSeconds + clockOffset };
        readonly Stopwatch clock = new();
        double clockOffset;
        readonly Dictionary<ulong, BinaryWriter> peers = new();
        // What the network threads leave for the main thread
        readonly ConcurrentQueue<Action> inbox = new();

        void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = true;
            clock.Start();
            CustomMessagingManager = new CustomMessagingManager(this);
            // No connect callback fires here for the host's own id, while Netcode raises
            // OnClientConnectedCallback for it when a host starts.
            ConnectedClientsIds.Add(ServerClientId);
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(() =>
            {
                for (var id = ServerClientId + 1; ; id++)
                {
                    var stream = listener.AcceptTcpClient().GetStream();
                    var writer = new BinaryWriter(stream);
                    writer.Write(id);
                    writer.Write(ServerTime.Time);
                    var connected = id;
                    inbox.Enqueue(() =>
                    {
                        peers[connected] = writer;
                        ConnectedClientsIds.Add(connected);
                        OnClientConnectedCallback?.Invoke(connected);
                    });
                    Listen(connected, new BinaryReader(stream));
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient()
        {
            var connection = new TcpClient();
            connection.Connect(IPAddress.Loopback, Port);
            var reader = new BinaryReader(connection.GetStream());
            var id = reader.ReadUInt64();
            // The offset is the host's time as it was sent, with no allowance for the trip, while
            // Netcode's client estimates server time from the measured round trip.
            clockOffset = reader.ReadDouble();
            clock.Start();
            peers[ServerClientId] = new BinaryWriter(connection.GetStream());
            CustomMessagingManager = new CustomMessagingManager(this);
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
            Listen(ServerClientId, reader);
            return true;
        }

        void Listen(ulong from, BinaryReader reader)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var name = reader.ReadString();
                        var body = reader.ReadBytes(reader.ReadInt32());
                        inbox.Enqueue(() => CustomMessagingManager.Deliver(from, name, body));
                    }
                }
                catch (IOException)
                {
                    inbox.Enqueue(() =>
                    {
                        peers.Remove(from);
                        ConnectedClientsIds.Remove(from);
                    });
                }
            }) { IsBackground = true }.Start();
        }

        internal void Send(ulong to, string name, byte[] body)
        {
            if (!peers.TryGetValue(to, out var writer)) return;
            writer.Write(name);
            writer.Write(body.Length);
            writer.Write(body);
            writer.Flush();
        }

        void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored and a message of any size goes through, while Netcode
        /// uses that delivery and throws for a message larger than one packet unless it is
        /// ReliableFragmentedSequenced.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(clientId, messageName, messageStream.ToArray());

        // A message that nobody handles is dropped
        internal void Deliver(ulong from, string name, byte[] body)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(from, new FastBufferReader(body));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly BinaryWriter writer;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            writer = new BinaryWriter(stream);
            this.maxSize = Math.Max(size, maxSize);
        }

        // It grows up to maxSize and no further
        BinaryWriter Room(int bytes) => stream.Length + bytes <= maxSize ? writer : throw new OverflowException("Writing past the buffer's maximum size");

        public void WriteValueSafe(byte value) => Room(1).Write(value);
        public void WriteValueSafe(bool value) => Room(1).Write(value);
        public void WriteValueSafe(int value) => Room(4).Write(value);
        public void WriteValueSafe(double value) => Room(8).Write(value);

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Room(4 + s.Length * (oneByteChars ? 1 : 2)).Write(s.Length);
            foreach (var c in s)
                if (oneByteChars) writer.Write((byte)c);
                else writer.Write((ushort)c);
        }

        internal byte[] ToArray() => stream.ToArray();
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        readonly BinaryReader reader;

        /// <summary>
        /// Reading past the end throws EndOfStreamException here, while Netcode's reader throws
        /// OverflowException.
        /// </summary>
        internal FastBufferReader(byte[] body) => reader = new BinaryReader(new MemoryStream(body));

        public void ReadValueSafe(out byte value) => value = reader.ReadByte();
        public void ReadValueSafe(out bool value) => value = reader.ReadBoolean();
        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out double value) => value = reader.ReadDouble();

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var chars = new char[reader.ReadInt32()];
            for (var i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)reader.ReadByte() : (char)reader.ReadUInt16();
            s = new string(chars);
        }
    }
}
