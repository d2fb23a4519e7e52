using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// The settings that the server sets for everyone. A client takes the server's values of these
    /// entries while it is connected, without writing them to its own file, and has its own back
    /// once it is not. The server hands them over in the version handshake, and again to its
    /// validated peers when one of them changes.
    /// </summary>
    public sealed class SyncedConfig
    {
        /// <summary>The RPC that carries the settings after the handshake.</summary>
        internal const string RpcMethod = "Config";

        // Seconds between two looks at the values in Tick.
        private const float CheckInterval = 1f;

        private readonly ModInfo _mod;
        private readonly ConfigFile _config;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // This player's own values, kept while the server's apply.
        private readonly Dictionary<ConfigEntryBase, string> _own = new Dictionary<ConfigEntryBase, string>();
        private string _lastSeen;
        private float _nextCheck;

        public SyncedConfig(ModInfo mod, ConfigFile config)
        {
            _mod = mod;
            _config = config;
        }

        /// <summary>Binds an entry of the settings file as one that the server sets.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = _config.Bind(section, key, defaultValue, description);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>The count, then each entry's section.key and value.</summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(_entries.Count);
            foreach (ConfigEntryBase entry in _entries)
            {
                pkg.Write(entry.Definition.ToString());
                pkg.Write(entry.GetSerializedValue());
            }
        }

        /// <summary>The server's values. An entry that this machine does not bind is skipped.</summary>
        internal void Read(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                ConfigEntryBase entry = _entries.Find(e => e.Definition.ToString() == key);
                if (entry == null) continue;
                if (!_own.ContainsKey(entry)) _own[entry] = entry.GetSerializedValue();
                SetUnsaved(entry, value);
            }
            Log.Debug("Took the server's settings.");
        }

        /// <summary>
        /// On the server, sends the values to the validated peers when one of them changed since the
        /// last look; on a machine that is not connected to a server, puts its own values back.
        /// </summary>
        public void Tick(float now)
        {
            if (now < _nextCheck) return;
            _nextCheck = now + CheckInterval;

            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
            {
                if (net == null || net.GetServerPeer() == null) RestoreOwn();
                return;
            }

            string seen = Snapshot();
            // The first look only takes note: the handshake has handed over the values so far.
            if (_lastSeen != null && seen != _lastSeen)
            {
                var pkg = new ZPackage();
                Write(pkg);
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (VersionHandshake.IsValidated(peer.m_rpc)) peer.m_rpc.Invoke(_mod.RpcName(RpcMethod), pkg);
                }
                Log.Debug("Sent the changed settings to the validated peers.");
            }
            _lastSeen = seen;
        }

        private string Snapshot()
        {
            var sb = new StringBuilder();
            foreach (ConfigEntryBase entry in _entries) sb.Append(entry.GetSerializedValue()).Append('\n');
            return sb.ToString();
        }

        private void RestoreOwn()
        {
            if (_own.Count == 0) return;
            foreach (KeyValuePair<ConfigEntryBase, string> kv in _own) SetUnsaved(kv.Key, kv.Value);
            _own.Clear();
            Log.Debug("This player's own settings apply again.");
        }

        // The server's values are not written to this player's file.
        private void SetUnsaved(ConfigEntryBase entry, string value)
        {
            bool save = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            try { entry.SetSerializedValue(value); }
            finally { _config.SaveOnConfigSet = save; }
        }
    }
}
