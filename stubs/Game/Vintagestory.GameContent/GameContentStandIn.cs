// Plain stand-in for the game's own content mod: registers the game classes the stand-in provides.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class GameContentStandIn : ModSystem
    {
        public override double ExecuteOrder() => 0;
        public override void Start(ICoreAPI api)
        {
            // Registers only these few block, item, entity and behavior classes; the game's own
            // content mods register many more.
            api.RegisterBlockClass("BlockSmeltingContainer", typeof(BlockSmeltingContainer));
            api.RegisterBlockClass("BlockSmeltedContainer", typeof(BlockSmeltedContainer));
            api.RegisterItemClass("ItemFirestarter", typeof(ItemFirestarter));
            api.RegisterItemClass("ItemMetalPlate", typeof(ItemMetalPlate));
            api.RegisterItemClass("ItemChisel", typeof(ItemChisel));
            api.RegisterItemClass("ItemThrowable", typeof(ItemThrowable));
            api.RegisterBlockClass("BlockLiquidContainerBase", typeof(BlockLiquidContainerBase));
            api.RegisterBlockEntityClass("Bucket", typeof(BlockEntityBucket));
            api.RegisterBlockBehaviorClass("CanIgnite", typeof(BlockBehaviorCanIgnite));
            api.RegisterBlockClass("BlockGroundStorage", typeof(BlockGroundStorage));
            api.RegisterBlockEntityClass("GroundStorage", typeof(BlockEntityGroundStorage));
            api.RegisterBlockEntityClass("Chisel", typeof(BlockEntityChisel));
            api.RegisterBlockEntityClass("Transient", typeof(BlockEntityTransient));
            api.RegisterBlockEntityClass("Lantern", typeof(BELantern));
            api.RegisterBlockEntityClass("StaticTranslocator", typeof(BlockEntityStaticTranslocator));
            api.RegisterBlockEntityClass("Firepit", typeof(BlockEntityFirepit));
            api.RegisterBlockClass("BlockMeal", typeof(BlockMeal));
            api.RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
            api.RegisterEntityBehaviorClass("bodytemperature", typeof(EntityBehaviorBodyTemperature));
            api.RegisterEntityBehaviorClass("seatable", typeof(EntityBehaviorSeatable));
            api.RegisterEntityBehaviorClass("temporalstability", typeof(EntityBehaviorTemporalStabilityAffected));
            api.RegisterCollectibleBehaviorClass("Wearable", typeof(CollectibleBehaviorWearable));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            var dlg = new GuiDialogCharacterBase(api);
            api.Gui.RegisterDialog(dlg, new Vintagestory.Client.NoObf.HudHotbar(api));
            api.Input.RegisterHotKey("characterdialog", "Character dialog", GlKeys.C);
            api.Input.SetHotKeyHandler("characterdialog", k => { dlg.Toggle(); return true; });
            var escapeMenu = new Vintagestory.Client.NoObf.GuiDialogEscapeMenu(api);
            api.Gui.RegisterDialog(escapeMenu);
            api.Input.RegisterHotKey("escapemenudialog", "Escape menu", GlKeys.Unknown);
            api.Input.SetHotKeyHandler("escapemenudialog", k => { escapeMenu.Toggle(); return true; });
        }
    }
}
