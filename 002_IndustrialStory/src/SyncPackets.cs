using ProtoBuf;

namespace IndustrialStory
{
    /// <summary>The apparatus recipe files (domain and JSON text of each) the server sends a joining player.</summary>
    [ProtoContract]
    public class ApparatusRecipeSyncPacket
    {
        [ProtoMember(1)] public string[] Domains;
        [ProtoMember(2)] public string[] Jsons;
    }

    /// <summary>The crucible alloy recipe files' JSON text the server sends a joining player.</summary>
    [ProtoContract]
    public class CrucibleAlloySyncPacket
    {
        [ProtoMember(1)] public string[] Jsons;
    }
}
