/*
 * Abstract base for block-entity dialogs that keeps the inventory, block position and client API
 * for subclasses. Packets are sent by reflection: the client network object is searched once for a
 * one-parameter method that accepts the packet, and the result is cached for later sends. Composer
 * elements are redrawn through a reflected "Redraw" method, cached per element type in a
 * dictionary shared by every dialog. Closing the dialog closes the inventory for the local player
 * and removes any tick listener a subclass stored in redrawListenerId.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Gui;

public abstract class GuiDialogGardaRioBase : GuiDialogBlockEntity
{
    protected readonly IInventory inv;
    protected readonly BlockPos bePos;
    protected readonly ICoreClientAPI clientApi;
    /// <summary>
    /// Set on the first successful lookup and never reset, so later packets reuse the method found
    /// for the first packet's type.
    /// </summary>
    private MethodInfo sendPacketMethod;
    /// <summary>
    /// Zero means no listener is registered, and OnGuiClosed resets it to zero after unregistering.
    /// </summary>
    protected long redrawListenerId;

    protected GuiDialogGardaRioBase(string dialogTitle, IInventory inv, BlockPos pos, ICoreClientAPI capi)
        : base(dialogTitle, pos, capi)
    {
        this.inv = inv;
        this.bePos = pos;
        this.clientApi = capi;
    }

    protected void SendInventoryPacket(object packet)
    {
        if (packet == null) return;
        if (sendPacketMethod == null)
        {
            sendPacketMethod = FindNetworkSender(packet.GetType());
            if (sendPacketMethod == null)
            {
                clientApi.Logger.Warning("[ICG] Could not find Network sender for: " + packet.GetType().FullName);
                return;
            }
        }
        try
        {
            sendPacketMethod.Invoke(clientApi.Network, new object[] { packet });
        }
        catch (Exception ex)
        {
            clientApi.Logger.Error("[ICG] Failed sending inventory packet: " + ex);
        }
    }

    private MethodInfo FindNetworkSender(Type packetType)
    {
        if (clientApi.Network == null) return null;
        // Non-public methods are searched as well as public ones.
        MethodInfo[] methods = clientApi.Network.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo bestMethod = null;
        foreach (MethodInfo method in methods)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 1) continue;
            Type parameterType = parameters[0].ParameterType;
            if (!parameterType.IsAssignableFrom(packetType)) continue;
            // A compatible method whose name contains "Send" in any case wins at once. Otherwise
            // the first compatible method seen is kept as a fallback.
            if (method.Name.IndexOf("Send", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bestMethod = method;
                break;
            }
            bestMethod ??= method;
        }
        return bestMethod;
    }

    /// <summary>
    /// Null results are cached too, so an element type without Redraw is looked up only once.
    /// </summary>
    private static readonly Dictionary<Type, MethodInfo> RedrawMethodCache = new Dictionary<Type, MethodInfo>();

    protected void RedrawElement(string key)
    {
        var el = SingleComposer?.GetElement(key);
        if (el == null) return;
        Type elType = el.GetType();
        if (!RedrawMethodCache.TryGetValue(elType, out MethodInfo m))
        {
            m = elType.GetMethod("Redraw", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            RedrawMethodCache[elType] = m;
        }
        m?.Invoke(el, null);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // The null-conditional call covers a dialog built without an inventory.
        inv?.Close(clientApi.World.Player);
        if (redrawListenerId != 0)
        {
            clientApi.Event.UnregisterGameTickListener(redrawListenerId);
            redrawListenerId = 0;
        }
    }

    /// <summary>
    /// Returning false lets input the dialog does not use reach the rest of the client.
    /// </summary>
    public override bool CaptureAllInputs() => false;

    public static bool IsGuiOpen<T>(ICoreClientAPI capi) where T : GuiDialog
    {
        // The loop runs over an array copy of the open-dialog collection rather than the live
        // collection.
        GuiDialog[] openedGuis = capi.Gui.OpenedGuis.ToArray();
        foreach (GuiDialog dialog in openedGuis)
        {
            if (dialog is T) return true;
        }
        return false;
    }
}
