/*
 * Runs the bottom block of a canning press. It holds a lid in slot 0, a filled can in slot 1 and
 * the sealed output in slot 2. When a player interaction or an auto-press starts a press, a server
 * tick listener advances a 4 second timer and broadcasts progress packets. On completion it swaps
 * the inputs for a sealed can and parks in Holding until the next start request releases it back
 * to Idle. Clients receive the state through ApplyClientPressState and the saved pressState
 * attribute, then drive a sound and a renderer from it.
 */
using System;
using GardaRio.Inventory;
using GardaRio.Networking;
using GardaRio.Renderers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GardaRio.BlockEntities
{
    public class BlockEntityCanPress : BlockEntityContainer
    {
        /// <summary>
        /// Stored as an int in packets and tree attributes (Idle 0, Pressing 1, Holding 2), so the
        /// order of members matters to clients and to the top block's animation.
        /// </summary>
        private enum PressState { Idle, Pressing, Holding }

        private InventoryCanPress inv;
        private const float PressSeconds = 4f;
        private const float ProgressSendInterval = 0.1f;

        private PressState state = PressState.Idle;
        /// <summary>
        /// Set only while a press is timing; OnServerTick requires both this flag and state
        /// Pressing before it advances.
        /// </summary>
        private bool isPressing;
        /// <summary>
        /// Marks a press started by OnHandleAutoPress, which OnHandleInteractStop must not cancel
        /// when a player releases.
        /// </summary>
        private bool isAutoPressing;
        private float elapsed;
        private float progressSendAccum;
        /// <summary>
        /// Zero means no listener is registered; Initialize and the cleanup methods both test it to
        /// avoid double registration or a double unregister.
        /// </summary>
        private long tickListenerId;
        private ILoadedSound pressSound;
        private CanPressRenderer renderer;

        #region Properties

        public override InventoryBase Inventory => inv;
        public override string InventoryClassName => "canpress";

        // Client-side only: synced from server via packets
        public float ClientProgress { get; private set; }
        public bool IsPressingClient { get; private set; }
        
        /// <summary>
        /// Read every poll by the top block entity on the client to choose its animation.
        /// </summary>
        public int PressStateInt => (int)state;

        #endregion

        #region Setup

        /// <summary>
        /// May be reached from FromTreeAttributes before Initialize has run. It creates the
        /// inventory once under a placeholder id, and Initialize later renames it with
        /// LateInitialize once Pos is known.
        /// </summary>
        private void EnsureInventory(ICoreAPI api)
        {
            if (inv != null) return;

            inv = new InventoryCanPress("gardario:canpress-temp", api);
            inv.SlotModified += OnInvSlotModified;

            if (Pos != null)
                inv.Pos = Pos;
        }

        private void OnInvSlotModified(int slotId)
        {
            // Passes true for redraw only when running on the server; with no Api yet it passes
            // false.
            MarkDirty(Api?.Side == EnumAppSide.Server);
        }

        public override void Initialize(ICoreAPI api)
        {
            EnsureInventory(api);
            if (inv != null && Pos != null)
                inv.Pos = Pos;
            
            base.Initialize(api);
            
            if (inv != null && Pos != null)
            {
                // Gives the inventory a per-position id, e.g. a block at 10/64/-3 becomes
                // "canpress-10/64/-3".
                inv.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            }

            // Server-side tick listener
            if (api.Side == EnumAppSide.Server && tickListenerId == 0)
            {
                // Fires about every 50 ms, so a 4 second press takes roughly 80 ticks.
                tickListenerId = RegisterGameTickListener(OnServerTick, 50);
            }
            
            if (api.Side == EnumAppSide.Client)
            {
                var capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // DisposeOnFinish is false so the same sound object can be started again on
                    // each press. It is placed at the block centre and heard within 8 blocks.
                    pressSound = capi.World.LoadSound(new SoundParams()
                    {
                        Location = new AssetLocation("gardario", "sounds/blocks/canning-press"),
                        ShouldLoop = false,
                        Position = Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                        DisposeOnFinish = false,
                        Volume = 1f,
                        Range = 8
                    });

                    renderer = new CanPressRenderer(capi, Pos, Block);
                    capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque);
                }
            }
        }

        /// Called by packet from server to update client visuals.
        public void ApplyClientPressState(float progress, bool pressing, int pressState)
        {
            // Values from the packet are clamped, so an out-of-range pressState still maps to a
            // defined enum member (e.g. 5 becomes Holding).
            ClientProgress = GameMath.Clamp(progress, 0f, 1f);
            IsPressingClient = pressing;
            state = (PressState)GameMath.Clamp(pressState, 0, 2);

            if (pressSound != null) {
                if (pressing && !pressSound.IsPlaying) {
                    pressSound.Start();
                }
                else if (!pressing && pressSound.IsPlaying) {
                    pressSound.Stop();
                }
            }
        }

        #endregion

        #region Server-side Logic

        /// <summary>
        /// In Holding it always returns true regardless of slots, which lets a start request reach
        /// the release branch. Otherwise the output slot must be empty, slot 0 must hold
        /// gardario:canlid, and slot 1 must hold a gardario item whose path starts with can-filled.
        /// The byPlayer argument is not consulted, which is why auto-press can pass null.
        /// </summary>
        public bool CanStartPress(IPlayer byPlayer)
        {
            if (Api?.Side != EnumAppSide.Server) return false;
            if (inv == null) return false;

            if (state == PressState.Holding) return true;

            if (!inv[2].Empty) return false;

            if (inv[0].Empty) return false;
            if (inv[1].Empty) return false;

            var bodyCode = inv[0].Itemstack?.Collectible?.Code;
            var filledCode = inv[1].Itemstack?.Collectible?.Code;
            if (bodyCode == null || filledCode == null) return false;

            if (bodyCode.Domain != "gardario") return false;
            if (bodyCode.Path != "canlid") return false;

            if (filledCode.Domain != "gardario") return false;
            if (!filledCode.Path.StartsWith("can-filled")) return false;

            return true;
        }
        
        /// <summary>
        /// Acts as a toggle: Holding is released to Idle, a running press is left alone, and from
        /// Idle a press starts in auto mode.
        /// </summary>
        public void OnHandleAutoPress()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            if (inv == null) return;

            if (state == PressState.Holding)
            {
                state = PressState.Idle;
                isPressing = false;
                isAutoPressing = false;
                elapsed = 0f;
                progressSendAccum = 0f;
                ClientProgress = 0f;
                SendProgressToClients(0f, false, (int)state);
                
                // Force re-render even though state didn't change
                ForceInventorySync();
                return;
            }

            if (state == PressState.Pressing) return;

            if (!CanStartPress(null)) return;

            state = PressState.Pressing;
            isPressing = true;
            isAutoPressing = true;
            elapsed = 0f;
            progressSendAccum = 0f;
            ClientProgress = 0f;

            SendProgressToClients(0f, true, (int)state);
            
            // Force re-render even though state didn't change
            ForceInventorySync();
        }

        /// <summary>
        /// Same release-or-start logic as auto-press, but the press started here stays manual and
        /// stops if the player lets go.
        /// </summary>
        public void OnHandleInteractStart(IPlayer byPlayer)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            if (inv == null) return;

            if (state == PressState.Holding)
            {
                state = PressState.Idle;
                isPressing = false;
                elapsed = 0f;
                progressSendAccum = 0f;
                ClientProgress = 0f;

                SendProgressToClients(0f, false, (int)state);
                
                // Force re-render even though state didn't change
                ForceInventorySync();
                return;
            }

            if (!CanStartPress(byPlayer)) return;

            state = PressState.Pressing;
            isPressing = true;
            elapsed = 0f;
            progressSendAccum = 0f;
            ClientProgress = 0f;

            SendProgressToClients(0f, true, (int)state);
            
            // Force re-render even though state didn't change
            ForceInventorySync();
        }

        public bool OnHandleInteractStep(float secondsUsed)
        {
            // The client always keeps the interaction running; the server continues only while a
            // press is active, so reaching Holding ends the player's hold.
            if (Api?.Side != EnumAppSide.Server) return true;
            return state == PressState.Pressing;
        }

        public void OnHandleInteractStop(float secondsUsed)
        {
            if (Api?.Side != EnumAppSide.Server) return;

            // Only manual presses are cancelled; an auto press keeps running after release.
            if (state == PressState.Pressing && !isAutoPressing)
            {
                state = PressState.Idle;
                isPressing = false;
                elapsed = 0f;
                progressSendAccum = 0f;
                ClientProgress = 0f;

                SendProgressToClients(0f, false, (int)state);
                
                // Force re-render even though state didn't change
                ForceInventorySync();
            }
        }

        private void OnServerTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            if (!isPressing) return;
            if (state != PressState.Pressing) return;

            elapsed += dt;
            // Example: elapsed 2 s gives 2 / 4 = 0.5, which is the fraction the renderer receives.
            var progress = GameMath.Clamp(elapsed / PressSeconds, 0f, 1f);
            ClientProgress = progress;

            progressSendAccum += dt;
            // Limits packets to about one per 0.1 s; at 50 ms ticks that is roughly every second
            // tick.
            if (progressSendAccum >= ProgressSendInterval)
            {
                progressSendAccum = 0f;
                SendProgressToClients(progress, true, (int)state);
            }

            if (elapsed >= PressSeconds)
            {
                // The state moves to Holding whether or not sealing succeeded, so a failed seal
                // still needs a release before another press.
                TrySealCan();

                state = PressState.Holding;
                isPressing = false;
                isAutoPressing = false;
                elapsed = 0f;
                progressSendAccum = 0f;
                ClientProgress = 0f;

                SendProgressToClients(0f, false, (int)state);
                
                // Force re-render even though state didn't change
                // This ensures the bottom shell model updates to match the sealed can in slot 2
                ForceInventorySync();
            }
        }

        /// <summary>
        /// Re-checks the slots because contents may have changed during the press. It then builds
        /// the sealed item by swapping the can-filled prefix for can-sealed.
        /// </summary>
        private bool TrySealCan()
        {
            if (inv == null || Api == null) return false;
            if (!inv[2].Empty) return false;
            if (inv[0].Empty || inv[1].Empty) return false;

            var bodyStack = inv[0].Itemstack;
            var filledStack = inv[1].Itemstack;
            if (bodyStack == null || filledStack == null) return false;

            var filledCode = filledStack.Collectible.Code.Path;
            // Example: can-filled-xyz gives suffix -xyz and looks up gardario:can-sealed-xyz; a
            // path of exactly can-filled gives an empty suffix and can-sealed.
            var suffix = filledCode.Length > "can-filled".Length ? filledCode.Substring("can-filled".Length) : "";

            var sealedItem = Api.World.GetItem(new AssetLocation("gardario", "can-sealed" + suffix));
            if (sealedItem == null) return false;

            var outputStack = new ItemStack(sealedItem, 1);
            if (filledStack.Attributes != null)
            {
                outputStack.Attributes = filledStack.Attributes.Clone();
            }
            else
            {
                outputStack.Attributes = new TreeAttribute();
            }
            // The copied attributes keep the filled can's data except its transition state, so the
            // sealed can does not inherit that progress.
            outputStack.Attributes.RemoveAttribute("transitionstate");

            // One lid and one filled can are consumed per seal; any extra items stay in their
            // slots.
            inv[0].TakeOut(1); inv[0].MarkDirty();
            inv[1].TakeOut(1); inv[1].MarkDirty();
            inv[2].Itemstack = outputStack; inv[2].MarkDirty();

            return true;
        }

        #endregion

        #region Network Sync

        private void SendProgressToClients(float progress, bool pressing, int pressState)
        {
            if (Api == null || Pos == null) return;
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            var packet = new CanPressProgressPacket
            {
                X = Pos.X,
                Y = Pos.Y,
                Z = Pos.Z,
                Progress = GameMath.Clamp(progress, 0f, 1f),
                IsPressing = pressing,
                PressState = pressState
            };

            // Sent only to players within 24 blocks of the press.
            NetworkBroadcastHelper.SendToNearbyPlayers(sapi, Pos, packet, 24f);
        }

        /// <summary>
        /// Force inventory sync and dirty marking to ensure client gets updated inventory state.
        /// This is used when state changes but inventory slot doesn't change.
        /// </summary>
        private void ForceInventorySync()
        {
            if (Api == null || Pos == null) return;
            if (Api.Side != EnumAppSide.Server) return;

            MarkDirty(true);
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        }

        #endregion

        #region Serialization

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Persisting the state here also carries it to clients, whose FromTreeAttributes
            // restores it even without a packet.
            tree.SetInt("pressState", (int)state);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // The inventory must exist before base deserialization fills its slots.
            EnsureInventory(worldAccessForResolve.Api);
            base.FromTreeAttributes(tree, worldAccessForResolve);
            state = (PressState)tree.GetInt("pressState", (int)PressState.Idle);

            // Progress and the pressing flag are not stored, so they reset after a load and wait
            // for the next packet.
            ClientProgress = 0f;
            IsPressingClient = false;
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Both teardown paths release the sound, renderer, tick listener and slot handler so a
            // removed or unloaded press leaves nothing registered.
            pressSound?.Stop();
            pressSound?.Dispose();
            pressSound = null;
            
            var capi = Api as ICoreClientAPI;
            if (capi != null) {
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            }
            renderer?.Dispose();
            renderer = null;
            
            if (tickListenerId != 0)
            {
                UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            if (inv != null)
            {
                inv.SlotModified -= OnInvSlotModified;
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            pressSound?.Stop();
            pressSound?.Dispose();
            pressSound = null;
            
            if (tickListenerId != 0)
            {
                UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            if (inv != null)
            {
                inv.SlotModified -= OnInvSlotModified;
            }
            var capi = Api as ICoreClientAPI;
            if (capi != null) {
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            }
            renderer?.Dispose();
            renderer = null;
        }
        #endregion
    }
}
