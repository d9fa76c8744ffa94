// Stand-in for the ConfigSync plug-in: a plug-in's settings, shared from the host to its clients as named
// messages over Netcode. The host sends them to each client that connects and again after a change.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;

namespace ConfigSync
{
    public enum Sync { Host }

    public sealed class SyncedConfig
    {
        readonly string message;
        readonly Dictionary<(string, string), (ConfigEntryBase Entry, Action<string> Receive)> shared = new();

        SyncedConfig(string guid)
        {
            message = "ConfigSync " + guid;
            var manager = NetworkManager.Singleton;
            manager.OnClientConnectedCallback += id =>
            {
                if (manager.IsServer) Send(id);
                else manager.CustomMessagingManager.RegisterNamedMessageHandler(message, Received);
            };
        }

        public static SyncedConfig For(BaseUnityPlugin plugin) => new(plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID);

        public SyncedEntry<T> Share<T>(ConfigEntry<T> entry, Sync sync)
        {
            var synced = new SyncedEntry<T>(entry);
            shared[entry.Definition] = (entry, synced.Receive);
            entry.SettingChanged += (_, _) =>
            {
                var manager = NetworkManager.Singleton;
                if (manager.IsServer) foreach (var id in manager.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(id);
            };
            return synced;
        }

        void Send(ulong to)
        {
            using var writer = new FastBufferWriter(256, Allocator.Temp, 65536);
            writer.WriteValueSafe(shared.Count);
            foreach (var ((section, key), (entry, _)) in shared)
            {
                writer.WriteValueSafe(section);
                writer.WriteValueSafe(key);
                writer.WriteValueSafe(entry.GetSerializedValue());
            }
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(message, to, writer);
        }

        void Received(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int count);
            for (var i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string section);
                reader.ReadValueSafe(out string key);
                reader.ReadValueSafe(out string value);
                if (shared.TryGetValue((section, key), out var entry)) entry.Receive(value);
            }
        }
    }

    // The host's value once it has come, the own one before that
    public sealed class SyncedEntry<T>
    {
        readonly ConfigEntry<T> entry;
        T host;
        bool fromHost;

        internal SyncedEntry(ConfigEntry<T> entry)
        {
            this.entry = entry;
            entry.SettingChanged += (_, _) =>
            {
                if (!fromHost) Changed?.Invoke();
            };
        }

        public T Value => fromHost ? host : entry.Value;
        public event Action Changed;

        internal void Receive(string text)
        {
            var before = Value;
            host = ConfigEntry<T>.Parse(text);
            fromHost = true;
            if (!Equals(before, host)) Changed?.Invoke();
        }
    }
}
