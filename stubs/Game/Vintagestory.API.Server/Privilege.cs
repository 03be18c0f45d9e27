// Plain stand-in for the game's privilege codes.
namespace Vintagestory.API.Server
{
    /// <summary>
    /// Holds only some of the game's privilege codes.
    /// </summary>
    public static class Privilege
    {
        public const string chat = "chat";
        public const string controlserver = "controlserver";
        public const string gamemode = "gamemode";
        public const string give = "give";
        public const string root = "root";
        public const string build = "build";
        public const string useblock = "useblock";
        public const string commandplayer = "commandplayer";
        public const string tp = "tp";
        public const string worldedit = "worldedit";
        public const string time = "time";
    }
}
