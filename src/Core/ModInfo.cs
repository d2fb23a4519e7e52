namespace PeldeBex.Core
{
    /// <summary>
    /// Who a plug-in is. Its RPC names and ZDO keys carry its id, so they cannot clash with
    /// another plug-in's.
    /// </summary>
    public sealed class ModInfo
    {
        public ModInfo(string id, string name, string version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; }

        public string RpcName(string name) { return Id + "." + name; }

        public string ZdoKey(string name) { return Id + "." + name; }
    }
}
