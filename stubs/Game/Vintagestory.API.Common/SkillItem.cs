// Plain stand-in for the game's tool mode entry (name and code) shown in the tool mode dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class SkillItem
    {
        public AssetLocation Code;
        public string Name;
    }
}
