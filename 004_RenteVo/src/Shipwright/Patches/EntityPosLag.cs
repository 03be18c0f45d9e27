using System;
using System.Collections.Concurrent;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using Vintagestory.Server.Systems;
using ConnectedClient = Vintagestory.Server.ConnectedClient;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Server → client wire-lag simulator (debug-only). Holds outgoing entity-position packets
    /// for a fixed delay in a ConcurrentQueue; drain runs on the main server thread when each
    /// packet's send-at timestamp has elapsed. Targets the server's
    /// Vintagestory.Server.ConnectedClient-typed send method.
    /// Set EntityPosLagPatch.LagMs to enable; default 0 = pass-through. Activation is via
    /// /ra ship lag &lt;ms&gt;; installer wires Harmony + per-tick drain.
    /// </summary>
    [HarmonyPatch]
    public static class EntityPosLagPatch
    {
        /// <summary>Delay applied to outgoing entity-pos packets, in milliseconds.</summary>
        public static volatile int LagMs = 0;

        /// <summary>Bypass guard: the drain re-sends through the same method the patch intercepts.</summary>
        [ThreadStatic] private static bool _bypassNext;

        /// <summary>
        /// Concurrent because the prefix runs on whatever thread sends, while Drain runs on the
        /// main server thread.
        /// </summary>
        private static readonly ConcurrentQueue<DelayedPosPacket> _queue = new ConcurrentQueue<DelayedPosPacket>();

        private readonly struct DelayedPosPacket
        {
            public readonly ConnectedClient Client;
            public readonly Packet_BulkEntityPosition Packet;
            public readonly long SendAtMillis;
            public DelayedPosPacket(ConnectedClient client, Packet_BulkEntityPosition packet, long sendAtMillis)
            {
                Client = client;
                Packet = packet;
                SendAtMillis = sendAtMillis;
            }
        }

        /// <summary>
        /// Targets ServerUdpNetwork.SendPacket_Threadsafe(ConnectedClient, Packet_BulkEntityPosition),
        /// pinned by its exact 2-arg signature.
        /// </summary>
        [HarmonyTargetMethod]
        public static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ServerUdpNetwork), "SendPacket_Threadsafe", new Type[]
            {
                typeof(ConnectedClient),
                typeof(Packet_BulkEntityPosition),
            });
        }

        [HarmonyPrefix]
        public static bool Prefix(ConnectedClient client, Packet_BulkEntityPosition contentPacket)
        {
            // Read of the volatile LagMs per packet, so a command changing it takes effect on the
            // next send.
            if (LagMs <= 0) return true;                    // pass-through path
            // Flag is per thread, so only the drain's own re-send on this same thread passes
            // through.
            if (_bypassNext) { _bypassNext = false; return true; }   // drain re-send
            // TickCount64 is monotonic; packets are queued in send order so SendAtMillis is
            // non-decreasing along the queue.
            long sendAt = Environment.TickCount64 + LagMs;   // monotonic ms; immune to wall-clock skew
            _queue.Enqueue(new DelayedPosPacket(client, contentPacket, sendAt));
            // Returning false suppresses the original send; the packet reaches the client only
            // through Drain.
            return false;                                    // skip original — packet is held
        }

        /// <summary>
        /// Drain dequeued items whose SendAtMillis has elapsed, re-invoke SendPacket_Threadsafe under
        /// the bypass flag, and stop at the first not-yet-ready item so ordering is preserved per tick.
        /// Called on the main server thread by EntityPosLagPatchInstaller's 15 ms game-tick listener.
        /// </summary>
        public static void Drain(ServerUdpNetwork udpNetwork)
        {
            if (udpNetwork is null) return;
            long now = Environment.TickCount64;
            while (_queue.TryPeek(out DelayedPosPacket peek))
            {
                // Stopping at the first unready packet keeps packets in their original send order.
                if (peek.SendAtMillis > now) break;
                if (!_queue.TryDequeue(out DelayedPosPacket pkt)) break;  // race with another drainer
                try
                {
                    // Set just before the re-send so the prefix lets this one call through;
                    // cleared in finally even if the send throws.
                    _bypassNext = true;
                    udpNetwork.SendPacket_Threadsafe(pkt.Client, pkt.Packet);
                }
                finally
                {
                    _bypassNext = false;
                }
            }
        }

        /// <summary>Drop queued packets without sending. Used by Uninstall to release memory.</summary>
        public static int DropQueued()
        {
            // Count returned so a caller can report how many held packets were discarded.
            int n = 0;
            while (_queue.TryDequeue(out _)) n++;
            return n;
        }

        public static int QueueDepth => _queue.Count;
    }

    /// <summary>
    /// Installer for the entity-pos lag patch. Mirrors EntityItemRideShipPatchInstaller
    /// pattern: creates Harmony under HarmonyId "rentevo.shipwright.entityposlag"
    /// and registers a 15 ms game-tick listener that drains the queue under the active LagMs.
    /// The ServerUdpNetwork is resolved by reflection from sapi.World.
    /// </summary>
    public static class EntityPosLagPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.entityposlag";
        private static Harmony _harmony;
        private static long _tickListenerId;
        private static ICoreServerAPI _sapi;
        private static ServerUdpNetwork _udpNetwork;

        public static bool Installed => _harmony != null;

        /// <summary>
        /// Installs the entity-pos lag patch. LagMs is opt-in (default 0 = pass-through);
        /// Install registers the Harmony prefix and the drain listener so the seam is
        /// live before /ra ship lag flips the value.
        /// </summary>
        public static void Install(ICoreServerAPI sapi)
        {
            // Second Install is ignored; the first sapi and listener stay in use.
            if (_harmony != null) return;
            _sapi = sapi;
            _udpNetwork = TryResolveUdpNetwork(sapi);

            if (_udpNetwork == null)
            {
                sapi.Logger.Warning(
                    "[Shipwright] EntityPosLagPatch: failed to resolve ServerUdpNetwork; /ra ship lag will be " +
                    "a no-op until the server-internal field name changes back. The prefix is still installed " +
                    "(so packets queue correctly), but the drain has nowhere to dispatch them.");
            }

            // The drain listener is registered even if patching fails, so Uninstall always has a
            // listener id to remove.
            _harmony = new Harmony(HarmonyId);
            try
            {
                _harmony.CreateClassProcessor(typeof(EntityPosLagPatch)).Patch();
                sapi.Logger.Notification("[Shipwright] EntityPosLagPatch installed (entity-pos UDP send hook ready; /ra ship lag <ms> activates).");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[Shipwright] EntityPosLagPatch install failed: " + ex.Message + "\n" + ex.StackTrace);
            }

            // With a null network Drain returns at once, so held packets stay queued until
            // Uninstall drops them.
            _tickListenerId = sapi.Event.RegisterGameTickListener(_ => EntityPosLagPatch.Drain(_udpNetwork), 15);
        }

        private static ServerUdpNetwork TryResolveUdpNetwork(ICoreServerAPI sapi)
        {
            try
            {
                IServerWorldAccessor w = sapi.World;
                // Tries a property then a field of the same name, since the member is looked up by
                // name on the runtime type.
                var prop = w.GetType().GetProperty("ServerUdpNetwork",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (prop != null)
                {
                    return prop.GetValue(w) as ServerUdpNetwork;
                }
                var f = w.GetType().GetField("ServerUdpNetwork",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null)
                {
                    return f.GetValue(w) as ServerUdpNetwork;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Resets LagMs, drops queued packets, unregisters the drain listener and removes the patch.
        /// </summary>
        public static void Uninstall()
        {
            if (_harmony == null) return;
            // LagMs is zeroed before dropping so new sends pass through instead of refilling the
            // queue.
            EntityPosLagPatch.LagMs = 0;
            EntityPosLagPatch.DropQueued();
            if (_sapi != null && _tickListenerId != 0)
            {
                // Failures during teardown are swallowed so the remaining state is still reset.
                try { _sapi.Event.UnregisterGameTickListener(_tickListenerId); } catch (Exception) { }
            }
            try { _harmony.UnpatchAll(HarmonyId); } catch (Exception) { }
            _harmony = null;
            _sapi = null;
            _udpNetwork = null;
            _tickListenerId = 0;
        }
    }
}
