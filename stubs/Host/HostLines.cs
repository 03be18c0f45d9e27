// The host's typed lines: commands, placing, looking, holding, using, breaking, waiting and the
// printouts (see README).
using System;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace ModsHost
{
    public partial class HostSession
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Carries out one typed line; prints what comes back.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Safe(() =>
            {
                if (line[0] == '/' || line[0] == '.') RunCommand(line[0] == '/' ? Sapi : Capi, line.Substring(1));
                else if (!Verb(w[0].ToLowerInvariant(), w.Skip(1).ToArray())) Out("Unknown line: " + line);
            }, line);
            Pump();
        }

        /// <summary>A verb of the host; the parts' jobs may add more in other partial files.</summary>
        protected virtual bool Verb(string verb, string[] a)
        {
            switch (verb)
            {
                case "place": Place(a[0], new BlockPos(I(a[1]), I(a[2]), I(a[3]))); return true;
                case "look": Look(new BlockPos(I(a[0]), I(a[1]), I(a[2])), a.Length > 3 ? BlockFacing.FromCode(a[3]) : BlockFacing.UP); return true;
                case "hold": Hold(a[0], a.Length > 1 ? I(a[1]) : 1); return true;
                case "use": Use(a.Length > 0 ? F(a[0]) : 0); return true;
                case "break": Break(); return true;
                case "sneak": ServerPlayer.Entity.Controls.Sneak = ClientPlayer.Entity.Controls.Sneak = a[0] == "on"; Out("Sneak " + a[0]); return true;
                case "sit": ServerPlayer.Entity.Controls.FloorSitting = ClientPlayer.Entity.Controls.FloorSitting = a[0] == "on"; Out("Sit " + a[0]); return true;
                case "tp": foreach (var e in new[] { ServerPlayer.Entity, ClientPlayer.Entity }) e.Pos.SetPos(F(a[0]), F(a[1]), F(a[2])); Out($"Teleported to {a[0]} {a[1]} {a[2]}"); return true;
                case "wait": Advance(F(a[0])); Out($"Waited {a[0]} s"); return true;
                case "info": Info(); return true;
                case "inv": Inv(); return true;
                case "save": Save(); return true;
                case "offhand": Offhand(a[0], a.Length > 1 ? I(a[1]) : 1); return true;
                case "drop": Drop(); return true;
                case "kill": case "fall": case "translocate": case "lightning": case "storm": case "structure": WorldEvent(verb, a); return true;
                case "tooltip": Tooltip(); return true;
                case "pickup": Pickup(a[0], a.Length > 1 ? I(a[1]) : 1); return true;
                case "craft": Craft(a[0]); return true;
                case "damage": Damage(I(a[0])); return true;
                case "key": Key(a[0]); return true;
                case "gui": if (a.Length > 0) GuiSlot(a); else Gui(); return true;
                case "click": Click(string.Join(' ', a)); return true;
                case "rain": Rain(F(a[0])); return true;
                case "climate": SetClimate(a); return true;
                case "wear": Wear(a[0], a.Length > 1 ? F(a[1]) : 1); return true;
                case "chisel": Chisel(a); return true;
                case "wheel": Wheel(I(a[0])); return true;
                case "jump": Jump(); return true;
                case "steer": Steer(a[0]); return true;
                case "watched": Out(a[0] + ": " + (ServerPlayer.Entity.WatchedAttributes[a[0]]?.ToString() ?? "(none)")); return true;
                default: return false;
            }
        }

        void RunCommand(CoreApiBase api, string text)
        {
            var parts = text.Split(' ', 2);
            var args = new TextCommandCallingArgs
            {
                Command = parts[0],
                RawArgs = new CmdArgs(parts.Length > 1 ? parts[1] : ""),
                Caller = new Caller
                {
                    Type = EnumCallerType.Player,
                    Player = api == Sapi ? ServerPlayer : ClientPlayer,
                    Entity = api == Sapi ? ServerPlayer.Entity : ClientPlayer.Entity,
                    Pos = (api == Sapi ? ServerPlayer.Entity : ClientPlayer.Entity).Pos.XYZ,
                },
            };
            api.Commands.Execute(parts[0], args, r =>
            {
                if (r.Status == EnumCommandStatus.Deferred) return;
                var msg = r.StatusMessage ?? "";
                Out(r.Status == EnumCommandStatus.Success ? msg : $"{r.Status}: {msg}");
            });
        }

        CollectibleObject Find(GameWorldBase world, string code)
        {
            var loc = new AssetLocation(code);
            return world.GetCollectibleObject(loc) ?? (code.Contains(':') ? null : world.Collectibles.FirstOrDefault(c => c.Code.Path == code));
        }

        void Place(string code, BlockPos pos)
        {
            // "held" places the stack in the active hotbar slot itself, as the game does, and takes one from it.
            var held = code == "held" ? PlayerState.Inventory.ActiveHotbarSlot : null;
            if ((held != null ? held.Itemstack?.Block : Find(Sapi.server, code)) is not Block block) { Out("No such block: " + code); return; }
            // The face is always the top and the hit the top's centre, unlike the game, where both
            // come from where the player aims.
            var sel = new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5), Block = block, DidOffset = true };
            string failure = null;
            if (ServerEvents.TestBlockAccess(ServerPlayer, sel, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) { Out("Could not place " + block.Code + ": access denied"); return; }
            int oldBlockId = Sapi.server.Accessor.GetBlock(pos).Id;
            var stack = held != null ? held.Itemstack.Clone() : new ItemStack(block);
            stack.StackSize = 1;
            bool ok = block.TryPlaceBlock(Sapi.server, ServerPlayer, stack, sel, ref failure);
            if (ok) ServerEvents.TriggerDidPlaceBlock(ServerPlayer, oldBlockId, sel, stack);
            if (ok && held != null) { held.TakeOut(1); held.MarkDirty(); }
            Out(ok ? $"Placed {block.Code} at {pos}" : $"Could not place {block.Code}: {failure}");
        }

        /// <summary>Aims at the block's face (the top unless named); the hit is that face's centre.</summary>
        void Look(BlockPos pos, BlockFacing face)
        {
            var block = Sapi.server.Accessor.GetBlock(pos);
            var n = face.Normalf;
            // The selection is set directly, with no raycast or reach check, unlike the game,
            // which picks the block the view ray hits within picking range.
            PlayerState.BlockSelection = block.Id == 0 ? null : new BlockSelection { Position = pos, Face = face, HitPosition = new Vec3d(0.5 + n.X / 2, 0.5 + n.Y / 2, 0.5 + n.Z / 2), Block = block };
            if (block.Id == 0 && LookAtShip(pos) is BlockSelection onShip) { PlayerState.BlockSelection = onShip; Out($"Looking at {onShip.Block.Code} at {onShip.Position} on a ship"); pos = null; }
            // The client's view turns to the block's centre (pitch and yaw as the mouse gives them).
            var d = (pos ?? PlayerState.BlockSelection.Position).ToVec3d_Center().Sub(ClientPlayer.Entity.CameraPos).Normalize();
            Capi.Platform.MousePitch = (float)-Math.Asin(d.Y);
            Capi.Platform.MouseYaw = (float)Math.Atan2(-d.X, -d.Z);
            // The player entity turns with it on both sides (its view vector is the mouse's).
            foreach (var e in new[] { ServerPlayer.Entity, ClientPlayer.Entity }) { e.Pos.Yaw = Capi.Platform.MouseYaw; e.Pos.Pitch = Capi.Platform.MousePitch; }
            if (pos != null) Out(block.Id == 0 ? $"Looking at air at {pos}" : $"Looking at {block.Code} at {pos}");
        }

        /// <summary>Puts count of the named collectible into a slot (empties it for an unknown name).</summary>
        CollectibleObject Fill(ItemSlot slot, string code, int count)
        {
            var c = Find(Sapi.server, code);
            slot.Itemstack = c == null ? null : new ItemStack(c, count);
            slot.MarkDirty();
            return c;
        }

        void Hold(string code, int count)
        {
            var c = Fill(PlayerState.Inventory.ActiveHotbarSlot, code, count);
            Out(c == null ? (code == "nothing" ? "Holding nothing" : "No such collectible: " + code) : $"Holding {count}x {c.Code}");
        }

        BlockSelection SelFor(GameWorldBase world)
        {
            var s = PlayerState.BlockSelection;
            if (s == null) return null;
            var c = s.Clone(); c.Block = world.Accessor.GetBlock(s.Position); return c;
        }

        void Use(float seconds)
        {
            var sSel = SelFor(Sapi.server);
            var cSel = SelFor(Capi.client);
            var slot = PlayerState.Inventory.ActiveHotbarSlot;
            bool blockUse = false;
            if (sSel != null && sSel.Block.Id != 0)
            {
                bool c = cSel.Block.OnBlockInteractStart(Capi.client, ClientPlayer, cSel);
                bool s = sSel.Block.OnBlockInteractStart(Sapi.server, ServerPlayer, sSel);
                Pump();
                blockUse = c || s;
            }
            if (blockUse)
            {
                float t = 0; bool cs = true, ss = true;
                while (t < seconds && (cs || ss))
                {
                    Step(); t += StepMs / 1000f;
                    var cStep = SelFor(Capi.client); var sStep = SelFor(Sapi.server);
                    if (cs) cs = cStep?.Block.OnBlockInteractStep(t, Capi.client, ClientPlayer, cStep) ?? false;
                    if (ss) ss = sStep?.Block.OnBlockInteractStep(t, Sapi.server, ServerPlayer, sStep) ?? false;
                }
                var cEnd = SelFor(Capi.client);
                cEnd?.Block.OnBlockInteractStop(t, Capi.client, ClientPlayer, cEnd);
                var sEnd = SelFor(Sapi.server);
                sEnd?.Block.OnBlockInteractStop(t, Sapi.server, ServerPlayer, sEnd);
                Out($"Used {sSel.Block.Code} for {t:0.#} s");
                return;
            }
            if (slot.Empty) { Out("Nothing to use"); return; }
            var hc = EnumHandHandling.NotHandled; var hs = EnumHandHandling.NotHandled;
            var coll = slot.Itemstack.Collectible;
            // The client runs the client's own copy of the collectible (its api is the client's).
            ClientColl(slot).OnHeldInteractStart(slot, ClientPlayer.Entity, cSel, null, true, ref hc);
            if (!slot.Empty) slot.Itemstack.Collectible.OnHeldInteractStart(slot, ServerPlayer.Entity, sSel, null, true, ref hs);
            Pump();
            if (hc == EnumHandHandling.NotHandled && hs == EnumHandHandling.NotHandled) { Out($"{coll.Code} does nothing here"); return; }
            float secondsUsed = 0; bool clientHolding = true, serverHolding = true;
            while (secondsUsed < seconds && (clientHolding || serverHolding))
            {
                Step(); secondsUsed += StepMs / 1000f;
                if (slot.Empty) break;
                if (clientHolding) clientHolding = ClientColl(slot).OnHeldInteractStep(secondsUsed, slot, ClientPlayer.Entity, SelFor(Capi.client), null);
                if (serverHolding && !slot.Empty) serverHolding = slot.Itemstack.Collectible.OnHeldInteractStep(secondsUsed, slot, ServerPlayer.Entity, SelFor(Sapi.server), null);
            }
            if (!slot.Empty) ClientColl(slot).OnHeldInteractStop(secondsUsed, slot, ClientPlayer.Entity, SelFor(Capi.client), null);
            if (!slot.Empty) slot.Itemstack.Collectible.OnHeldInteractStop(secondsUsed, slot, ServerPlayer.Entity, SelFor(Sapi.server), null);
            Out($"Used {coll.Code} for {secondsUsed:0.#} s");
        }

        CollectibleObject ClientColl(ItemSlot slot) => Capi.client.GetCollectibleObject(slot.Itemstack.Collectible.Code) ?? slot.Itemstack.Collectible;

        void Break()
        {
            // The block goes at once, unlike the game, where breaking takes time set by the
            // block's resistance and the tool.
            var sel = SelFor(Sapi.server);
            if (sel == null || sel.Block.Id == 0) { Out("Nothing to break"); return; }
            if (ServerEvents.TestBlockAccess(ServerPlayer, sel, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) { Out("Could not break " + sel.Block.Code + ": access denied"); return; }
            float dropMul = 1; var handling = EnumHandling.PassThrough;
            ServerEvents.TriggerBreakBlock(ServerPlayer, sel, ref dropMul, ref handling);
            if (handling != EnumHandling.PreventDefault) sel.Block.OnBlockBroken(Sapi.server, sel.Position, ServerPlayer, dropMul);
            ServerEvents.TriggerDidBreakBlock(ServerPlayer, sel.Block.Id, sel);
            Out($"Broke {sel.Block.Code} at {sel.Position}");
            PlayerState.BlockSelection = null;
        }

        void Info()
        {
            var sel = SelFor(Capi.client);
            if (sel == null) { Out("Not looking at a block"); return; }
            Out(sel.Block.GetPlacedBlockName(Capi.client, sel.Position));
            Out(sel.Block.GetPlacedBlockInfo(Capi.client, sel.Position, ClientPlayer));
        }

        void Inv()
        {
            var m = PlayerState.Inventory;
            for (int i = 0; i < m.Hotbar.Count; i++) if (!m.Hotbar[i].Empty) Out($"hotbar {i}{(i == m.ActiveSlot ? "*" : "")}: {m.Hotbar[i].Itemstack}");
            for (int i = 0; i < m.Backpack.Count; i++) if (!m.Backpack[i].Empty) Out($"backpack {i}: {m.Backpack[i].Itemstack}");
            for (int i = 0; i < m.Character.Count; i++) if (!m.Character[i].Empty) Out($"character {i}: {m.Character[i].Itemstack}");
        }

        void Save()
        {
            ServerEvents.TriggerGameWorldSave();
            Universe.WriteSaveData();
            Out("Saved: " + string.Join(", ", Universe.SaveData.Keys.OrderBy(k => k)));
        }
    }
}
