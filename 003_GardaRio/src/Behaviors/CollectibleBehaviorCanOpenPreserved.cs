/*
 * Lets a player turn a held gardario can-preserved stack into the matching can-opened block by
 * sneaking and holding interact for three seconds with a canopener that still has durability in
 * the left hand. The start and step handlers check sneak, the preserved can and the opener; stop
 * re-checks the can and the opener. When those checks fail, each handler falls back to the base
 * behavior. On the client, start loads a looping sound into the shared openingSound field, and
 * stop, cancel and unload stop and dispose it. On the server, stop builds the new stack from a
 * clone of the old attributes, drops the sealed flag, divides stored transition hours by the
 * configured preserved multiplier, resets content timestamps, then takes one durability from the
 * opener.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using GardaRio.Config;

namespace GardaRio.Behaviors
{
    /// <summary>
    /// Sneak-RMB opens a preserved (pressure-locked / jarred) can using a held can opener
    /// in the offhand — reverses the Unseal step, yielding the base "can-opened" block and
    /// un-boosting its shelf life. The client plays the looping sound during the hold;
    /// the actual swap + attribute work happens on the server after the 3s hold.
    /// This behavior is scoped to preserved cans only.
    /// </summary>
    public class CollectibleBehaviorCanOpenPreserved : CollectibleBehavior
    {
        /// <summary>
        /// Hold duration in seconds: step keeps the interaction going while under it, and stop
        /// requires at least this minus 0.05 s.
        /// </summary>
        private const float OpenSeconds = 3f;
        private static readonly AssetLocation OpenLoopSound = new AssetLocation("gardario:sounds/item/canopen");

        /// <summary>
        /// Captured in OnLoaded; stop returns early while it is null, and start casts it to the
        /// client API to load the sound.
        /// </summary>
        private ICoreAPI api;
        /// <summary>
        /// Holds one looping sound per behavior instance; every path stops and disposes it before
        /// clearing it, so a replaced handle is not left playing.
        /// </summary>
        private ILoadedSound openingSound;

        public CollectibleBehaviorCanOpenPreserved(CollectibleObject collObj) : base(collObj)
        {
        }

        public override void OnLoaded(ICoreAPI api)
        {
            this.api = api;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            openingSound?.Stop();
            openingSound?.Dispose();
            openingSound = null;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            if (byEntity?.Controls == null || !byEntity.Controls.Sneak || !IsPreservedCan(slot) || !HasCanOpenerOffhand(byEntity))
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling, ref handling);
                return;
            }

            // Claiming the event here keeps later behaviors and the default hand action from also
            // running during the hold.
            handling = EnumHandling.PreventSubsequent;
            handHandling = EnumHandHandling.PreventDefault;

            if (firstEvent && byEntity.World.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // Clears any sound left from an earlier hold before loading a new one, because
                    // the loop is set not to dispose itself.
                    openingSound?.Stop();
                    openingSound?.Dispose();
                    openingSound = null;
                    openingSound = capi.World.LoadSound(new SoundParams()
                    {
                        Location = OpenLoopSound,
                        ShouldLoop = true,
                        Position = byEntity.Pos.XYZ.Add(0, 1.5, 0).ToVec3f(),
                        DisposeOnFinish = false,
                        Volume = 0.5f,
                        Range = 8f
                    });
                    openingSound?.Start();
                }
            }
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            if (byEntity?.Controls == null || !byEntity.Controls.Sneak || !IsPreservedCan(slot) || !HasCanOpenerOffhand(byEntity))
            {
                return base.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref handling);
            }

            handling = EnumHandling.PreventSubsequent;
            // Returning true keeps the hold going; once secondsUsed reaches 3 it returns false,
            // which ends the interaction.
            return secondsUsed < OpenSeconds;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            openingSound?.Stop();
            openingSound?.Dispose();
            openingSound = null;

            if (byEntity?.Controls == null || !IsPreservedCan(slot) || !HasCanOpenerOffhand(byEntity))
            {
                base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref handling);
                return;
            }

            handling = EnumHandling.PreventSubsequent;

            // The 0.05 s slack lets a hold that ended at, say, 2.97 s still count, since step
            // stops exactly at 3.
            if (secondsUsed < OpenSeconds - 0.05f) return;
            // Only the server swaps the stack; the client returns here after its sound was stopped
            // above.
            if (byEntity.World.Side == EnumAppSide.Client) return;

            ItemStack stack = slot.Itemstack;
            if (stack?.Collectible?.Code == null || api == null) return;

            string itemName = stack.Collectible.Code.Path;
            // Keeps whatever follows the prefix, so can-preserved-meat yields -meat and looks up
            // gardario:can-opened-meat; a bare can-preserved maps to can-opened.
            string contentCode = itemName.Length > "can-preserved".Length ? itemName.Substring("can-preserved".Length) : "";
            Block openBlock = api.World.GetBlock(new AssetLocation("gardario", "can-opened" + contentCode));
            // Without a matching opened block nothing changes and the opener takes no damage.
            if (openBlock == null) return;

            ItemStack newStack = new ItemStack(openBlock, 1);

            TreeAttribute origAttr = stack.Attributes as TreeAttribute;
            if (origAttr != null)
            {
                // The clone carries contents and transition state over while the edits below leave
                // the old stack's tree untouched.
                newStack.Attributes = (ITreeAttribute)origAttr.Clone();
            }

            if (newStack.Attributes != null)
            {
                newStack.Attributes.RemoveAttribute("sealed");
            }

            // Undoes the shelf-life boost. With a multiplier of 2, freshHours 480 becomes 240 and
            // transitionedHours 100 becomes 50, so the ratio of transitioned to transition hours
            // stays the same. Values of 1 or less leave every hour value as it is.
            float multiplier = ModSystemCannedGoodsConfig.PreservedMultiplier;
            if (multiplier > 1.0f)
            {
                ITreeAttribute ts = newStack.Attributes?["transitionstate"] as ITreeAttribute;
                if (ts != null)
                {
                    FloatArrayAttribute freshArr = ts["freshHours"] as FloatArrayAttribute;
                    if (freshArr != null && freshArr.value != null) { for (int i = 0; i < freshArr.value.Length; i++) freshArr.value[i] /= multiplier; }
                    FloatArrayAttribute transArr = ts["transitionHours"] as FloatArrayAttribute;
                    if (transArr != null && transArr.value != null) { for (int i = 0; i < transArr.value.Length; i++) transArr.value[i] /= multiplier; }
                    FloatArrayAttribute transitionedArr = ts["transitionedHours"] as FloatArrayAttribute;
                    if (transitionedArr != null && transitionedArr.value != null) { for (int i = 0; i < transitionedArr.value.Length; i++) transitionedArr.value[i] /= multiplier; }
                    ts.SetDouble("lastUpdatedTotalHours", byEntity.World.Calendar.TotalHours);
                }
            }

            TreeAttribute contentsTree = newStack.Attributes?["contents"] as TreeAttribute;
            if (contentsTree != null)
            {
                // Each stored content stack gets its creation and update times set to the current
                // hour; entries that are not item stacks or lack transition state are skipped.
                foreach (string key in contentsTree.Keys)
                {
                    ItemstackAttribute slotAttr = contentsTree[key] as ItemstackAttribute;
                    if (slotAttr?.value == null) continue;
                    ITreeAttribute slotTs = slotAttr.value.Attributes?["transitionstate"] as ITreeAttribute;
                    if (slotTs == null) continue;
                    slotTs.SetDouble("createdTotalHours", byEntity.World.Calendar.TotalHours);
                    slotTs.SetDouble("lastUpdatedTotalHours", byEntity.World.Calendar.TotalHours);
                }
            }

            // Damage is applied before the slot swap; DamageOffhandOpener acts only when the
            // entity is a player.
            DamageOffhandOpener(byEntity, 1);

            // Replaces the whole held stack with one opened can, since newStack was built with
            // quantity 1.
            slot.Itemstack = newStack;
            slot.MarkDirty();
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handled)
        {
            openingSound?.Stop();
            openingSound?.Dispose();
            openingSound = null;
            // Only tears down the sound; PassThrough leaves the cancel outcome to the base
            // handling.
            handled = EnumHandling.PassThrough;
            return false;
        }

        private static bool IsPreservedCan(ItemSlot slot)
        {
            AssetLocation code = slot?.Itemstack?.Collectible?.Code;
            if (code == null) return false;
            // Prefix match, so any gardario code starting with can-preserved qualifies, including
            // variants with a content suffix.
            return code.Domain == "gardario" && code.Path.StartsWith("can-preserved");
        }

        private static bool HasCanOpenerOffhand(EntityAgent byEntity)
        {
            ItemSlot offhand = byEntity.LeftHandItemSlot;
            AssetLocation code = offhand?.Itemstack?.Collectible?.Code;
            if (code == null) return false;
            if (code.Domain != "gardario" || code.Path != "canopener") return false;
            // An opener with no durability left counts as absent, so the interaction falls back to
            // base behavior.
            return offhand.Itemstack.Collectible.GetRemainingDurability(offhand.Itemstack) > 0;
        }

        private static void DamageOffhandOpener(EntityAgent byEntity, int durabilityLoss)
        {
            // Zero or negative loss is ignored, and non-players or an empty offhand slot also
            // return without change.
            if (durabilityLoss <= 0) return;
            EntityPlayer player = byEntity as EntityPlayer;
            if (player == null) return;
            ItemSlot offhand = player.LeftHandItemSlot;
            if (offhand?.Itemstack == null) return;
            offhand.Itemstack.Collectible?.DamageItem(byEntity.World, byEntity, offhand, durabilityLoss, true);
            // Marking the offhand slot dirty flags the lowered durability for sync.
            offhand.MarkDirty();
        }
    }
}
