// The host: does the game's part of starting the program. It loads each part (modinfo, assets),
// creates every ModSystem on each side, runs their start phases, joins one player and then carries
// out the typed lines (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace ModsHost
{
    public partial class HostSession
    {
        public Universe Universe;
        public ServerCoreAPI Sapi;
        public ClientCoreAPI Capi;
        public PlayerState PlayerState;
        public ServerPlayer ServerPlayer;
        public ClientPlayer ClientPlayer;
        ServerEventManager ServerEvents => (ServerEventManager)Sapi.server.Events;
        public Action<string> Out;
        public const int StepMs = 100;
        float heldSeconds;

        // Mono.Cairo imports "libcairo-2.dll"; on this system the library is libcairo.so.2.
        static HostSession() => NativeLibrary.SetDllImportResolver(typeof(Cairo.Context).Assembly, (name, asm, path) => name == "libcairo-2.dll" ? NativeLibrary.Load("libcairo.so.2") : IntPtr.Zero);

        public static string FindRepoRoot(string start)
        {
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Mods.slnx"))) return d.FullName;
            return null;
        }

        /// <summary>Loads every part folder (or only those named) and starts the program.</summary>
        public static HostSession Boot(string repoRoot, string dataPath, Action<string> output, params string[] onlyParts)
        {
            var s = new HostSession { Out = output };
            Logger.Output = output;
            Directory.CreateDirectory(dataPath);
            s.Universe = new Universe { DataPath = dataPath };
            s.Universe.LoadSaveData();
            var assets = new AssetManager();
            assets.Roots.Add(Path.Combine(repoRoot, "stubs", "Host", "assets"));

            var mods = new List<(Mod mod, Assembly asm)> { (new Mod { Info = new ModInfo { ModID = "game", Name = "Stand-in game", Version = "1.0" } }, typeof(Vintagestory.GameContent.GameContentStandIn).Assembly) };
            // Parts, then outside mods that stand in stubs/ with a modinfo (e.g. stubs/StatusHud, named "StatusHud").
            foreach (var dir in Directory.GetDirectories(repoRoot, "0*_*").OrderBy(d => d).Concat(Directory.GetDirectories(Path.Combine(repoRoot, "stubs"))))
            {
                var csproj = Directory.GetFiles(dir, "*.csproj").FirstOrDefault();
                var infoFile = Path.Combine(dir, "modinfo.json");
                if (csproj == null || !File.Exists(infoFile)) continue;
                // A part not yet in the build has no assembly beside the host.
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(csproj) + ".dll"))) continue;
                if (onlyParts.Length > 0 && !onlyParts.Any(p => Path.GetFileName(dir).StartsWith(p))) continue;
                var info = JObject.Parse(File.ReadAllText(infoFile));
                var mod = new Mod { Info = new ModInfo { ModID = info["modid"]?.ToString(), Name = info["name"]?.ToString(), Version = info["version"]?.ToString() }, FolderPath = dir, SourcePath = dir };
                assets.Roots.Add(Path.Combine(dir, "assets"));
                mods.Add((mod, Assembly.Load(Path.GetFileNameWithoutExtension(csproj))));
            }
            assets.Scan();
            AssetLoader.LoadLang(assets);

            s.Sapi = new ServerCoreAPI(s.Universe, assets);
            s.Capi = new ClientCoreAPI(s.Universe, assets);
            var apis = new CoreApiBase[] { s.Sapi, s.Capi };
            foreach (var api in apis)
            {
                foreach (var (mod, asm) in mods)
                {
                    var m = new Mod { Info = mod.Info, FolderPath = mod.FolderPath, SourcePath = mod.SourcePath, Logger = new Logger((api.Side == EnumAppSide.Server ? "Server " : "Client ") + mod.Info.ModID) };
                    var systems = new List<ModSystem>();
                    foreach (var t in asm.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                    {
                        var sys = (ModSystem)Activator.CreateInstance(t);
                        sys.SetMod(m);
                        if (sys.ShouldLoad(api.Side)) systems.Add(sys);
                    }
                    m.Systems = systems;
                    api.Loader.ModList.Add(m);
                    api.Loader.SystemList.AddRange(systems);
                }
                api.Loader.SystemList.Sort((a, b) => a.ExecuteOrder().CompareTo(b.ExecuteOrder()));
            }

            s.Phase(apis, (sys, api) => sys.StartPre(api));
            s.Phase(apis, (sys, api) => sys.Start(api));
            s.Phase(apis, (sys, api) => sys.AssetsLoaded(api));
            foreach (var api in apis) AssetLoader.LoadCollectibles(api.WorldBase, assets);
            // Server AssetsFinalize runs before the client's, and ClientTakesServerCollectibles
            // then deep-copies the server's collectible attributes onto client collectibles
            // matched by block-or-item and code, in place of the game sending finalized
            // collectibles to a joining client over the network.
            s.Phase(new CoreApiBase[] { s.Sapi }, (sys, api) => sys.AssetsFinalize(api));
            s.ClientTakesServerCollectibles();
            s.Phase(new CoreApiBase[] { s.Capi }, (sys, api) => sys.AssetsFinalize(api));
            foreach (var api in apis)
                foreach (var c in api.WorldBase.Collectibles.ToList())
                    s.Safe(() => c.OnLoaded(api), $"{c.Code}.OnLoaded");
            foreach (var sys in s.Sapi.Loader.SystemList) s.Safe(() => sys.StartServerSide(s.Sapi), sys.GetType().Name + ".StartServerSide");
            foreach (var sys in s.Capi.Loader.SystemList) s.Safe(() => sys.StartClientSide(s.Capi), sys.GetType().Name + ".StartClientSide");
            // Both sides run in one process here, so the network stubs reach the other side's
            // block entities, the shared player and slot clicks through these delegates instead of
            // through packets over a connection.
            s.Sapi.network.ClientBlockEntityAt = pos => s.Capi.client.Accessor.GetBlockEntity(pos);
            s.Capi.network.ServerBlockEntityAt = pos => s.Sapi.server.Accessor.GetBlockEntity(pos);
            s.Capi.network.LocalPlayer = () => s.ServerPlayer;
            s.Capi.network.ClientPacket = p => s.OnSlotClick(p);
            s.Capi.ChatLine = line => s.Execute(line);
            var sev = (ServerEventManager)s.Sapi.server.Events;
            sev.TriggerRunPhase(EnumServerRunPhase.ModsAndConfigReady);
            sev.TriggerSaveGameLoaded();
            sev.TriggerRunPhase(EnumServerRunPhase.GameReady);
            sev.TriggerRunPhase(EnumServerRunPhase.WorldReady);
            sev.TriggerRunPhase(EnumServerRunPhase.RunGame);
            s.JoinPlayer();
            s.Pump();
            return s;
        }

        void Phase(CoreApiBase[] apis, Action<ModSystem, ICoreAPI> run)
        {
            foreach (var api in apis)
                foreach (var sys in api.Loader.SystemList.ToList())
                    Safe(() => run(sys, api), sys.GetType().Name);
        }

        public bool Safe(Action a, string what)
        {
            try { a(); return true; }
            catch (Exception e) { Out($"[Host Error] {what}: {e}"); return false; }
        }

        EntityPlayer CreatePlayerEntity(GameWorldBase world)
        {
            var e = new EntityPlayer { PlayerUID = PlayerState.Uid };
            e.Pos.SetPos(0.5, Universe.SeaLevel + 1, 0.5);
            if (world.EntityTypes.TryGetValue(new AssetLocation("game:player"), out var props)) world.AddBehaviors(e, props);
            else e.Properties.Code = new AssetLocation("game:player");
            return e;
        }

        void JoinPlayer()
        {
            PlayerState = new PlayerState { OnMessage = m => Out(m) };
            PlayerState.Inventory.ServerWorld = () => Sapi.server;
            PlayerState.Inventory.ServerEntity = () => ServerPlayer.Entity;
            foreach (var inv in new InventoryBase[] { PlayerState.Inventory.Hotbar, PlayerState.Inventory.Backpack, PlayerState.Inventory.Character, PlayerState.Inventory.Mouse }) inv.Api = Sapi;
            ServerPlayer = new ServerPlayer(PlayerState);
            ClientPlayer = new ClientPlayer(PlayerState);
            Sapi.server.Players.Add(ServerPlayer);
            Sapi.server.Clients[ServerPlayer.ClientId] = new ConnectedClient { Id = ServerPlayer.ClientId, Player = ServerPlayer };
            Capi.client.Players.Add(ClientPlayer);
            ServerPlayer.PlayerEntity = CreatePlayerEntity(Sapi.server);
            ClientPlayer.PlayerEntity = CreatePlayerEntity(Capi.client);
            PlayerState.WorldData.EntityControls = ServerPlayer.PlayerEntity.Controls;
            Safe(() => ServerEvents.TriggerPlayerCreate(ServerPlayer), "PlayerCreate");
            Safe(() => Sapi.server.SpawnEntity(ServerPlayer.PlayerEntity), "server player spawn");
            Safe(() => Capi.client.SpawnEntity(ClientPlayer.PlayerEntity), "client player spawn");
            Safe(() => ServerEvents.TriggerPlayerJoin(ServerPlayer), "PlayerJoin");
            Safe(() => ServerEvents.TriggerPlayerNowPlaying(ServerPlayer), "PlayerNowPlaying");
            Safe(() => ((ClientEventManager)Capi.client.Events).TriggerLevelFinalize(), "LevelFinalize");
        }

        /// <summary>Brings the client's mirror up to date and delivers the packets in flight.</summary>
        public void Pump()
        {
            // Queued packets and block entity syncs are handled synchronously, for at most ten
            // rounds per call, so whatever is still pending after that waits for the next Pump.
            for (int round = 0; round < 10 && (Universe.PendingClientSync.Count > 0 || Universe.Packets.Count > 0); round++)
            {
                foreach (var pos in Universe.PendingClientSync.ToList())
                {
                    Universe.PendingClientSync.Remove(pos);
                    Safe(() => SyncBlockEntity(pos), "client sync at " + pos);
                }
                while (Universe.Packets.Count > 0)
                {
                    var (toClient, channel, type, data, _) = Universe.Packets.Dequeue();
                    var net = toClient ? Capi.network : Sapi.network;
                    if (net.Channels.TryGetValue(channel, out var ch)) Safe(() => ch.Deliver(type, data, ServerPlayer), $"packet {type.Name}");
                }
            }
            ClientPlayer.PlayerEntity.WatchedAttributes.CopyFrom(ServerPlayer.PlayerEntity.WatchedAttributes);
            SyncChunkyEntities();
        }

        void SyncBlockEntity(BlockPos pos)
        {
            var sbe = Sapi.server.Accessor.GetBlockEntity(pos);
            var cacc = Capi.client.Accessor;
            var cbe = cacc.GetBlockEntity(pos);
            if (sbe == null) { if (cbe != null) cacc.RemoveBlockEntity(pos); return; }
            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            sbe.ToTreeAttributes(tree);
            if (cbe == null || cbe.GetType() != sbe.GetType())
            {
                cbe = cacc.CreateBlockEntity(Universe.ClassRegistry.GetBlockEntityClass(sbe.GetType()), pos);
                if (cbe == null) return;
                cbe.FromTreeAttributes(tree, Capi.client);
                cbe.Initialize(Capi);
            }
            else cbe.FromTreeAttributes(tree, Capi.client);
        }

        /// <summary>Advances the game clock by whole steps.</summary>
        public void Advance(float seconds)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds * 1000 / StepMs));
            for (int i = 0; i < steps; i++) Step();
        }

        void Step()
        {
            // Each step advances the clock by the fixed StepMs of 100 ms, unlike the game, whose
            // tick length follows real elapsed time; Advance(0.3f) gives three steps, and any
            // request under 50 ms still gives one.
            float dt = StepMs / 1000f;
            Universe.ElapsedMs += StepMs;
            Universe.Calendar.Tick(dt);
            Sapi.server.Events.RunUntil(Universe.ElapsedMs);
            Sapi.server.TickEntities(dt);
            foreach (var c in Sapi.server.Clients.Values) c.UpdateTracking(Sapi.server.Entities.Values);
            Pump();
            Capi.client.Events.RunUntil(Universe.ElapsedMs);
            Capi.client.TickEntities(dt);
            ((ClientEventManager)Capi.client.Events).RenderFrame(dt);
            foreach (var dialog in Capi.Platform.OpenedGuis.ToList()) Safe(() => dialog.OnRenderGUI(dt), dialog.GetType().Name + ".OnRenderGUI");
            Pump();
        }

        /// <summary>Leaves the world: saves it (as `save`), then disposes every system.</summary>
        public void Shutdown()
        {
            Safe(Save, "world save");
            foreach (var api in new CoreApiBase[] { Capi, Sapi })
                foreach (var sys in api.Loader.SystemList) Safe(() => sys.Dispose(), sys.GetType().Name + ".Dispose");
        }
    }
}
