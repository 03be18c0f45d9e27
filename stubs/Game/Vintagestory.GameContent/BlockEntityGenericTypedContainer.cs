// Plain stand-in for the game's typed container block entity (chests): its type, its slots and the angle its mesh is turned by.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(16, "chest-0", null);
        public string type = "normal-generic";
        public float MeshAngle;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";
    }
}
