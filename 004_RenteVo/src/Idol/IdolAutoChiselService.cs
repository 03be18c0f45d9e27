/*
 * Carries out a server-checked "auto-chisel": it replaces a chisel block's voxels with a
 * template's canonical shape for a target tier. The client sends only the block coordinates and
 * the tier it expects. The server works out the tier itself and refuses the request unless both
 * agree. On the server, a committed multiblock sub-component goes to its own handler, which
 * rotates the voxels to the segment's orientation and requires the template's materials to be
 * present already. Any other idol block goes through the tier-behavior path, which identifies
 * un-templated blocks by their chiseled materials. Each rejection sends one notification and
 * returns before the block or any tool is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Systems;

namespace RenteVo.Idol
{
    /// <summary>
    /// Helper for initiating and executing auto-chisel operations via the new custom client-server protocol.
    /// </summary>
    public static class IdolAutoChiselService
    {
        /// <summary>
        /// Packs the block coordinates and the tier the client expects into a request packet. If
        /// the network, position or tier is missing, nothing is sent. The server recomputes the
        /// tier and rejects a mismatch, so this value acts as a consistency check, not a command.
        /// </summary>
        public static void SendRequest(RitualNetwork net, BlockPos pos, string targetTier)
        {
            if (net == null || pos == null || string.IsNullOrEmpty(targetTier)) return;
            net.SendAutoChiselRequest(new IdolAutoChiselRequestPacket
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                TargetTier = targetTier
            });
        }

        /// <summary>
        /// Validation runs in a fixed order and each failed check returns early. The block's
        /// voxels, palette, name and tier fields are written only after every check has passed, so
        /// a rejection never leaves a half-carved block.
        /// </summary>
        public static void HandleRequest(ICoreServerAPI sapi, IdolTemplateRegistry registry, IServerPlayer player, IdolAutoChiselRequestPacket packet)
        {
            if (sapi == null || registry == null || player == null || packet == null) return;

            BlockPos pos = new BlockPos(packet.X, packet.Y, packet.Z);
            // The claim check runs before the block is even looked up. Lacking build/break access
            // returns silently, without a chat notification.
            if (!sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;
            BlockEntityMicroBlock beMicro = sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
            if (beMicro == null)
            {
                Notify(player, "rentevo:autochisel-not-chisel-block");
                return;
            }

            // The multiblock test comes before the idol-tier lookup. A committed sub-component
            // with a non-empty id therefore takes the segment path, even if it also carries an
            // idol-tier behavior.
            var multiBeh = beMicro.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (multiBeh != null && multiBeh.IsCommitted && !string.IsNullOrEmpty(multiBeh.MultiblockSubcomponentId))
            {
                HandleMultiblockSegmentRequest(sapi, registry, player, packet, pos, beMicro, multiBeh);
                return;
            }

            BEBehaviorIdolTier behavior = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null)
            {
                Notify(player, "rentevo:autochisel-not-chisel-block");
                return;
            }

            string templateId;
            // A stored template id means the idol was already identified, and a ruined one cannot
            // be re-carved. An empty id means a pre-novice block, whose template is inferred from
            // its materials.
            if (!string.IsNullOrEmpty(behavior.TemplateId))
            {
                if (behavior.IsRuined)
                {
                    Notify(player, "rentevo:autochisel-ruined");
                    return;
                }
                templateId = behavior.TemplateId;
            }
            else
            {
                string matched = MatchPreNoviceTemplate(sapi, registry, player, beMicro);
                if (matched == null)
                {
                    Notify(player, "rentevo:autochisel-not-an-idol");
                    return;
                }
                templateId = matched;
            }

            IdolTemplate template = registry.Get(templateId);
            if (template == null)
            {
                Notify(player, "rentevo:autochisel-unknown-template");
                return;
            }

            if (!IdolPatternRewardOutcome.PlayerKnowsPattern(player, templateId))
            {
                Notify(player, "rentevo:autochisel-pattern-unknown");
                return;
            }

            string mastery = null;
            string targetTier;
            // Corner totems use a different gate from mastery. Their target is the tier just above
            // the last pop-off tier, and only if the knowledge source reports that tier as
            // unlocked. Mastery stays null on this branch, so the closing message uses the
            // sub-elder text.
            if (ShipyardCornerTotemPolicy.IsCornerTotem(templateId))
            {
                ServerPatternKnowledgeSource knowledge = new ServerPatternKnowledgeSource(player, sapi.World.Calendar.TotalHours);
                string nextTier = IdolValidator.GetNextTierUp(behavior.LastPopOffTier);
                targetTier = nextTier != null && ShipyardCornerTotemPolicy.TierIsUnlocked(knowledge, nextTier) ? nextTier : null;
            }
            else
            {
                mastery = IdolMasteryTracker.GetMasteryTier(player, templateId);
                targetTier = IdolAutoChiselPolicy.GetAutoChiselTargetTier(mastery);
            }
            if (targetTier == null)
            {
                Notify(player, "rentevo:autochisel-mastery-locked");
                return;
            }

            if (!string.Equals(targetTier, packet.TargetTier, StringComparison.OrdinalIgnoreCase))
            {
                // Client's view was stale. UI can opt to re-prompt.
                Notify(player, "rentevo:autochisel-tier-mismatch");
                return;
            }
            // This stops a request from re-applying the tier the idol already has, or one below
            // it.
            if (!IdolAutoChiselPolicy.TargetIsAdvance(behavior.LastPopOffTier, targetTier))
            {
                Notify(player, "rentevo:autochisel-already-at-or-above");
                return;
            }

            ItemSlot chiselSlot = null;
            // In creative mode the tool search is skipped. chiselSlot then stays null, so no
            // durability is charged further down.
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative && !TryFindChiselTools(player, out chiselSlot))
            {
                Notify(player, "rentevo:autochisel-need-chisel-hammer");
                return;
            }

            if (player.Entity != null)
            {
                // The distance is measured from the eye (feet position plus local eye height) to
                // the block centre. The limit of 36 is 6 squared, so the reach is 6 blocks.
                // Example: an offset of (3, 4, 0) gives 25 and passes, while (4, 5, 0) gives 41
                // and is rejected. With no player entity, the check is skipped.
                Vec3d eyePos = player.Entity.Pos.XYZ.Add(0, player.Entity.LocalEyePos.Y, 0);
                double dx = eyePos.X - (pos.X + 0.5);
                double dy = eyePos.Y - (pos.Y + 0.5);
                double dz = eyePos.Z - (pos.Z + 0.5);
                if (dx * dx + dy * dy + dz * dz > 36.0)
                {
                    Notify(player, "rentevo:autochisel-too-far");
                    return;
                }
            }

            // An empty voxel set or palette is caught here, before the existing cuboids are
            // cleared.
            uint[] cuboids = template.GetCanonicalVoxelsForTier(targetTier);
            if (cuboids.Length == 0)
            {
                Notify(player, "rentevo:autochisel-template-no-voxels");
                return;
            }
            int[] blockIds = ResolveMaterials(sapi, template);
            if (blockIds == null || blockIds.Length == 0)
            {
                Notify(player, "rentevo:autochisel-template-no-materials");
                return;
            }

            // The existing voxels are discarded outright. BlockIds is replaced as well, so the new
            // cuboids are paired with the template's palette in ResolveMaterials order, not with
            // whatever materials were chiseled in before.
            beMicro.VoxelCuboids.Clear();
            foreach (uint id in cuboids)
            {
                beMicro.VoxelCuboids.Add(id);
            }
            beMicro.BlockIds = blockIds;
            // If the template's language key is missing, its id is used as the name. For example,
            // tier "novice" and name "Idol" give the block name "Novice Idol".
            string displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            string tierLabel = CapitalizeTier(targetTier);
            beMicro.BlockName = tierLabel + " " + displayName;

            // The tier fields are set before RaiseActivated, so anything reacting to the
            // activation sees the new template and tier.
            behavior.TemplateId = template.TemplateId;
            behavior.LastPopOffTier = targetTier;
            behavior.IsRuined = false;
            behavior.RaiseActivated(IdolActivationReason.Placed);

            beMicro.MarkDirty(true);
            behavior.ForceRelightAtPosition();

            if (chiselSlot?.Itemstack?.Collectible != null && player.Entity != null)
            {
                // Durability cost equals the number of cuboids, with a minimum of 1: 40 cuboids
                // cost 40 points. Only the chisel found by TryFindChiselTools is damaged, not the
                // hammer.
                int costOfChisel = Math.Max(1, cuboids.Length);
                chiselSlot.Itemstack.Collectible.DamageItem(
                    sapi.World,
                    player.Entity,
                    chiselSlot,
                    costOfChisel,
                    damageChiselTool: true);
            }

            string masteryLang = string.Equals(mastery, "elder", StringComparison.OrdinalIgnoreCase)
                ? "rentevo:autochisel-elder"
                : "rentevo:autochisel-sub-elder";
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                Lang.Get(masteryLang),
                EnumChatType.Notification);
        }

        /// <summary>
        /// Multiblock-segment auto-chisel: a sub-component block already carries a multiblock identity from the
        /// capstone commit. <see cref="MultiblockSubcomponentMatcher.NextTargetTierForStep"/> maps the reached
        /// wireframe step to the next tier; when the knowledge gate is enforced, the segment must also be unlocked.
        /// </summary>
        private static void HandleMultiblockSegmentRequest(ICoreServerAPI sapi, IdolTemplateRegistry registry, IServerPlayer player, IdolAutoChiselRequestPacket packet, BlockPos pos, BlockEntityMicroBlock beMicro, BEBehaviorMultiblockSubcomponent segBeh)
        {
            // Lookup runs manifest, then sub-component, then template. A break at any link,
            // including a null manifest registry, is reported as an unknown template.
            MultiblockManifest manifest = RenteVoModSystem.MultiblockManifests?.Get(segBeh.MultiblockTemplateId);
            MultiblockSubcomponentSpec sub = manifest?.GetSubcomponent(segBeh.MultiblockSubcomponentId);
            IdolTemplate template = sub != null ? registry.Get(sub.TemplateId) : null;
            if (manifest == null || sub == null || template == null)
            {
                Notify(player, "rentevo:autochisel-unknown-template");
                return;
            }

            // This gate applies only when the config enforces it. The multiblock's pattern row
            // must be visible, and the segment's index in the manifest must be below the unlocked
            // count. Example: with 4 sub-components and 2 unlocked, indices 0 and 1 pass and index
            // 2 is rejected. Reference equality finds the exact spec object returned by
            // GetSubcomponent.
            if (RenteVoModSystem.Config.EnforceIdolKnowledgeGate)
            {
                ServerPatternKnowledgeSource knowledgeGate = new ServerPatternKnowledgeSource(player, sapi.World.Calendar.TotalHours);
                if (!RenteVo.Gui.GrimoireVisibilityPredicates.ShouldShowPatternRow(manifest.MultiblockId, knowledgeGate))
                {
                    Notify(player, "rentevo:autochisel-pattern-unknown");
                    return;
                }
                int progressive = RenteVo.Gui.GrimoireVisibilityPredicates.UnlockedSegmentCount(
                    knowledgeGate, manifest.MultiblockId, manifest.Subcomponents.Count);
                int subIdx = -1;
                for (int i = 0; i < manifest.Subcomponents.Count; i++)
                {
                    if (ReferenceEquals(manifest.Subcomponents[i], sub)) { subIdx = i; break; }
                }
                if (subIdx < 0 || subIdx >= progressive)
                {
                    Notify(player, "rentevo:autochisel-pattern-unknown");
                    return;
                }
            }

            // The next tier comes from the highest wireframe step already reached. A null result
            // means there is no further tier to carve.
            string target = MultiblockSubcomponentMatcher.NextTargetTierForStep(segBeh.HighestWireframeStepReached);
            if (target == null)
            {
                Notify(player, "rentevo:autochisel-already-at-or-above");
                return;
            }
            if (!string.Equals(target, packet.TargetTier, StringComparison.OrdinalIgnoreCase))
            {
                Notify(player, "rentevo:autochisel-tier-mismatch");
                return;
            }

            ItemSlot chiselSlot = null;
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative && !TryFindChiselTools(player, out chiselSlot))
            {
                Notify(player, "rentevo:autochisel-need-chisel-hammer");
                return;
            }

            if (player.Entity != null)
            {
                Vec3d eyePos = player.Entity.Pos.XYZ.Add(0, player.Entity.LocalEyePos.Y, 0);
                double dx = eyePos.X - (pos.X + 0.5);
                double dy = eyePos.Y - (pos.Y + 0.5);
                double dz = eyePos.Z - (pos.Z + 0.5);
                if (dx * dx + dy * dy + dz * dz > 36.0)
                {
                    Notify(player, "rentevo:autochisel-too-far");
                    return;
                }
            }

            uint[] cuboids = template.GetCanonicalVoxelsForTier(target);
            if (cuboids.Length == 0)
            {
                Notify(player, "rentevo:autochisel-template-no-voxels");
                return;
            }
            int[] blockIds = ResolveMaterials(sapi, template);
            if (blockIds == null || blockIds.Length == 0)
            {
                Notify(player, "rentevo:autochisel-template-no-materials");
                return;
            }

            // Unlike the idol path, a segment must already contain each required material. The
            // block codes currently in BlockIds are collected, compared case-insensitively, and
            // missing ones are reported by display name as an in-game error, not a chat message.
            HashSet<string> chiseledCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int[] existingIds = beMicro.BlockIds;
            if (existingIds != null)
            {
                for (int ei = 0; ei < existingIds.Length; ei++)
                {
                    string ec = sapi.World.GetBlock(existingIds[ei])?.Code?.ToString();
                    if (ec != null) chiseledCodes.Add(ec);
                }
            }
            List<string> missingMaterials = IdolAutoChiselPolicy.MissingRequiredMaterials(template.RequiredMaterials, chiseledCodes);
            if (missingMaterials.Count > 0)
            {
                List<string> missingNames = new List<string>(missingMaterials.Count);
                foreach (string code in missingMaterials)
                {
                    missingNames.Add(MaterialDisplayNames.Resolve(code));
                }
                // If the language key is absent, an English fallback is used. {0} receives the
                // comma-joined material names.
                string missingFmt = Lang.GetIfExists("rentevo:autochisel-missing-materials") ?? "This block doesn't contain: {0}. Chisel some of the missing material(s) into it first, then auto-carve.";
                player.SendIngameError(
                    "autochisel-missing-materials",
                    string.Format(missingFmt, string.Join(", ", missingNames)));
                return;
            }

            // A negative rotation counts as 0. rotateBy is the complement in quarter turns, masked
            // to 0..3: rotation 1 gives 3, 2 gives 2, 3 gives 1, and 0 gives (4 & 3) = 0. At 0 the
            // canonical array is used without rotating.
            int relativeRotation = segBeh.Rotation >= 0 ? segBeh.Rotation : 0;
            int rotateBy = (4 - relativeRotation) & 3;
            uint[] rotatedCuboids = rotateBy == 0 ? cuboids : IdolValidator.RotateCuboidsY(cuboids, rotateBy);

            beMicro.VoxelCuboids.Clear();
            foreach (uint id in rotatedCuboids) beMicro.VoxelCuboids.Add(id);
            beMicro.BlockIds = blockIds;

            // This path updates no tier behavior and does no relight. Instead, the position is
            // flagged on the pop-off handler with the player's UID. If that handler is null,
            // nothing is flagged.
            beMicro.MarkDirty(true);

            if (chiselSlot?.Itemstack?.Collectible != null && player.Entity != null)
            {
                int cost = Math.Max(1, cuboids.Length);
                chiselSlot.Itemstack.Collectible.DamageItem(sapi.World, player.Entity, chiselSlot, cost, damageChiselTool: true);
            }

            RenteVoModSystem.PopOffHandler?.MarkPositionDirty(pos, player.PlayerUID);

            string displayName = Lang.GetIfExists(manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
            string msgFmt = Lang.GetIfExists("rentevo:autochisel-multiblock-step") ?? "Auto-carved {0} ({1}) to its {2} wireframe.";
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                string.Format(msgFmt, displayName, segBeh.MultiblockSubcomponentId, CapitalizeTier(target)),
                EnumChatType.Notification);
        }

        /// <summary>
        /// Find is used as a scanner: its predicate records whether any hammer exists and keeps the
        /// first chisel slot seen. The hammer's slot is not kept. The call reports success only if
        /// both were seen. chiselSlot may still point at a chisel when no hammer exists, but both
        /// callers return in that case.
        /// </summary>
        private static bool TryFindChiselTools(IServerPlayer player, out ItemSlot chiselSlot)
        {
            bool hasHammer = false;
            ItemSlot foundChisel = null;

            player.InventoryManager.Find((slot) =>
            {
                if (slot?.Itemstack?.Collectible == null) return false;
                
                if (slot.Itemstack.Collectible.Tool == EnumTool.Hammer)
                {
                    hasHammer = true;
                }
                else if (slot.Itemstack.Collectible.Tool == EnumTool.Chisel && foundChisel == null)
                {
                    foundChisel = slot;
                }

                // The predicate turns true as soon as both tools have been seen, which lets the
                // search end there.
                return hasHammer && foundChisel != null;
            });

            chiselSlot = foundChisel;
            return hasHammer && foundChisel != null;
        }

        /// <summary>
        /// Pre-novice idols are placed as <see cref="BlockMicroBlock"/> directly (no template id on
        /// <see cref="BEBehaviorIdolTier"/>); match by required-materials subset among the templates the player knows
        /// and may auto-chisel. More than one match is treated as ambiguous and rejected.
        /// </summary>
        internal static string MatchPreNoviceTemplate(ICoreServerAPI sapi, IdolTemplateRegistry registry, IServerPlayer player, BlockEntityMicroBlock beMicro)
        {
            // Air and non-positive ids are skipped. A block with no real material yields no codes
            // and cannot match any template.
            HashSet<string> chiseledCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int[] blockIds = beMicro.BlockIds;
            if (blockIds != null)
            {
                foreach (int bid in blockIds)
                {
                    if (bid <= 0) continue;
                    Block b = sapi.World.GetBlock(bid);
                    if (b?.Code != null) chiseledCodes.Add(b.Code.ToString());
                }
            }

            if (chiseledCodes.Count == 0) return null;

            string matchedTemplateId = null;
            int matchCount = 0;

            // Candidates must declare required materials, be known to the player, and have a
            // mastery tier that permits auto-chisel. A template fits when every chiseled code is
            // among its required materials; required materials not yet chiseled do not exclude it.
            // Example: chiseled {A} fits required {A, B}.
            foreach (KeyValuePair<string, IdolTemplate> kvp in registry.AllTemplates)
            {
                IdolTemplate t = kvp.Value;
                if (t.RequiredMaterials == null || t.RequiredMaterials.Length == 0) continue;
                if (!IdolPatternRewardOutcome.PlayerKnowsPattern(player, t.TemplateId)) continue;
                string masteryForTemplate = IdolMasteryTracker.GetMasteryTier(player, t.TemplateId);
                if (IdolAutoChiselPolicy.GetAutoChiselTargetTier(masteryForTemplate) == null) continue;

                HashSet<string> required = new HashSet<string>(t.RequiredMaterials, StringComparer.OrdinalIgnoreCase);
                bool isSuperset = true;
                foreach (string code in chiseledCodes)
                {
                    if (!required.Contains(code))
                    {
                        isSuperset = false;
                        break;
                    }
                }

                if (isSuperset)
                {
                    matchedTemplateId = t.TemplateId;
                    matchCount++;
                    // A second fit returns null at once. The caller then reports "not an idol", so
                    // the iteration order of AllTemplates cannot decide which template wins.
                    if (matchCount > 1)
                    {
                        // Several known templates fit these materials; reject rather than guess.
                        string materialsKey = string.Join(",", chiseledCodes);
                        sapi.Logger.Warning(
                            "[RenteVo] Auto-chisel pre-novice match is ambiguous: block at materials {0} matches multiple templates. " +
                            "Invariant says baseline materials should be unique per template -- please check template definitions for overlap.",
                            materialsKey);
                        return null;
                    }
                }
            }

            return matchedTemplateId;
        }

        /// <summary>
        /// Resolves a template's full block id palette in canonical palette order. Templates with an explicit
        /// <c>materialPalette</c> ship that array verbatim; templates without one fall back to <c>requiredMaterials</c>.
        /// </summary>
        private static int[] ResolveMaterials(ICoreServerAPI sapi, IdolTemplate template)
        {
            // A non-empty material palette takes priority. Only when it is null or empty does the
            // required-materials list serve as the palette.
            string[] codes = template.MaterialPalette != null && template.MaterialPalette.Length > 0
                ? template.MaterialPalette
                : template.RequiredMaterials;
            if (codes == null || codes.Length == 0) return null;

            List<int> resolved = new List<int>(codes.Length);
            foreach (string code in codes)
            {
                Block b = sapi.World.GetBlock(new AssetLocation(code));
                // A code that can't be resolved keeps its slot as air (id 0), so later palette
                // indices do not shift.
                resolved.Add(b?.BlockId ?? 0);
                if (b == null) sapi.Logger.Warning("[RenteVo] Auto-chisel could not resolve material '{0}' for template '{1}'. Its palette slot is left as air.", code, template.TemplateId);
            }
            // If every code failed to resolve, every slot is 0 and null is returned. The callers
            // report that as a template with no materials.
            return resolved.Exists(id => id != 0) ? resolved.ToArray() : null;
        }

        private static void Notify(IServerPlayer player, string langKey, params object[] args)
        {
            // A missing language key shows the raw key. If formatting throws, the message is sent
            // unformatted.
            string msg = Lang.GetIfExists(langKey) ?? langKey;
            if (args != null && args.Length > 0)
            {
                try { msg = string.Format(msg, args); } catch { }
            }
            player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
        }

        private static string CapitalizeTier(string tier)
        {
            // Null and empty input both return "". Otherwise only the first character is
            // upper-cased, so "elder" becomes "Elder".
            if (string.IsNullOrEmpty(tier)) return tier ?? "";
            return char.ToUpperInvariant(tier[0]) + tier.Substring(1);
        }
    }
}
