/*
 * Lays out one dialog over a block entity's inventory. Every slot grid sends its packets to the
 * server through SendInvPacket. The furnace pushes the status line through Update, and closing the
 * dialog sends BlockEntityBrickFurnace.PacketIdClose.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>The brick furnace's dialog: its eight slots and a line for the temperature and what the crucible will make.</summary>
public class GuiDialogBrickFurnace : GuiDialogBlockEntity
{
    public GuiDialogBrickFurnace(string dialogTitle, IInventory inventory, BlockPos pos, ICoreClientAPI capi) : base(dialogTitle, pos, capi)
    {
        // Single slots are 54 by 54, so the four-wide top grid is 216 (4 × 54) wide.
        ElementBounds slot(double x, double y) => ElementBounds.Fixed(x, y, 54, 54);
        // The composer key contains the position, so dialogs for different furnaces get different
        // keys. Slots 3–6 sit in the top row, slot 1 sits above slot 0 on the left, and slots 2
        // and 7 sit to the right.
        SingleComposer = capi.Gui.CreateCompo("brickfurnace-" + pos, ElementStdBounds.AutosizedMainDialog)
            .AddShadedDialogBG(ElementBounds.Fill)
            .AddDialogTitleBar(dialogTitle, () => TryClose())
            .AddItemSlotGrid(inventory, SendInvPacket, 4, new[] { 3, 4, 5, 6 }, ElementBounds.Fixed(0, 30, 216, 54))
            .AddItemSlotGrid(inventory, SendInvPacket, 1, new[] { 1 }, slot(0, 100))
            .AddItemSlotGrid(inventory, SendInvPacket, 1, new[] { 0 }, slot(0, 170))
            .AddItemSlotGrid(inventory, SendInvPacket, 1, new[] { 2 }, slot(120, 100))
            .AddItemSlotGrid(inventory, SendInvPacket, 1, new[] { 7 }, slot(180, 100))
            .AddDynamicText("", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 240, 300, 40), "outputText")
            .Compose();
    }

    /// <summary>
    /// Finds the text element by the "outputText" key given at composition, so the key must stay
    /// the same in both places.
    /// </summary>
    public void Update(string text) => SingleComposer.GetDynamicText("outputText").SetNewText(text);

    /// <summary>
    /// Every slot grid passes its packet here, and it is sent to the block entity at this dialog's
    /// position.
    /// </summary>
    private void SendInvPacket(object packet) =>
        capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, packet);

    public override void OnGuiClosed() => capi.Network.SendBlockEntityPacket(BlockEntityPosition, BlockEntityBrickFurnace.PacketIdClose);
}
