/*
 * Defines a jar block whose variant is encoded in its code path (filled, woodsealed/metalsealed,
 * woodpreserved/metalpreserved, opened, empty). The stack attributes carry the contents, servings,
 * label, fill texture, wax flag and spoilage state. On the client, OnBeforeRender and GenMesh
 * build a layered mesh from the jar body, an optional label overlay, an optional beeswax seal and
 * a fill layer; OnBeforeRender caches its uploaded meshes in ObjectCache and OnUnloaded releases
 * them. Interactions in a container or in hand swap the stack for another variant while cloning
 * its attributes, rescale the perish hours, return lids, serve into bowls or feed the player.
 * Preserved jars spoil more slowly through the containing-transition modifiers, and when perishing
 * completes the contents become rot with a "rotted" flag that naming, tooltips and rendering read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using GardaRio.Renderers;

namespace GardaRio.Blocks
{
    public class BlockJar : BlockContainer, IContainedMeshSource, IContainedInteractable, IContainedCustomName
    {
        /// <summary>
        /// Shape for the fill layer inside the jar. It is tesselated on its own so each stack can
        /// give it its own texture.
        /// </summary>
        private static readonly AssetLocation ContentsShapeLoc = new AssetLocation("gardario", "block/jars/jarcontents");
        /// <summary>
        /// Shape for the paper label, drawn over the jar body when a label code is present.
        /// </summary>
        private static readonly AssetLocation LabelOverlayShapeLoc = new AssetLocation("gardario", "block/jars/jar-label-overlay");
        private static readonly AssetLocation BeeswaxSealShapeLoc = new AssetLocation("gardario", "block/jars/jarwaxseal");
        /// <summary>
        /// Label codes that have a matching texture under gardario:item/label/. Any other code
        /// falls back to the jam label in GenLabelOverlayMesh, so a new label texture also needs
        /// its code added here.
        /// </summary>
        private static readonly HashSet<string> KnownLabelTextures = new HashSet<string>
        {
            "redmeat", "poultry", "fish", "bushmeat", "egg", "meal", "porridge", "carrot", "cabbage", "turnip", "parsnip", "onion", "mushroom", "cassava", "pumpkin", "bellpepper", "fennel", "olive", "soybean", "redapple", "yellowapple", "pinkapple", "cherry", "peach", "plum", "plumnatal", "pear", "orange", "kumquat", "mango", "pineapple", "lychee", "guava", "pomegranate", "breadfruit", "cactusfruit", "saguaro", "strawberry", "blueberry", "blackberry", "raspberry", "cranberry", "gooseberry", "cloudberry", "beautyberry", "redcurrant", "blackcurrant", "whitecurrant", "jam", "blank", "rot"
        };
        /// <summary>
        /// Hold time in seconds for eating from an opened jar. OnHeldInteractStep ends the use at
        /// this value, and OnHeldInteractStop only eats if at least EatSeconds - 0.1 have passed.
        /// </summary>
        private const float EatSeconds = 2f;
        /// <summary>
        /// Fire damage dealt by EnforceHotJarSafety, both when a hot jar shatters and when it burns
        /// the hand and is dropped.
        /// </summary>
        private const float HotJarBurnDamage = 0.25f;
        private const float BeeswaxPreservationBonus = 2f;
        /// <summary>
        /// Played on the client when eating from a held jar begins.
        /// </summary>
        private readonly static AssetLocation EatSound = new AssetLocation("game:sounds/player/eat");

        /// <summary>
        /// ObjectCache key built from the block code, so each jar block type keeps its own
        /// dictionary of uploaded meshes, and OnUnloaded can find it again.
        /// </summary>
        private string MeshCacheKey => Code.ToShortString() + "meshRefs";

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            // Only jars that hold something get a custom mesh; empty jars return early and keep
            // their default model.
            string path = itemstack?.Collectible?.Code?.Path ?? "";
            // Matches "sealed" and "preserved" without a dash, so both the wood and metal forms
            // qualify. The same test appears in GenMesh, GetContainedInfo and
            // RepairJarTransitionStateIfNeeded.
            bool isSealedOrOpened = path.Contains("-filled") || path.Contains("sealed") || path.Contains("preserved") || path.Contains("-opened");
            if (!isSealedOrOpened) return;

            // Cache per block type
            Dictionary<int, MultiTextureMeshRef> dictMeshrefs;
            // The dictionary is created lazily on the first render of any stack of this block
            // type, and is then shared by all later renders.
            if (capi.ObjectCache.TryGetValue(MeshCacheKey, out object obj))
            {
                dictMeshrefs = obj as Dictionary<int, MultiTextureMeshRef>;
            }
            else
            {
                capi.ObjectCache[MeshCacheKey] = dictMeshrefs = new Dictionary<int, MultiTextureMeshRef>();
            }
            // If some other object is stored under the key, the as-cast yields null and the stack
            // keeps its default model.
            if (dictMeshrefs == null) return;

            var attrs = itemstack.Attributes?["contents"] as ITreeAttribute;
            // Rotten contents override the stored texture and label, so a rotten jar always shows
            // the rot fill and the "rot" label.
            bool rotten = IsContentsRotten(attrs);
            // When no contentTexture attribute is set, the fill defaults to the game's red meat
            // pie filling.
            string contentTexture = rotten ? "gardario:item/food/rot-solids" : (itemstack.Attributes?.GetString("contentTexture", null) ?? "game:block/food/pie/fill-redmeat");
            // Only preserved and opened jars show their stored label; filled and sealed jars are
            // drawn with the "blank" label.
            bool hasLabel = path.Contains("-woodpreserved") || path.Contains("-metalpreserved") || path.Contains("-opened");
            string labelCode = rotten ? "rot" : (hasLabel ? (itemstack.Attributes?.GetString("labelCode", null) ?? "") is string lc && !string.IsNullOrEmpty(lc) ? lc : "blank" : "blank");
            // The wax seal is drawn only on wood-preserved jars whose "beeswaxed" flag is true.
            bool beeswaxed = path.Contains("-woodpreserved") && (itemstack.Attributes?.GetBool("beeswaxed", false) == true);

            // Cache key is per itemstack type + texture + label + wax state
            int cacheKey = HashCode.Combine(itemstack.Collectible.Code.GetHashCode(), contentTexture.GetHashCode(), labelCode.GetHashCode(), beeswaxed.GetHashCode());

            // On a cache miss the mesh is built and uploaded once; later frames reuse the
            // reference until OnUnloaded disposes it.
            if (!dictMeshrefs.TryGetValue(cacheKey, out MultiTextureMeshRef meshref))
            {
                MeshData meshdata = GenJarWithContentsMesh(capi, contentTexture, labelCode, beeswaxed);
                if (meshdata == null)
                {
                    // Nothing is stored on failure, so generation is tried again on the next
                    // render.
                    capi.Logger.Error("[ICG] GenJarWithContentsMesh returned null for " + path);
                    return;
                }
                meshref = capi.Render.UploadMultiTextureMesh(meshdata);
                dictMeshrefs[cacheKey] = meshref;
            }

            if (meshref == null) return;

            // Swaps in the composite mesh for this render of the stack.
            renderinfo.ModelRef = meshref;
        }

        /// <summary>
        /// Builds the combined mesh in layers: the jar body, then the label and the wax seal
        /// appended to it, and finally all of that appended onto the fill mesh. An empty labelCode
        /// means no label; callers here always pass at least "blank".
        /// </summary>
        private MeshData GenJarWithContentsMesh(ICoreClientAPI capi, string texturePath, string labelCode = "", bool beeswaxed = false)
        {
            // Reloads the block's own shape file from assets rather than using an already
            // tesselated block mesh.
            var shapeAsset = capi.Assets.TryGet(Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
            if (shapeAsset == null) return null;

            MeshData jarMesh;
            // A rot fill path switches the body to JarRotTextureSource, built around the block's
            // normal texture source.
            if (texturePath.Contains("rot-solids"))
            {
                ITexPositionSource inner = capi.Tesselator.GetTextureSource(this);
                JarRotTextureSource texSource = new JarRotTextureSource(capi, inner);
                capi.Tesselator.TesselateShape("blockjar", shapeAsset.ToObject<Shape>(), out jarMesh, texSource, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
            }
            else
            {
                // Normal case: the body is tesselated with the block's own textures.
                capi.Tesselator.TesselateShape(this, shapeAsset.ToObject<Shape>(), out jarMesh, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
            }
            if (jarMesh == null) return null;

            if (!string.IsNullOrEmpty(labelCode))
            {
                MeshData labelMesh = GenLabelOverlayMesh(capi, labelCode);
                if (labelMesh != null) jarMesh.AddMeshData(labelMesh);
            }

            if (beeswaxed)
            {
                MeshData sealMesh = GenBeeswaxSealMesh(capi);
                if (sealMesh != null) jarMesh.AddMeshData(sealMesh);
            }

            // The jar mesh is appended to the fill mesh, so the fill vertices come first in the
            // result. If the fill shape asset is missing, the jar body alone is returned.
            MeshData contentsMesh = GenContentsMesh(capi, texturePath);
            if (contentsMesh != null)
            {
                contentsMesh.AddMeshData(jarMesh);
                return contentsMesh;
            }

            return jarMesh;
        }

        private MeshData GenLabelOverlayMesh(ICoreClientAPI capi, string labelCode)
        {
            if (string.IsNullOrEmpty(labelCode)) return null;
            var shapeAsset = capi.Assets.TryGet(LabelOverlayShapeLoc.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
            if (shapeAsset == null) return null;

            // Example: "plum" resolves to gardario:item/label/plum, while a code not in the set,
            // such as "stew", gets the jam label.
            string labelTexture = KnownLabelTextures.Contains(labelCode)
                ? "gardario:item/label/" + labelCode
                : "gardario:item/label/jam";
            JarContentsTextureSource labelSource = new JarContentsTextureSource(capi, labelTexture);

            capi.Tesselator.TesselateShape("jarlabeloverlay", shapeAsset.ToObject<Shape>(), out MeshData mesh, labelSource, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
            return mesh;
        }

        private MeshData GenBeeswaxSealMesh(ICoreClientAPI capi)
        {
            var shapeAsset = capi.Assets.TryGet(BeeswaxSealShapeLoc.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
            if (shapeAsset == null) return null;

            // The seal is textured with the game's beeswax item texture.
            JarContentsTextureSource sealSource = new JarContentsTextureSource(capi, "game:item/resource/beeswax");
            capi.Tesselator.TesselateShape("jarwaxseal", shapeAsset.ToObject<Shape>(), out MeshData mesh, sealSource, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
            return mesh;
        }

        private MeshData GenContentsMesh(ICoreClientAPI capi, string texturePath)
        {
            var contentsAsset = capi.Assets.TryGet(ContentsShapeLoc.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
            if (contentsAsset == null) return null;
            var textureSource = new JarContentsTextureSource(capi, texturePath);
            capi.Tesselator.TesselateShape("jarcontents", contentsAsset.ToObject<Shape>(), out MeshData mesh, textureSource, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
            if (mesh == null) return null;
            // Clears bit 12 (value 4096) in every vertex flag of the fill mesh before it is merged
            // with the jar.
            for (int i = 0; i < mesh.FlagsCount; i++)
                mesh.Flags[i] = mesh.Flags[i] & ~(1 << 12);
            return mesh;
        }

        /// <summary>
        /// Disposes every mesh reference OnBeforeRender uploaded for this block type and removes
        /// the cache entry, so a later load builds them again. Meshes returned by GenMesh are not
        /// held in this cache.
        /// </summary>
        public override void OnUnloaded(ICoreAPI api)
        {
            if (api is ICoreClientAPI capi && capi.ObjectCache.TryGetValue(MeshCacheKey, out var obj))
            {
                if (obj is Dictionary<int, MultiTextureMeshRef> dictMeshrefs)
                {
                    foreach (var meshref in dictMeshrefs.Values)
                    {
                        meshref.Dispose();
                    }
                    capi.ObjectCache.Remove(MeshCacheKey);
                }
            }
            base.OnUnloaded(api);
        }

        /// <summary>
        /// Mesh used when the jar sits in a display container. It makes the same visual choices as
        /// OnBeforeRender but returns raw mesh data and never caches it. Every failure returns an
        /// empty MeshData with capacity 4 rather than null. Any change to the inputs here must also
        /// be mirrored in GetMeshCacheKey.
        /// </summary>
        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        {
            // On the server, or before api is set, there is no tesselator, so an empty mesh is
            // returned.
            if (api is not ICoreClientAPI capi) return new MeshData(4);
            if (slot?.Itemstack == null || Shape?.Base == null) return new MeshData(4);
            string path = slot.Itemstack?.Collectible?.Code?.Path ?? "";
            bool isSealedOrOpened = path.Contains("-filled") || path.Contains("sealed") || path.Contains("preserved") || path.Contains("-opened");
            // Jars with nothing in them use the plain block shape with no fill, label or seal.
            if (!isSealedOrOpened)
            {
                var shapeAsset = capi.Assets.TryGet(Shape.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
                if (shapeAsset == null) return new MeshData(4);
                capi.Tesselator.TesselateShape(this, shapeAsset.ToObject<Shape>(), out MeshData base0, new Vec3f(Shape.rotateX, Shape.rotateY, Shape.rotateZ));
                return base0 ?? new MeshData(4);
            }
            var attrs = slot.Itemstack?.Attributes?["contents"] as ITreeAttribute;
            bool rotten = IsContentsRotten(attrs);
            string contentTexture = rotten ? "gardario:item/food/rot-solids" : (slot.Itemstack?.Attributes?.GetString("contentTexture", null) ?? "game:block/food/pie/fill-redmeat");
            bool hasLabel = path.Contains("-woodpreserved") || path.Contains("-metalpreserved") || path.Contains("-opened");

            string labelCode = rotten ? "rot" : (hasLabel ? ((slot.Itemstack?.Attributes?.GetString("labelCode", null) ?? "") is string lc && !string.IsNullOrEmpty(lc) ? lc : "blank") : "blank");
            // Same wax rule as OnBeforeRender; a missing attribute tree counts as not waxed.
            bool beeswaxed = path.Contains("-woodpreserved") && (slot.Itemstack?.Attributes?.GetBool("beeswaxed", false) ?? false);

            MeshData mesh = GenJarWithContentsMesh(capi, contentTexture, labelCode, beeswaxed);
            return mesh ?? new MeshData(4);
        }

        public string GetMeshCacheKey(ItemSlot slot)
        {
            // Falls back to this block's code when the slot holds no stack, so an empty slot still
            // gets a key.
            string itemKey = slot.Itemstack?.Collectible?.Code?.ToShortString() ?? Code.ToShortString();
            var attrs = slot.Itemstack?.Attributes?["contents"] as ITreeAttribute;
            bool rotten = IsContentsRotten(attrs);
            string path = slot.Itemstack?.Collectible?.Code?.Path ?? "";
            bool hasLabel = path.Contains("-woodpreserved") || path.Contains("-metalpreserved") || path.Contains("-opened");
            // The key uses the same inputs as GenMesh: variant, texture (or "rot"), label and wax.
            // Example: "gardario:jar-blue-woodpreserved-default-blank-wax". Any new visual input
            // must be added here too, or stale meshes get reused.
            string contentTexture = rotten ? "rot" : (slot.Itemstack?.Attributes?.GetString("contentTexture", null) ?? "default");
            string label = rotten ? "rot" : (hasLabel ? ((slot.Itemstack?.Attributes?.GetString("labelCode", null) ?? "") is string lc && !string.IsNullOrEmpty(lc) ? lc : "blank") : "blank");
            bool beeswaxed = path.Contains("-woodpreserved") && (slot.Itemstack?.Attributes?.GetBool("beeswaxed", false) == true);
            // Example: an unlabelled opened jar with no contentTexture ends in
            // "-default-blank-nowax".
            return $"{itemKey}-{contentTexture}-{label}-{(beeswaxed ? "wax" : "nowax")}";
        }

        /// <summary>
        /// Returns the hint for the jar's current state, tested in order: filled jars offer
        /// sneak-right-click with either lid; sealed or preserved jars offer sneak-right-click to
        /// unseal, plus a beeswax hint for unwaxed wood-preserved jars; opened jars offer
        /// right-click with any meal container. Any other state gets no hints.
        /// </summary>
        public WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
        {
            string path = slot.Itemstack?.Collectible?.Code?.Path ?? "";

            if (path.Contains("-filled"))
            {
                return new WorldInteraction[]
                {

                    new WorldInteraction
                    {
                        ActionLangCode = "gardario:heldhelp-sealjar",
                        HotKeyCode = "sneak",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = new[]
                        {
                            new ItemStack(api.World.GetItem(new AssetLocation("gardario", "jarlid-wood")), 1),
                            new ItemStack(api.World.GetItem(new AssetLocation("gardario", "jarlid-metal")), 1)
                        }
                    }
                };
            }

            // Matches woodsealed, metalsealed, woodpreserved and metalpreserved, since "-filled"
            // was already handled above.
            if (path.Contains("sealed") || path.Contains("preserved"))
            {
                List<WorldInteraction> whInfos = new List<WorldInteraction>
                {
                    new WorldInteraction {
                        ActionLangCode = "gardario:heldhelp-unsealjar",
                        HotKeyCode = "sneak",
                        MouseButton = EnumMouseButton.Right
                    }
                };
                bool isWood = path.Contains("-woodpreserved");
                bool beeswaxed = slot.Itemstack?.Attributes?.GetBool("beeswaxed", false) ?? false;
                if (isWood && !beeswaxed)
                {
                    Item beeswax = api.World.GetItem(new AssetLocation("game", "beeswax"));
                    if (beeswax != null)
                    {
                        whInfos.Add(new WorldInteraction
                        {
                            ActionLangCode = "gardario:heldhelp-beeswaxseal",
                            MouseButton = EnumMouseButton.Right,
                            Itemstacks = new[] { new ItemStack(beeswax, 1) }
                        });
                    }
                }
                return whInfos.ToArray();
            }

            if (path.Contains("-opened"))
            {
                List<ItemStack> bowlStacks = new List<ItemStack>();
                // Scans every registered block each time help is shown, keeping those flagged
                // mealContainer that also name a mealBlockCode. This is the same test
                // TryServeIntoHeldBowl applies to the held item.
                foreach (Block block in api.World.Blocks)
                {
                    if (block?.Code == null) continue;
                    if (block.Attributes?.IsTrue("mealContainer") != true) continue;
                    if (string.IsNullOrEmpty(block.Attributes?["mealBlockCode"]?.AsString())) continue;
                    bowlStacks.Add(new ItemStack(block, 1));
                }
                return new WorldInteraction[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "gardario:heldhelp-servejar",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = bowlStacks.ToArray()
                    }
                };
            }

            return Array.Empty<WorldInteraction>();
        }

        /// <summary>
        /// The order of checks decides which action a click performs: serving into a bowl, then
        /// beeswax, then the sneak-only lid actions. Returning true consumes the click; false
        /// leaves it to the container. Stack changes, item consumption and sounds happen only on
        /// the server, while both sides start the animation and return the same value.
        /// </summary>
        public bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
        {
            string path = slot.Itemstack?.Collectible?.Code?.Path ?? "";
            // Example: "jar-blue-opened" gives "blue", which is then used to build the code of the
            // target variant.
            string color = ExtractColor(path);

            // Holding a bowl with a serving left on an opened jar → serve directly into the bowl.
            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            string activePath = activeSlot?.Itemstack?.Collectible?.Code?.Path ?? "";
            // Serving needs no sneak and is tried first on opened jars. If the held item is not a
            // meal container, the checks below continue.
            if (path.Contains("-opened") && TryServeIntoHeldBowl(be, slot, byPlayer, activeSlot, color))
                return true;

            // First check: Apply beeswax to woodpreserved jars
            if (path.Contains("-woodpreserved") && activePath == "beeswax" && activeSlot?.Itemstack?.Collectible?.Code?.Domain == "game")
            {
                // Already waxed? Feedback so the click isn't silently swallowed
                if (slot.Itemstack.Attributes?.GetBool("beeswaxed", false) == true)
                {
                    if (api.Side == EnumAppSide.Server && api.World.Api is ICoreServerAPI sapiWax)
                        sapiWax.SendIngameError((IServerPlayer)byPlayer, "jaralreadybeeswaxed", Lang.Get("gardario:jaralreadybeeswaxed"));
                    return true;
                }

                if (api.Side == EnumAppSide.Server)
                {
                    slot.Itemstack.Attributes.SetBool("beeswaxed", true);
                    // The ratio (W + 2) / W rescales the stored hours to match the new modifier of
                    // 1/(W + 2). For example, if WoodLidJarMultiplier were 4, the hours would grow
                    // by 1.5, turning 168 fresh hours into 252. Opening the jar later divides by W
                    // + 2, which undoes this.
                    ScaleJarFreshHours(slot.Itemstack, (Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier + 2.0f) / Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier); // Preservation factor 2
                    slot.MarkDirty();
                    // One beeswax is used per jar.
                    activeSlot.TakeOut(1);
                    activeSlot.MarkDirty();
                    // Redrawing the container lets the seal mesh appear, since the wax flag is
                    // part of GetMeshCacheKey.
                    be.MarkDirty(true);
                    api.World.PlaySoundAt(new AssetLocation("sounds/player/poultice"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, true, 12, 1f);
                }
                
                byPlayer.Entity.StartAnimation("interactstatic");
                return true;
            }

            // Second check: Apply lid to filled jars
            if (!byPlayer.Entity.Controls.Sneak) return false;
            
            // With an empty hand on a jar above TooHotToTouchTemperature, a heat-resistant offhand
            // item is required. Without one, the click is consumed with only an error message, so
            // nothing else happens.
            if (string.IsNullOrEmpty(activePath))
            {
                // A stack without a collectible is treated as 20 °C.
                float containerTemp = slot.Itemstack?.Collectible?.GetTemperature(api.World, slot.Itemstack) ?? 20f;
                if (containerTemp > GlobalConstants.TooHotToTouchTemperature)
                {
                    bool offHandSafe = byPlayer.InventoryManager.OffhandHotbarSlot?.Itemstack?.Collectible?.Attributes?.IsTrue("heatResistant") == true;
                    if (!offHandSafe)
                    {
                        if (api.Side == EnumAppSide.Server && api.World.Api is ICoreServerAPI sapiHot)
                            sapiHot.SendIngameError((IServerPlayer)byPlayer, "jartoohottopickup", Lang.Get("gardario:jartoohottopickup"));
                        return true; // Fail interaction
                    }
                }
            }

            // A wood lid gives the woodsealed variant and a metal lid the metalsealed one. Only
            // the lid's path is compared, and any other held item falls through as unhandled.
            if (path.Contains("-filled"))
            {
                string sealType = null;
                if (activePath == "jarlid-wood") sealType = "woodsealed";
                else if (activePath == "jarlid-metal") sealType = "metalsealed";

                if (sealType == null) return false;

                // Example: color "red" with a metal lid gives gardario:jar-red-metalsealed; a
                // missing variant leaves the jar untouched.
                Block heldBlock = api.World.GetBlock(new AssetLocation("gardario", $"jar-{color}-{sealType}"));
                if (heldBlock == null) return false;

                if (api.Side == EnumAppSide.Server)
                {
                    ItemStack newStack = new ItemStack(heldBlock, 1);
                    // The attributes are cloned so the contents, servings, label and transition
                    // state carry over to the new variant unchanged.
                    newStack.Attributes = slot.Itemstack.Attributes.Clone();
                    slot.Itemstack = newStack;
                    slot.MarkDirty();

                    activeSlot.TakeOut(1);
                    activeSlot.MarkDirty();
                    be.MarkDirty(true);
                    api.World.PlaySoundAt(new AssetLocation("sounds/menubutton_wood"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, true, 16, 1f);
                }
                
                byPlayer.Entity.StartAnimation("interactstatic");
                return true;
            }

            // Opening a preserved jar needs an empty hand. This uses its own 40 °C limit, separate
            // from the TooHotToTouch check above.
            if (path.Contains("preserved") && string.IsNullOrEmpty(activePath))
            {
                float lidTemp = slot.Itemstack?.Collectible?.GetTemperature(api.World, slot.Itemstack) ?? 20f;
                if (lidTemp > 40f)
                {
                    if (api.Side == EnumAppSide.Server && api.World.Api is ICoreServerAPI sapiOpen)
                        sapiOpen.SendIngameError((IServerPlayer)byPlayer, "jartoohottoopen", Lang.Get("Jar Is Still Too Hot To Open"));
                    return true;
                }

                // Any path containing "metal" returns a metal lid; all others return a wood lid.
                string lidCode = path.Contains("metal") ? "jarlid-metal" : "jarlid-wood";
                Item lidItem = api.World.GetItem(new AssetLocation("gardario", lidCode));
                if (lidItem == null) return false;

                Block openedBlock = api.World.GetBlock(new AssetLocation("gardario", $"jar-{color}-opened"));
                if (openedBlock == null) return false;

                if (api.Side == EnumAppSide.Server)
                {
                    ItemStack newStack = new ItemStack(openedBlock, 1);
                    newStack.Attributes = slot.Itemstack.Attributes.Clone();

                    bool wasBeeswaxed = slot.Itemstack.Attributes.GetBool("beeswaxed", false);
                    // The divisor mirrors the preserved modifier: W for wood, W + 2 for waxed
                    // wood, M for metal. Opened jars get a modifier of 1, so the stored hours are
                    // scaled back down. For example, with divisor 5, 840 fresh hours become 168
                    // and 100 elapsed hours become 20.
                    float divFactor = 1.0f;
                    if (path.Contains("-woodpreserved"))
                        divFactor = Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier + (wasBeeswaxed ? 2.0f : 0f);
                    else if (path.Contains("-metalpreserved"))
                        divFactor = Config.ModSystemCannedGoodsConfig.MetalLidJarMultiplier;

                    // A divisor of 1 or less leaves the hours as they are.
                    if (divFactor > 1.0f)
                    {
                        var ts = newStack.Attributes["transitionstate"] as ITreeAttribute;
                        if (ts != null)
                        {
                            FloatArrayAttribute fh = ts["freshHours"] as FloatArrayAttribute;
                            if (fh?.value != null) { for (int i = 0; i < fh.value.Length; i++) fh.value[i] /= divFactor; }
                            FloatArrayAttribute th = ts["transitionHours"] as FloatArrayAttribute;
                            if (th?.value != null) { for (int i = 0; i < th.value.Length; i++) th.value[i] /= divFactor; }
                            FloatArrayAttribute td = ts["transitionedHours"] as FloatArrayAttribute;
                            if (td?.value != null) { for (int i = 0; i < td.value.Length; i++) td.value[i] /= divFactor; }
                            // Moving lastUpdatedTotalHours to now makes the next transition update
                            // count only from the moment of opening.
                            ts.SetDouble("lastUpdatedTotalHours", api.World.Calendar.TotalHours);
                        }
                    }
                    
                    // An opened jar can no longer be waxed, so the flag is dropped along with the
                    // lid.
                    newStack.Attributes.RemoveAttribute("beeswaxed");
                    slot.Itemstack = newStack;
                    slot.MarkDirty();

                    ItemStack lidStack = new ItemStack(lidItem, 1);
                    // If the inventory is full, the lid is spawned at the player's block position
                    // instead.
                    if (!byPlayer.InventoryManager.TryGiveItemstack(lidStack, true))
                    {
                        api.World.SpawnItemEntity(lidStack, byPlayer.Entity.Pos.AsBlockPos.ToVec3d());
                    }
                    be.MarkDirty(true);
                    api.World.PlaySoundAt(new AssetLocation("gardario", "sounds/blocks/jarpop"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, false, 8, 0.5f);
                }
                
                byPlayer.Entity.StartAnimation("interactstatic");
                return true;
            }

            // Sealed (not preserved) jars opened with an empty hand go back to the filled variant.
            // No hours are rescaled, because sealed variants get no spoilage modifier.
            if ((path.Contains("-woodsealed") || path.Contains("-metalsealed")) && string.IsNullOrEmpty(activePath))


            {
                string lidCode = path.Contains("metal") ? "jarlid-metal" : "jarlid-wood";
                Item lidItem = api.World.GetItem(new AssetLocation("gardario", lidCode));
                if (lidItem == null) return false;

                Block openedBlock = api.World.GetBlock(new AssetLocation("gardario", $"jar-{color}-filled"));
                if (openedBlock == null) return false;

                if (api.Side == EnumAppSide.Server)
                {
                    ItemStack newStack = new ItemStack(openedBlock, 1);
                    newStack.Attributes = slot.Itemstack.Attributes.Clone();
                    newStack.Attributes.RemoveAttribute("beeswaxed");
                    slot.Itemstack = newStack;
                    slot.MarkDirty();

                    ItemStack lidStack = new ItemStack(lidItem, 1);
                    if (!byPlayer.InventoryManager.TryGiveItemstack(lidStack, true))
                    {
                        api.World.SpawnItemEntity(lidStack, byPlayer.Entity.Pos.AsBlockPos.ToVec3d());
                    }
                    be.MarkDirty(true);
                    api.World.PlaySoundAt(new AssetLocation("sounds/block/cork"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, true, 16, 1f);
                }
                
                byPlayer.Entity.StartAnimation("interactstatic");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The held item must be flagged mealContainer and name a mealBlockCode. It is replaced by
        /// one unit of that meal block, carrying a copy of the jar's attributes with exactly one
        /// serving. Returns false when the held item does not qualify, so the caller continues with
        /// its other checks.
        /// </summary>
        private bool TryServeIntoHeldBowl(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, ItemSlot activeSlot, string color)
        {
            if (activeSlot?.Itemstack == null) return false;
            var activeAttrs = activeSlot.Itemstack.Collectible?.Attributes;
            bool isMealContainer = activeAttrs?.IsTrue("mealContainer") == true;
            string mealBlockCode = activeAttrs?["mealBlockCode"]?.AsString();
            if (!isMealContainer || string.IsNullOrEmpty(mealBlockCode)) return false;

            float from = slot.Itemstack?.Attributes?.GetFloat("quantityServings", 0f) ?? 0f;
            // Less than one serving (for example 0.4) cannot fill a bowl. The jar becomes its
            // empty variant, the remainder is discarded, the bowl is kept, and true is returned on
            // both sides.
            if (from < 1f)
            {
                if (api.Side == EnumAppSide.Server)
                {
                    Block emptied = api.World.GetBlock(new AssetLocation("gardario", $"jar-{color}-empty"));
                    if (emptied != null)
                    {
                        slot.Itemstack = new ItemStack(emptied, 1);
                        slot.MarkDirty(); be.MarkDirty(true);
                    }
                }
                return true;
            }

            // mealBlockCode is parsed as a full asset location; without a domain prefix it
            // resolves in the game domain.
            Block meal = api.World.GetBlock(new AssetLocation(mealBlockCode));
            if (meal == null) return false;

            if (api.Side == EnumAppSide.Server)
            {
                var prepared = new ItemStack(meal, 1);
                prepared.Attributes = slot.Itemstack.Attributes.Clone();
                prepared.Attributes.SetFloat("quantityServings", 1f);
                // Strip jar-only state before the serving goes into the bowl
                prepared.Attributes.RemoveAttribute("transitionstate");
                prepared.Attributes.RemoveAttribute("labelCode");
                prepared.Attributes.RemoveAttribute("contentTexture");
                prepared.Attributes.RemoveAttribute("preservedTotalDays");
                prepared.Attributes.RemoveAttribute("beeswaxed");
                prepared.Attributes.RemoveAttribute("temperature");
                prepared.Attributes.RemoveAttribute("rotted");

                // Example: 2.5 servings leave 1.5 in the jar, while exactly 1 serving turns the
                // jar into its empty variant.
                float left = from - 1f;
                if (left <= 0f)
                {
                    Block emptyJar = api.World.GetBlock(new AssetLocation("gardario", $"jar-{color}-empty"));
                    // If no empty variant exists, the jar is removed from the slot.
                    slot.Itemstack = emptyJar != null ? new ItemStack(emptyJar, 1) : null;
                }
                else
                {
                    slot.Itemstack.Attributes.SetFloat("quantityServings", left);
                }
                slot.MarkDirty();
                // One bowl is used up per serving.
                activeSlot.TakeOut(1);
                if (!byPlayer.InventoryManager.TryGiveItemstack(prepared, true))
                    api.World.SpawnItemEntity(prepared, byPlayer.Entity.Pos.AsBlockPos.ToVec3d());
                activeSlot.MarkDirty();
                be.MarkDirty(true);
                api.World.PlaySoundAt(new AssetLocation("game:sounds/player/eat"), byPlayer.Entity.Pos.X, byPlayer.Entity.Pos.Y, byPlayer.Entity.Pos.Z, null, true, 8, 0.5f);
            }
            byPlayer.Entity.StartAnimation("interactstatic");
            return true;
        }
        /// <summary>
        /// Returning false ends the contained interaction right after the start; all the work
        /// happens in OnContainedInteractStart.
        /// </summary>
        public bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => false;

        public void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) { }

        public bool OnContainedInteractCancel(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;

        // ── Held serving interaction (jars in hand) ──────────────────────

        public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Eating starts only for opened jars with servings left when not sneaking; every other
            // case is handed to the base block behaviour.
            string path = itemslot?.Itemstack?.Collectible?.Code?.Path ?? "";

            // Lidded jars keep the vanilla whole-jar use (e.g. opening/sealing actions)
            if (!path.Contains("-opened"))
            {
                base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // Sneak-RMB falls through to the vanilla whole-jar use instead of eating.
            if (byEntity.Controls.Sneak)
            {
                base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            float servings = itemslot.Itemstack.Attributes.GetFloat("quantityServings", 0f);
            if (servings <= 0)
            {
                base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // Repeated events from the same press change nothing; setup happens only once.
            if (!firstEvent) return;

            // Marking the use as handled keeps the hold going, so Step and Stop run for it.
            handling = EnumHandHandling.Handled;

            // The animation and sound are client-only; the server applies the food in
            // OnHeldInteractStop.
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                StartEatAnimation(byEntity);
                byEntity.World.PlaySoundAt(EatSound, byEntity.Pos.X, byEntity.Pos.Y + 1.5, byEntity.Pos.Z, null, true, 8, 0.5f);
            }
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            string path = slot?.Itemstack?.Collectible?.Code?.Path ?? "";
            if (!path.Contains("-opened")) return base.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel);
            if (byEntity.Controls.Sneak) return false;
            // The hold continues until EatSeconds have passed; once this returns false, the use
            // ends and Stop runs.
            return secondsUsed < EatSeconds;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            // Cancelling is always allowed, and the eat animation is stopped for every jar
            // variant, not only opened ones.
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                byEntity.AnimManager?.StopAnimation("eat");
            }
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            string path = slot?.Itemstack?.Collectible?.Code?.Path ?? "";
            if (!path.Contains("-opened"))
            {
                base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
                return;
            }

            // The client only stops the animation; hunger, health and the stack are changed on the
            // server alone.
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                byEntity.AnimManager?.StopAnimation("eat");
                return;
            }

            // Releasing early eats nothing. The 0.1 s slack means a release at 1.9 s or later
            // counts as a full eat.
            if (secondsUsed < EatSeconds - 0.1f) return;

            EatFromJar(slot, byEntity);
        }

        private static void StartEatAnimation(EntityAgent byEntity)
        {
            // Additive, high-weight animation on the right arm. Ease speeds of 999 make it start
            // and stop almost at once.
            byEntity.AnimManager?.StartAnimation(new AnimationMetaData()
            {
                Code = "eat",
                Animation = "eat",
                EaseInSpeed = 999f,
                EaseOutSpeed = 999f,
                Weight = 10f,
                BlendMode = EnumAnimationBlendMode.Add,
                ElementWeight = new Dictionary<string, float>() { { "UpperArmR", 15f }, { "LowerArmR", 15f } }
            }.Init());
        }

        /// <summary>
        /// Adds up satiety per food category and health over all stored content stacks, and treats
        /// that sum as one serving. It scales the result by freshness and by the fraction eaten,
        /// which is limited to one serving and to the eater's hunger room, then lowers
        /// quantityServings. Returns false without changing anything if the jar has no servings or
        /// contents, or the eater is full.
        /// </summary>
        private bool EatFromJar(ItemSlot slot, EntityAgent byEntity)
        {
            IWorldAccessor world = byEntity.World;
            ItemStack stack = slot.Itemstack;
            if (stack?.Attributes == null) return false;

            float servings = stack.Attributes.GetFloat("quantityServings", 0f);
            if (servings <= 0f) return false;

            ITreeAttribute contentsAttr = stack.Attributes["contents"] as ITreeAttribute;
            if (contentsAttr == null) return false;

            ItemStack[] contentStacks = ExtractContentsStacks(contentsAttr, world);

            Dictionary<EnumFoodCategory, float> nutrition = new Dictionary<EnumFoodCategory, float>();
            float healthDelta = 0f;

            foreach (ItemStack contentStack in contentStacks)
            {
                if (contentStack == null) continue;

                // Stacks that the game's meal helper gives no nutrition for are skipped.
                FoodNutritionProperties props = BlockMeal.GetIngredientStackNutritionProperties(world, contentStack, null);
                if (props == null) continue;

                nutrition.TryGetValue(props.FoodCategory, out float cur);
                nutrition[props.FoodCategory] = cur + props.Satiety;

                healthDelta += props.Health;
            }

            // Freshness multiplier: 0 when the rotted flag is set, otherwise 1 minus the perish
            // level. For example, a level of 0.3 keeps 70% of the nutrition.
            float rot = 1f;
            if (stack.Attributes.GetBool("rotted", false))
            {
                rot = 0f;
            }
            else
            {
                TransitionState rs = stack.Collectible.UpdateAndGetTransitionState(world, slot, EnumTransitionType.Perish);
                if (rs != null)
                    rot = 1f - rs.TransitionLevel;
            }

            float totalNutritionPerServing = 0f;
            foreach (var kv in nutrition)
                totalNutritionPerServing += kv.Value;

            // At most one serving per eat; a jar with 0.5 left gives 0.5.
            float effectiveServings = Math.Min(1.0f, servings);
            EntityBehaviorHunger hungerBeh = byEntity.GetBehavior<EntityBehaviorHunger>();
            if (hungerBeh != null)
            {
                // Gaining 0.001 or less counts as full, and nothing is eaten.
                float maxSatGain = hungerBeh.MaxSaturation - hungerBeh.Saturation;
                if (maxSatGain <= 0.001f) return false;

                float satPerServing = totalNutritionPerServing * rot;
                if (satPerServing > 0.0001f)
                {
                    // Limits the portion so satiety does not go past the room left. For example,
                    // with 300 room and 600 satiety per serving at full freshness, only 0.5
                    // servings are eaten.
                    float maxServingsByOverflow = GameMath.Clamp(maxSatGain / satPerServing, 0f, 1f);
                    effectiveServings = Math.Min(effectiveServings, maxServingsByOverflow);
                }
            }

            // Portions this small are ignored, so no servings are used up.
            if (effectiveServings <= 0.001f) return false;

            float totalServingsSatiety = 0f;
            foreach (var kv in nutrition)
                totalServingsSatiety += kv.Value * effectiveServings * rot;

            // Digestion time. For example, one serving with 700 total satiety gives a ratio of 10,
            // a time multiplier of min(1.3, 3) = 1.3, and 13 + 600 = 613 seconds. A 0.2 serving
            // lowers the multiplier to 0.6.
            float satiationRatioPerKg = totalServingsSatiety / 70f;
            float timeMultiplier = Math.Min(1.3f, effectiveServings * 3f); // slower down effect if eating less than 1 full serving
            float totalSeconds = timeMultiplier * 10f + satiationRatioPerKg * 60f;

            foreach (var kv in nutrition)
            {
                float satiety = kv.Value * effectiveServings * rot;
                // Each category gets its own share, spread over the same duration.
                byEntity.ReceiveSaturation(satiety, kv.Key, totalSeconds, 1f);
            }

            if (healthDelta != 0f)
            {
                EntityBehaviorHealth healthBeh = byEntity.GetBehavior<EntityBehaviorHealth>();
                if (healthBeh != null)
                {
                    // Portion-proportional: consumes exactly the fraction eaten.
                    float healthGain = healthDelta * effectiveServings;
                    // Health gain is capped at MaxHealth.
                    healthBeh.Health = Math.Min(healthBeh.MaxHealth, healthBeh.Health + healthGain);
                }
            }

            float remainingServings = servings - effectiveServings;
            // Removing what was eaten from 0.5 servings leaves 0, so the jar becomes empty. The
            // color comes from the jar's own path, and the slot is cleared if no empty variant
            // exists.
            if (remainingServings <= 0f)
            {
                string color = ExtractColor(stack.Collectible?.Code?.Path ?? "");
                Block emptyJar = world.GetBlock(new AssetLocation("gardario", $"jar-{color}-empty"));
                slot.Itemstack = emptyJar != null ? new ItemStack(emptyJar, 1) : null;
            }
            else
            {
                stack.Attributes.SetFloat("quantityServings", remainingServings);
            }

            // Marks the slot so the changed or replaced stack syncs to the client.
            slot.MarkDirty();
            return true;
        }

        /// <summary>
        /// Runs the hot-jar check on the server whenever a jar changes in a player's active hotbar
        /// slot, for example right after it is picked up.
        /// </summary>
        public override void OnModifiedInInventorySlot(IWorldAccessor world, ItemSlot slot, ItemStack extractedStack = null)
        {
            base.OnModifiedInInventorySlot(world, slot, extractedStack);
            if (world.Side != EnumAppSide.Server || slot?.Itemstack == null) return;
            if (slot.Inventory is InventoryBasePlayer inv && inv.Player is IPlayer player)
            {
                // Only the hand slot matters; hot jars in other inventory slots are left alone.
                if (slot != player.InventoryManager.ActiveHotbarSlot) return;
                EnforceHotJarSafety(world, slot, player);
            }
        }

        /// <summary>
        /// Repeats the hot-jar check on the server for as long as the jar is held. A hot, lidded
        /// jar in bare hands gets a new shatter roll on each check until it shatters, is dropped or
        /// cools.
        /// </summary>
        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            base.OnHeldIdle(slot, byEntity);
            IWorldAccessor world = byEntity?.World;
            if (world == null || world.Side != EnumAppSide.Server) return;
            if (slot?.Itemstack == null) return;
            if (byEntity is EntityPlayer entityPlayer && entityPlayer.Player is IPlayer player)
            {
                EnforceHotJarSafety(world, slot, player);
            }
        }

        /// <summary>
        /// Dropping a hot, lidded jar from the hand slot outside creative mode may shatter it. When
        /// it does, PreventDefault stops the normal drop. Canning tongs in the offhand skip the
        /// roll, while other heat-resistant items still roll; heatResistant is passed as fromSlip
        /// and picks the message.
        /// </summary>
        public override void OnHeldDropped(IWorldAccessor world, IPlayer byPlayer, ItemSlot slot, int quantity, ref EnumHandling handling)
        {
            base.OnHeldDropped(world, byPlayer, slot, quantity, ref handling);
            if (world.Side != EnumAppSide.Server) return;
            if (byPlayer == null || slot?.Itemstack == null) return;
            if (slot != byPlayer.InventoryManager.ActiveHotbarSlot) return;
            if (!IsLidded(slot.Itemstack.Collectible?.Code?.Path ?? "")) return;
            if (slot.Itemstack.Collectible.GetTemperature(world, slot.Itemstack) <= GlobalConstants.TooHotToTouchTemperature) return;
            if (byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative) return;

            ItemSlot offSlot = byPlayer.InventoryManager.OffhandHotbarSlot;
            bool heatResistant = offSlot?.Itemstack?.Collectible?.Attributes?.IsTrue("heatResistant") == true;
            if (heatResistant && offSlot.Itemstack.Collectible is ItemCanningTongs) return;

            if (world.Rand.NextDouble() < Config.ModSystemCannedGoodsConfig.HotJarShatterChance)
            {
                ShatterHotJarInHand(world, slot, byPlayer, heatResistant);
                handling = EnumHandling.PreventDefault;
            }
        }

        // Hand contact with a hot lidded jar: any heat-resistant offhand item protects; bare hands risk shattering the jar, or get burned and drop it.
        internal static void EnforceHotJarSafety(IWorldAccessor world, ItemSlot slot, IPlayer player)
        {
            // Only lidded jars are checked; open and filled jars can be held at any temperature.
            if (slot?.Itemstack == null || !IsLidded(slot.Itemstack.Collectible?.Code?.Path ?? "")) return;
            if (slot.Itemstack.Collectible.GetTemperature(world, slot.Itemstack) <= GlobalConstants.TooHotToTouchTemperature) return;
            if (player.WorldData.CurrentGameMode == EnumGameMode.Creative) return;

            ItemSlot offSlot = player.InventoryManager.OffhandHotbarSlot;
            bool heatResistant = offSlot?.Itemstack?.Collectible?.Attributes?.IsTrue("heatResistant") == true;
            // Tongs and any other heat-resistant offhand item both end the check, so only a bare
            // hand goes further.
            bool tongs = heatResistant && offSlot.Itemstack.Collectible is ItemCanningTongs;
            if (tongs) return;
            if (heatResistant) return;

            // Each check rolls the configured shatter chance, so a chance of 0.1 shatters about
            // one in ten checks. A shatter burns the player and ends the check without also
            // dropping the jar.
            if (world.Rand.NextDouble() < Config.ModSystemCannedGoodsConfig.HotJarShatterChance)
            {
                ShatterHotJarInHand(world, slot, player, false);
                player.Entity.ReceiveDamage(new DamageSource
                {
                    DamageTier = 0,
                    Source = EnumDamageSource.Player,
                    SourceEntity = player.Entity,
                    Type = EnumDamageType.Fire
                }, HotJarBurnDamage);
                return;
            }

            if (world.Api is ICoreServerAPI sapi)
                sapi.SendIngameError(player as IServerPlayer, "requiretongs", Lang.Get("Requires tongs to hold"));
            player.Entity.ReceiveDamage(new DamageSource
            {
                DamageTier = 0,
                Source = EnumDamageSource.Player,
                SourceEntity = player.Entity,
                Type = EnumDamageType.Fire
            }, HotJarBurnDamage);
            // When the jar does not shatter, the player is burned and warned, and the jar is
            // dropped from the slot.
            player.InventoryManager.DropItem(slot, true);
        }
        // Slip chance when a hot jar is picked up with tongs.
        internal static void TryVanillaTongsSlipOnPickup(IWorldAccessor world, ItemSlot slot, IPlayer player)
        {
            // Unlike EnforceHotJarSafety, no temperature, lid or game-mode test is made here; only
            // the chance roll decides.
            if (slot?.Itemstack == null) return;
            if (world.Rand.NextDouble() < Config.ModSystemCannedGoodsConfig.HotJarShatterChance)
                ShatterHotJarInHand(world, slot, player, fromSlip: true);
        }
        // Shatters the jar in hand: particles and sound, the lid is dropped and the contents are lost; fromSlip picks the message.
        private static void ShatterHotJarInHand(IWorldAccessor world, ItemSlot slot, IPlayer player, bool fromSlip)
        {
            if (slot?.Itemstack == null) return;

            ItemStack dropped = slot.Itemstack;
            string jarPath = dropped.Collectible?.Code?.Path ?? "";

            EntityPlayer e = player.Entity;
            // The debris starts halfway up the player's selection box, about hand height.
            Vec3d handPos = e.Pos.XYZ.AddCopy(0, e.SelectionBox.Y2 / 2, 0);
            Vec3d feetPos = e.Pos.XYZ.Clone();

            // Cube particles take their look from the jar stack being destroyed.
            world.SpawnCubeParticles(handPos, dropped, 0.3f, 24, 1.2f, null);
            world.SpawnParticles(
                18f,
                ColorUtil.ColorFromRgba(215, 215, 215, 200),
                feetPos.AddCopy(-0.25, 0, -0.25),
                feetPos.AddCopy(0.25, 0.15, 0.25),
                new Vec3f(-0.03f, 0.03f, -0.03f),
                new Vec3f(0.03f, 0.10f, 0.03f),
                2.8f,
                -0.004f,
                0.55f
            );
            world.PlaySoundAt(new AssetLocation("game", "sounds/block/glass"), feetPos.X, feetPos.Y, feetPos.Z, null, true, 32, 1f);

            // The lid is saved and dropped at hand height, while the jar and all of its contents
            // are lost when the slot is cleared below.
            string jarlidCode = jarPath.Contains("metal") ? "jarlid-metal" : "jarlid-wood";
            Item jarlidItem = world.GetItem(new AssetLocation("gardario", jarlidCode));
            if (jarlidItem != null)
            {
                world.SpawnItemEntity(new ItemStack(jarlidItem, 1), handPos);
            }

            slot.Itemstack = null;
            slot.MarkDirty();

            if (player is IServerPlayer serverPlayer)
            {
                string msg = fromSlip ? "The jar slipped from the tongs and shattered!" : "The jar shattered!";
                serverPlayer.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
            }
        }

        // Lidded jars: sealed or preserved.
        private static bool IsLidded(string path) => path.Contains("-woodsealed") || path.Contains("-metalsealed") || path.Contains("-woodpreserved") || path.Contains("-metalpreserved");

        /// <summary>
        /// For jar item entities floating in water, on the server: a hot jar of any variant
        /// shatters and is removed without dropping anything. An unlidded jar with rotten contents
        /// builds up swim time, then drops its rot stacks and becomes the empty variant.
        /// </summary>
        public override void OnGroundIdle(EntityItem entityItem)
        {
            base.OnGroundIdle(entityItem);

            IWorldAccessor world = entityItem.World;
            if (world.Side != EnumAppSide.Server) return;
            // Nothing happens on land.
            if (!entityItem.Swimming) return;

            if (entityItem.Itemstack != null && entityItem.Itemstack.Collectible != null && 
                entityItem.Itemstack.Collectible.GetTemperature(world, entityItem.Itemstack) > GlobalConstants.TooHotToTouchTemperature)
            {
                Vec3d pos = entityItem.Pos.XYZ;
                world.SpawnCubeParticles(pos, entityItem.Itemstack, 0.3f, 24, 1.2f);
                world.PlaySoundAt(new AssetLocation("game", "sounds/block/glass"), pos.X, pos.Y, pos.Z, null, true, 32, 1f);
                entityItem.Die(EnumDespawnReason.Removed);
                return;
            }

            string path = entityItem.Itemstack?.Collectible?.Code?.Path ?? "";

            // Lidded jars keep their contents in water.
            if (IsLidded(path)) return;

            if (entityItem.Itemstack?.Attributes?["contents"] is not ITreeAttribute contentsAttr) return;
            if (!IsContentsRotten(contentsAttr)) return;

            // Adds 0.02 per call, so the 3.0 threshold is reached after 150 calls.
            float swimTime = entityItem.Itemstack.TempAttributes.GetFloat("swimTime", 0f);
            swimTime += 0.02f;
            entityItem.Itemstack.TempAttributes.SetFloat("swimTime", swimTime);

            if (swimTime < 3.0f) return;

            ItemStack[] contentStacks = contentsAttr != null ? ExtractContentsStacks(contentsAttr, world) : Array.Empty<ItemStack>();

            for (int i = 0; i < contentStacks.Length; i++)
            {
                if (contentStacks[i] == null || contentStacks[i].StackSize <= 0) continue;
                string contentPath = contentStacks[i].Collectible?.Code?.Path ?? "";
                // Only stacks whose path is exactly "rot" are spawned; any other contents
                // disappear with the swap to the empty jar.
                if (contentPath == "rot")
                {
                    world.SpawnItemEntity(contentStacks[i], entityItem.Pos.XYZ);
                }
            }

            // Dump the solids 
            string color = ExtractColor(path);
            Block emptyJar = world.GetBlock(new AssetLocation("gardario", $"jar-{color}-empty"));
            if (emptyJar == null) return;

            entityItem.Itemstack = new ItemStack(emptyJar, 1);
            // Marking the itemstack path and shape lets clients see the empty jar model.
            entityItem.WatchedAttributes.MarkPathDirty("itemstack");
            entityItem.MarkShapeModified();
        }

        /// <summary>
        /// Removes the "jar-" prefix and then every known state suffix. For example,
        /// "jar-blue-woodpreserved" becomes "blue-woodpreserved" and then "blue", while a path with
        /// no state, such as "jar-blue", gives "blue".
        /// </summary>
        private static string ExtractColor(string jarPath)
        {
            string color = jarPath.Replace("jar-", "");

            // Strip any state suffix to recover only the color name
            foreach (string suffix in new[] { "woodsealed", "metalsealed", "woodpreserved", "metalpreserved", "filled", "opened", "empty" })
            {
                color = color.Replace("-" + suffix, "");
            }
            return color;
        }

        /// <summary>
        /// True as soon as any stored content stack has the code path "rot". Stacks not yet
        /// resolved are resolved in place through api.World; before api is set they stay unresolved
        /// and count as not rotten.
        /// </summary>
        private bool IsContentsRotten(ITreeAttribute contentsAttr)
        {
            if (contentsAttr == null) return false;

            foreach (var kvp in contentsAttr)
            {
                if (kvp.Value is ItemstackAttribute isAttr && isAttr.value != null)
                {
                    var contentStack = isAttr.value;
                    if (contentStack.Collectible == null)
                    {
                        if (api?.World != null)
                            contentStack.ResolveBlockOrItem(api.World);
                    }
                    string path = contentStack.Collectible?.Code?.Path ?? "";
                    if (path == "rot") return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Repairs missing transition state first, then compares rot before and after the base
        /// update. On the server, the moment contents turn to rot sets the "rotted" flag and marks
        /// the slot and any owning block entity dirty, so names, tooltips and models update.
        /// </summary>
        public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inSlot)
        {
            RepairJarTransitionStateIfNeeded(inSlot?.Itemstack, world);

            bool wasRotten = IsContentsRotten(inSlot.Itemstack?.Attributes?["contents"] as ITreeAttribute);
            TransitionState[] states = base.UpdateAndGetTransitionStates(world, inSlot);
            bool isRotten = IsContentsRotten(inSlot.Itemstack?.Attributes?["contents"] as ITreeAttribute);

            if (!wasRotten && isRotten && world.Side == EnumAppSide.Server)
            {
                inSlot.Itemstack?.Attributes?.SetBool("rotted", true);
                inSlot.MarkDirty();
                // Inventory.Pos is only set for inventories that belong to a block, such as a
                // placed container.
                var invPos = inSlot.Inventory?.Pos;
                if (invPos != null)
                    world.BlockAccessor.GetBlockEntity(invPos)?.MarkDirty(true);
            }

            return states;
        }

        /// <summary>
        /// When perishing completes, every stored stack is replaced by game rot of the same size
        /// (at least 1), and the jar is flagged as rotted. The elapsed hours are reset, and the
        /// same stack is returned, so the jar itself is kept. Other transition types use the base
        /// behaviour.
        /// </summary>
        public override ItemStack OnTransitionNow(ItemSlot slot, TransitionableProperties props)
        {
            if (props != null && props.Type == EnumTransitionType.Perish)
            {
                ItemStack stack = slot?.Itemstack;
                var contentsAttr = stack?.Attributes?["contents"] as ITreeAttribute;

                if (contentsAttr != null)
                {
                    if (api?.World != null)
                    {
                        Item rot = api.World.GetItem(new AssetLocation("game", "rot"));
                        if (rot != null)
                        {
                            foreach (var kvp in contentsAttr)
                            {
                                if (kvp.Value is ItemstackAttribute isAttr)
                                {
                                    // Example: 4 carrots become 4 rot, and a null stack becomes 1
                                    // rot.
                                    int stackSize = isAttr.value?.StackSize ?? 1;
                                    isAttr.value = new ItemStack(rot, Math.Max(1, stackSize));
                                }
                            }
                        }
                    }
                }

                stack?.Attributes?.SetBool("rotted", true);

                var ts = stack?.Attributes?["transitionstate"] as ITreeAttribute;
                if (ts != null)
                {
                    FloatArrayAttribute transitionedHours = ts["transitionedHours"] as FloatArrayAttribute;
                    if (transitionedHours?.value != null)
                    {
                        for (int i = 0; i < transitionedHours.value.Length; i++)
                            transitionedHours.value[i] = 0f;
                    }
                    ts.SetDouble("lastUpdatedTotalHours", api.World.Calendar.TotalHours);
                }

                return slot?.Itemstack;
            }
            return base.OnTransitionNow(slot, props);
        }

        /// <summary>
        /// Makes sure a jar with contents has usable perish data. An existing state that has
        /// createdTotalHours but no transitionHours gets transitionHours = freshHours[0] / 7 (168
        /// becomes 24); any other existing state is left unchanged. Only a completely missing state
        /// is rebuilt below.
        /// </summary>
        private void RepairJarTransitionStateIfNeeded(ItemStack stack, Vintagestory.API.Common.IWorldAccessor world)
        {
            if (stack?.Attributes == null || api == null) return;

            string path = stack.Collectible?.Code?.Path ?? "";
            bool isOurJar = path.Contains("-filled") || path.Contains("sealed") ||
                            path.Contains("preserved") || path.Contains("-opened");
            if (!isOurJar) return;

            ITreeAttribute ts = stack.Attributes["transitionstate"] as ITreeAttribute;
            if (ts != null)
            {
                if (ts.HasAttribute("createdTotalHours") && !ts.HasAttribute("transitionHours"))
                {
                    // Without a freshHours array, 168 hours is assumed.
                    float freshRaw = (ts["freshHours"] as FloatArrayAttribute)?.value?[0] ?? 168f;
                    ts["transitionHours"] = new FloatArrayAttribute(new float[] { freshRaw / 7f });
                }
                return;
            }

            // Fallback path — container-side state missing entirely (very old jars, or state lost)
            string recipeCode = stack.Attributes.GetString("recipeCode", null);
            CookingRecipe jarRec = !string.IsNullOrEmpty(recipeCode) ? ApiAdditions.GetCookingRecipe(api, recipeCode) : null;

            // Uses the recipe's average perish hours when the recipe is known; otherwise 168 fresh
            // hours and one seventh of that for the transition.
            float metalFreshInt = jarRec?.PerishableProps?.FreshHours.avg ?? 168f;
            float metalTransInt = jarRec?.PerishableProps?.TransitionHours.avg ?? (metalFreshInt / 7f);

            float divFactor = 1.0f;
            if (path.Contains("-woodpreserved"))
            {
                divFactor = Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier;
                if (stack.Attributes.GetBool("beeswaxed", false))
                    divFactor += 2.0f; // Preservation factor 2
            }
            else if (path.Contains("-metalpreserved"))
            {
                divFactor = Config.ModSystemCannedGoodsConfig.MetalLidJarMultiplier;
            }

            // Preserved jars store hours multiplied by their factor. For example, wood with W = 3
            // plus wax gives 5, so 168 becomes 840 fresh and 24 becomes 120 transition hours.
            float fresh = metalFreshInt * divFactor;
            float trans = metalTransInt * divFactor;

            var rebuilt = new TreeAttribute();
            rebuilt["freshHours"] = new FloatArrayAttribute(new float[] { fresh });
            rebuilt["transitionHours"] = new FloatArrayAttribute(new float[] { trans });
            // Zero elapsed hours and a creation time of now make the rebuilt jar start fully
            // fresh.
            rebuilt["transitionedHours"] = new FloatArrayAttribute(new float[1]);
            rebuilt.SetDouble("createdTotalHours", world.Calendar.TotalHours);
            rebuilt.SetDouble("lastUpdatedTotalHours", world.Calendar.TotalHours);
            stack.Attributes["transitionstate"] = rebuilt;
        }

        /// <summary>
        /// Multiplies only the first entry of freshHours and transitionHours. transitionedHours is
        /// left alone, so progress already made stays the same number of hours.
        /// </summary>
        private static void ScaleJarFreshHours(ItemStack stack, float ratio)
        {
            var ts = stack?.Attributes?["transitionstate"] as ITreeAttribute;
            if (ts == null) return;
            FloatArrayAttribute fh = ts["freshHours"] as FloatArrayAttribute;
            if (fh?.value != null && fh.value.Length > 0) fh.value[0] *= ratio;
            FloatArrayAttribute th = ts["transitionHours"] as FloatArrayAttribute;
            if (th?.value != null && th.value.Length > 0) th.value[0] *= ratio;
        }

        /// <summary>
        /// Spoilage rate for a jar stored in a container. Wood-preserved jars return 1/W, or 1/(W +
        /// 2) when waxed; metal-preserved jars return 1/M; every other state and transition type
        /// returns 1. For example, W = 3 makes the jar spoil at a third of the normal rate.
        /// </summary>
        public override float GetContainingTransitionModifierContained(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType)
        {
            if (transType != EnumTransitionType.Perish) return 1f;

            var stack = inSlot.Itemstack;
            string path = stack?.Collectible?.Code?.Path ?? "";
            bool beeswaxed = stack?.Attributes?.GetBool("beeswaxed", false) == true;

            if (path.Contains("-woodpreserved"))
            {
                // Lower return value = slower spoilage.
                float factor = Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier + (beeswaxed ? 2.0f : 0f);
                return 1f / factor;
            }
            else if (path.Contains("-metalpreserved"))
            {
                return 1f / Config.ModSystemCannedGoodsConfig.MetalLidJarMultiplier;
            }
            return 1f;
        }

        public override float GetContainingTransitionModifierPlaced(IWorldAccessor world, BlockPos pos, EnumTransitionType transType)
        {
            if (transType != EnumTransitionType.Perish) return 1f;

            // Only ground storage piles are slowed; any other block entity gives 1.
            if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityGroundStorage groundStorage) return 1f;

            // The first preserved jar found in the pile decides the modifier for the whole pile;
            // other slots are skipped.
            foreach (ItemSlot slot in groundStorage.Inventory)
            {
                string path = slot?.Itemstack?.Collectible?.Code?.Path ?? "";
                if (path.StartsWith("jar-"))
                {
                    bool beeswaxed = slot?.Itemstack?.Attributes?.GetBool("beeswaxed", false) == true;
                    if (path.Contains("-woodpreserved"))
                    {
                        float factor = Config.ModSystemCannedGoodsConfig.WoodLidJarMultiplier + (beeswaxed ? 2.0f : 0f);
                        return 1f / factor;
                    }
                    else if (path.Contains("-metalpreserved"))
                    {
                        return 1f / Config.ModSystemCannedGoodsConfig.MetalLidJarMultiplier;
                    }
                }
            }
            return 1f;
        }

        /// <summary>
        /// A jar counts as rotten if either the rotted flag or its contents say so, and then gets
        /// the rotten-jar name.
        /// </summary>
        public override string GetHeldItemName(ItemStack itemStack)
        {
            bool rotten = itemStack?.Attributes?.GetBool("rotted", false) == true;
            if (!rotten)
                rotten = IsContentsRotten(itemStack?.Attributes?["contents"] as ITreeAttribute);
            if (!rotten)
                return base.GetHeldItemName(itemStack);
            return Lang.Get("gardario:jar-rotten-name");
        }

        /// <summary>
        /// Turns the stored preservedTotalDays into a localized date line, or returns null when it
        /// was never recorded (default -1). For example, with 108 days per year and 9 per month,
        /// 250.6 gives year 2, remainder 34, month index 3 (April) and day 8. Month indexes wrap
        /// modulo 12.
        /// </summary>
        private static string GetPreservedDateLine(ItemStack stack, IWorldAccessor world)
        {
            if (world == null) return null;
            double recordedDays = stack.Attributes.GetDouble("preservedTotalDays", -1.0);
            if (recordedDays < 0.0) return null;

            var calendar = world.Calendar;
            int daysPerYear = calendar.DaysPerYear;
            int daysPerMonth = calendar.DaysPerMonth;
            int totalDaysInt = (int)recordedDays;
            int year = totalDaysInt / daysPerYear;
            int remaining = totalDaysInt % daysPerYear;
            int monthIndex = remaining / daysPerMonth;
            int day = remaining % daysPerMonth + 1;

            string[] vanillaMonthKeys = { "January", "February", "March", "April", "May", "June",
                                          "July", "August", "September", "October", "November", "December" };
            string monthName = Lang.Get("month-" + vanillaMonthKeys[monthIndex % 12]);
            return Lang.Get("gardario:preservedOn", day, monthName, year);
        }

        /// <summary>
        /// Writes the jar's own name line first, then the temperature if it is above 40 °C. For
        /// jars with contents that are not rotten, it adds the servings and perish info. If a
        /// recipe code is present, preserved and opened jars then add seal status, nutrition facts
        /// and the preserved date, while filled and sealed jars list their ingredients.
        /// </summary>
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            ItemStack stack = inSlot?.Itemstack;
            if (stack?.Attributes == null) return;

            string path = stack.Collectible?.Code?.Path ?? "";
            bool isFilled = path.Contains("-filled");
            bool isWoodSealed = path.Contains("-woodsealed");
            bool isMetalSealed = path.Contains("-metalsealed");
            bool isWoodPreserved = path.Contains("-woodpreserved");
            bool isMetalPreserved = path.Contains("-metalpreserved");
            bool isOpened = path.Contains("-opened");

            bool showContents = isFilled || isWoodSealed || isMetalSealed || isWoodPreserved || isMetalPreserved || isOpened;

            dsc.AppendLine(stack.GetName());

            if (stack.Attributes.HasAttribute("temperature"))
            {
                float temperature = stack.Collectible?.GetTemperature(world, stack) ?? 20f;
                if (temperature > 40f)
                    dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)temperature));
            }

            if (!showContents) return;

            bool rotten = stack.Attributes.GetBool("rotted", false)
                          || IsContentsRotten(stack.Attributes["contents"] as ITreeAttribute);
            // A rotten jar shows only its name and temperature.
            if (rotten) return;

            float servings = stack.Attributes.GetFloat("quantityServings", 0f);
            string mealName = stack.Attributes.GetString("mealName", null);
            string jarRecipeCode = stack.Attributes.GetString("recipeCode", null);

            if (servings > 0)
            {
                // Rounded to one decimal place, and singular only when the rounded value is
                // exactly 1. For example, 0.96 shows as one serving.
                double servingsRounded = Math.Round(servings, 1);
                if (mealName != null)
                {
                    string key = servingsRounded == 1 ? "{0} serving of {1}" : "{0} servings of {1}";
                    dsc.AppendLine(Lang.Get(key, servingsRounded, mealName));
                }
                else
                {
                    string key = servingsRounded == 1 ? "{0} serving" : "{0} servings";
                    dsc.AppendLine(Lang.Get(key, servingsRounded));
                }
            }

            ItemStack[] contentStacks = GetNonEmptyContents(world, stack);
            if (contentStacks != null && contentStacks.Length > 0)
            {
                // Jar perish state
                var jarTrans = stack.Collectible.UpdateAndGetTransitionStates(world, inSlot);
                var jarPerish = jarTrans?.FirstOrDefault(s => s.Props.Type == EnumTransitionType.Perish);
                if (jarPerish != null) stack.Collectible.AppendPerishableInfoText(inSlot, dsc, world, jarPerish, false);
            }

            if (string.IsNullOrEmpty(jarRecipeCode)) return;

            ITreeAttribute contentsAttr = stack.Attributes["contents"] as ITreeAttribute;
            if (contentsAttr == null) return;
            ItemStack[] ingredientStacks = ExtractContentsStacks(contentsAttr, world);

            if (isWoodPreserved || isMetalPreserved || isOpened)
            {
                if ((isWoodPreserved || isMetalPreserved) && world != null)
                {
                    float containerTemp = stack.Collectible?.GetTemperature(world, stack) ?? 20f;
                    // The seal status line is hidden while the jar is too hot to touch.
                    if (containerTemp <= GlobalConstants.TooHotToTouchTemperature)
                    {
                        bool beeswaxed = stack.Attributes.GetBool("beeswaxed", false);
                        string statusMsg = (isWoodPreserved && beeswaxed) ? Lang.Get("gardario:jar-beeswaxed") : Lang.Get("Sealed.");
                        dsc.AppendLine($"<font color=\"lightgreen\">{statusMsg}</font>");
                    }
                }

                string nutritionBlock = BuildNutritionFacts(world, ingredientStacks);
                if (!string.IsNullOrEmpty(nutritionBlock))
                    dsc.AppendLine(nutritionBlock.TrimEnd());

                string preservedDate = GetPreservedDateLine(stack, world);
                if (preservedDate != null) dsc.AppendLine(preservedDate);
            }
            else
            {
                dsc.AppendLine(Lang.Get("Ingredients:"));
                foreach (ItemStack s in ingredientStacks)
                {
                    if (s == null) continue;
                    if (s.Collectible?.IsLiquid() == true)
                    {
                        // Liquids are shown in litres. For example, 250 items at 100 per litre
                        // gives 2.5L; without containable props, 1 item per litre is assumed.
                        float ipl = Vintagestory.GameContent.BlockLiquidContainerBase.GetContainableProps(s)?.ItemsPerLitre ?? 1f;
                        float litres = ipl > 0 ? s.StackSize / ipl : 0f;
                        dsc.AppendLine($"• {s.GetName()} {litres:0.#}L");
                    }
                    else
                    {
                        dsc.AppendLine($"• {s.GetName()} x{s.StackSize}");
                    }
                }
            }
        }

        /// <summary>
        /// Sums satiety per category and total health the same way EatFromJar does, but without
        /// freshness or serving scaling. Each category's satiety is rounded to a whole number.
        /// Returns an empty string when there is nothing to show.
        /// </summary>
        private static string BuildNutritionFacts(IWorldAccessor world, ItemStack[] contentStacks)
        {
            Dictionary<EnumFoodCategory, float> categoryTotals = new Dictionary<EnumFoodCategory, float>();
            float totalHealth = 0f;

            foreach (ItemStack s in contentStacks)
            {
                if (s == null) continue;
                FoodNutritionProperties nf = BlockMeal.GetIngredientStackNutritionProperties(world, s, null);
                if (nf == null) continue;
                categoryTotals.TryGetValue(nf.FoodCategory, out float cur);
                categoryTotals[nf.FoodCategory] = cur + nf.Satiety;
                totalHealth += nf.Health;
            }

            if (categoryTotals.Count == 0 && totalHealth == 0f) return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Lang.Get("Nutrition Facts"));
            foreach (KeyValuePair<EnumFoodCategory, float> kv in categoryTotals)
            {
                sb.AppendLine(Lang.Get("nutrition-facts-line-satiety", Lang.Get("foodcategory-" + kv.Key.ToString().ToLowerInvariant()), Math.Round(kv.Value)));
            }
            if (totalHealth != 0f)
                sb.AppendLine($"- {Lang.Get("Health: {0}{1} hp", totalHealth > 0 ? "+" : "", totalHealth)}");

            return sb.ToString();
        }

        /// <summary>
        /// Returns clones of the stored stacks, resolved against the world, so callers can change
        /// them without touching the jar's attributes. Entries that are not itemstacks are skipped.
        /// </summary>
        private static ItemStack[] ExtractContentsStacks(ITreeAttribute contentsAttr, IWorldAccessor world)
        {
            var list = new List<ItemStack>();
            foreach (var kvp in contentsAttr)
            {
                if (kvp.Value is ItemstackAttribute iAttr && iAttr.value != null)
                {
                    var s = iAttr.value.Clone();
                    s.ResolveBlockOrItem(world);
                    list.Add(s);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Compact text for a jar shown inside a container: name, servings, perish state and wax
        /// status, joined by newlines. Jars with no contents, or with rotten contents, show only
        /// their name. Returns an empty string when there is no stack or no world.
        /// </summary>
        public string GetContainedInfo(ItemSlot inSlot)
        {
            var stack = inSlot?.Itemstack;
            if (stack == null || api?.World == null) return "";

            string loreName = GetHeldItemName(stack);

            string path = stack.Collectible?.Code?.Path ?? "";
            bool isWithContents = path.Contains("-filled") || path.Contains("sealed") || path.Contains("preserved") || path.Contains("-opened");

            if (!isWithContents) return loreName;

            bool containsRot = stack.Attributes.GetBool("rotted", false)
                               || IsContentsRotten(stack.Attributes["contents"] as ITreeAttribute);

            if (containsRot) return loreName;

            List<string> lines = new List<string> { loreName };

            string servingsLine = GetServingsMealLine(stack);
            if (!string.IsNullOrEmpty(servingsLine)) lines.Add(servingsLine);

            string perishLine = GetCompactPerishLine(inSlot, api.World);
            if (!string.IsNullOrEmpty(perishLine))
            {
                // A perish text starting with a comma moves that comma to the end of the previous
                // line. For example, "3 servings" followed by ", fresh for 2 days" becomes "3
                // servings," and "fresh for 2 days".
                if (perishLine.StartsWith(", ") || perishLine.StartsWith(",")) {
                    if (lines.Count > 0)
                    {
                        lines[lines.Count - 1] = lines[lines.Count - 1] + ",";
                        perishLine = perishLine.StartsWith(", ") ? perishLine.Substring(2) : perishLine.Substring(1);
                    }
                }
                lines.Add(perishLine);
            }

            if (path.Contains("-woodpreserved") && stack.Attributes.GetBool("beeswaxed", false))
                lines.Add($"<font color=\"lightgreen\">{Lang.Get("gardario:jar-beeswaxed")}</font>");

            return string.Join("\n", lines);
        }

        public string GetContainedName(ItemSlot inSlot, int quantity)
        {
            var stack = inSlot?.Itemstack;
            if (stack == null) return "";

            string loreName = GetHeldItemName(stack);

            // Example: a quantity of 3 gives "3x" followed by the jar name.
            return quantity == 1 ? loreName : Lang.Get("{0}x {1}", quantity, loreName);
        }

        private static string GetServingsMealLine(ItemStack stack)
        {
            float servings = stack.Attributes.GetFloat("quantityServings", 0f);
            if (servings <= 0f) return null;

            string mealName = stack.Attributes.GetString("mealName", null);
            // Whole numbers print without decimals, other values with one decimal place. For
            // example, 2.0 gives "2" and 1.5 gives "1.5"; only the text "1" picks the singular
            // form.
            string servingStr = servings % 1f == 0f ? ((int)servings).ToString() : servings.ToString("0.#");

            if (!string.IsNullOrEmpty(mealName))
            {
                return servingStr == "1"
                    ? Lang.Get("1 serving of {0}", mealName)
                    : Lang.Get("{0} servings of {1}", servingStr, mealName);
            }
            return servingStr == "1" ? Lang.Get("1 serving") : Lang.Get("{0} servings", servingStr);
        }

        /// <summary>
        /// Returns "Rotten Food" when the flag is set or the contents are rotten. Otherwise it
        /// takes the game shelf's compact perish text with line breaks removed, or null when there
        /// are no contents or the text is empty.
        /// </summary>
        private string GetCompactPerishLine(ItemSlot inSlot, IWorldAccessor world)
        {
            var stack = inSlot?.Itemstack;
            if (stack == null || api == null) return null;
            if (stack.Attributes.GetBool("rotted", false)) return Lang.Get("Rotten Food");

            var contentStacks = GetNonEmptyContents(world, stack);
            if (contentStacks == null || contentStacks.Length == 0) return null;
            if (MealMeshCache.ContentsRotten(contentStacks)) return Lang.Get("Rotten Food");

            string perishLine = BlockEntityShelf.PerishableInfoCompact(api, inSlot, 0f, false)
                                    .Replace("\r\n", "").Replace("\n", "").Trim();
            if (!string.IsNullOrEmpty(perishLine)) return perishLine;

            return null;
        }
    }
}
