// Plain stand-in for the game's parsed VTML tag: its name and attributes.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public class VtmlTagToken
    {
        public string Name;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
    }
}
