/*
 * Base for beacon behaviors: it casts the owning block entity to the beacon type and keeps a
 * one-second tick listener in step with a run flag.
 */
using System;
using Vintagestory.API.Common;

namespace Seamarks.Beacon;

public abstract class BEBehaviorBeacon : BlockEntityBehavior
{
    protected BEBehaviorBeacon(BlockEntity blockentity) : base(blockentity) { }

    protected BlockEntityBeacon Beacon => (BlockEntityBeacon)Blockentity;

    protected void ReconcileListener(ref long id, bool shouldRun, Action<float> callback)
    {
        if (shouldRun && id == 0)
        {
            id = Blockentity.RegisterGameTickListener(callback, 1000);
        }
        else if (!shouldRun && id != 0)
        {
            Blockentity.UnregisterGameTickListener(id);
            // Resetting to zero lets a later call with shouldRun true register a new listener.
            id = 0;
        }
    }
}
