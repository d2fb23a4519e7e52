using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// An optional version check. On a new connection each side sends its plug-in version, and the
    /// server its synced settings with it. The server marks a peer whose version matches as
    /// validated. A peer without the plug-in, or with another version, still joins; it is only not
    /// validated.
    /// </summary>
    public static class VersionHandshake
    {
        private static ModInfo _mod;
        private static SyncedConfig _synced;

        // Tied to each connection's RPC, so a mark goes with its connection.
        private static readonly ConditionalWeakTable<ZRpc, string> Validated = new ConditionalWeakTable<ZRpc, string>();

        public static Type[] PatchClasses { get { return new[] { typeof(NewConnection) }; } }

        public static void InitOptional(ModInfo mod, SyncedConfig synced)
        {
            _mod = mod;
            _synced = synced;
        }

        public static bool IsValidated(ZRpc rpc)
        {
            string version;
            return rpc != null && Validated.TryGetValue(rpc, out version);
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnection
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                peer.m_rpc.Register<ZPackage>(_mod.RpcName("Version"), RPC_Version);
                peer.m_rpc.Register<ZPackage>(_mod.RpcName(SyncedConfig.RpcMethod), RPC_Config);
                var pkg = new ZPackage();
                pkg.Write(_mod.Version);
                if (__instance.IsServer()) _synced.Write(pkg);
                peer.m_rpc.Invoke(_mod.RpcName("Version"), pkg);
            }
        }

        private static void RPC_Version(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            string version = pkg.ReadString();
            if (net.IsServer())
            {
                if (version != _mod.Version)
                {
                    Log.Warning("A peer has " + _mod.Name + " " + version + ", not " + _mod.Version
                        + "; it is not validated.");
                    return;
                }
                if (!IsValidated(rpc)) Validated.Add(rpc, version);
                Log.Debug("A peer with " + _mod.Name + " " + version + " is validated.");
                return;
            }
            if (version != _mod.Version)
            {
                Log.Warning("The server has " + _mod.Name + " " + version + ", this machine " + _mod.Version + ".");
            }
            _synced.Read(pkg);
        }

        private static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) _synced.Read(pkg);
        }
    }
}
