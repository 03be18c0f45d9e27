// Plain stand-in for the game's beehive (skep) block entity: the hive state it keeps and its scan for empty skeps.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityBeehive : BlockEntity
    {
        private double cooldownUntilTotalHours, lastCheckedAtTotalHours, harvestableAtTotalHours, beginPopStartTotalHours;
        private int scanIteration, quantityNearbyFlowers, quantityNearbyHives, hivePopSize;
        private float activityLevel, roomness, popHiveAfterHours;
        private bool isWildHive;
        private List<BlockPos> emptySkeps = new List<BlockPos>();
        private BlockPos skepToPop;
        public bool Harvestable;
        protected void OnScanForEmptySkep(float dt) { scanIteration++; }
    }
}
