// The host's `chisel` and `wheel` lines: the held chisel edits one voxel of the looked-at chiseled
// block (the client's voxel-edit packet to the server's block entity), and the mouse wheel turns
// over the hotbar.
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace ModsHost
{
    public partial class HostSession
    {
        void Chisel(string[] a)
        {
            var sel = SelFor(Sapi.server);
            if (sel == null || Sapi.server.Accessor.GetBlockEntity(sel.Position) is not BlockEntityChisel be) { Out("Not looking at a chiseled block"); return; }
            var data = new[] { a[1], a[2], a[3], a[0] == "add" ? "1" : "0", a.Length > 4 ? a[4] : "0" }.Select(v => (byte)I(v)).ToArray();
            be.OnReceivedClientPacket(ServerPlayer, 1010, data);
            Out($"Chiseled ({a[0]}) voxel {a[1]} {a[2]} {a[3]} at {sel.Position}");
        }

        void Wheel(int delta)
        {
            var args = new MouseWheelEventArgs { delta = delta };
            Capi.Gui.LoadedGuis.OfType<HudHotbar>().First().OnMouseWheel(args);
            Out(args.IsHandled ? $"Wheel {delta}: taken" : $"Wheel {delta}: hotbar");
        }
    }
}
