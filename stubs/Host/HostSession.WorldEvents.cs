// The host's lines for world events the game raises on its own: a creature killed by the player, a
// fall, a trip through a static translocator, lightning, a temporal storm and a generated structure.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace ModsHost
{
    public partial class HostSession
    {
        void WorldEvent(string verb, string[] a)
        {
            var player = ServerPlayer.Entity;
            switch (verb)
            {
                case "kill":
                    // A creature of that code beside the player, which the player strikes dead (the server's OnEntityDeath).
                    var mob = new EntityAgent();
                    mob.Properties.Code = new AssetLocation(a[0]);
                    mob.Pos.SetPos(player.Pos.X + 1, player.Pos.Y, player.Pos.Z);
                    Sapi.server.SpawnEntity(mob);
                    mob.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Player, SourceEntity = player });
                    Out($"Killed {mob.Code}");
                    break;
                case "fall":
                    // Landing after a fall of that many blocks: one damage per block past three; a deadly fall respawns the player.
                    float damage = Math.Max(0, F(a[0]) - 3);
                    if (damage <= 0 || !player.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Fall, Type = EnumDamageType.Gravity }, damage)) { Out($"Fell {a[0]} blocks unhurt"); break; }
                    Out($"Fell {a[0]} blocks: {damage} damage");
                    if (!player.Alive) { player.Revive(); Out("You died and respawn"); }
                    break;
                case "translocate":
                    // The player steps into the looked-at static translocator, linked to the given position.
                    var sel = SelFor(Sapi.server);
                    if (sel == null || Sapi.server.Accessor.GetBlockEntity(sel.Position) is not BlockEntityStaticTranslocator tl) { Out("Not looking at a static translocator"); break; }
                    tl.tpLocation = new BlockPos(I(a[0]), I(a[1]), I(a[2]));
                    tl.OnEntityCollide(player);
                    ClientPlayer.Entity.Pos.SetPos(player.Pos.X, player.Pos.Y, player.Pos.Z);
                    Out($"Translocated to {player.Pos.X} {player.Pos.Y} {player.Pos.Z}");
                    break;
                case "lightning":
                    Sapi.ModLoader.GetModSystem<WeatherSystemServer>().SpawnLightningFlash(new Vec3d(F(a[0]), F(a[1]), F(a[2])));
                    Out($"Lightning strikes at {a[0]} {a[1]} {a[2]}");
                    break;
                case "storm":
                    Sapi.ModLoader.GetModSystem<SystemTemporalStability>().StormData.nowStormActive = a[0] == "on";
                    Out(a[0] == "on" ? "A temporal storm begins" : "The temporal storm ends");
                    break;
                case "structure":
                    // Worldgen placed a structure there: it is listed in the map region holding its centre.
                    var loc = new Cuboidi(I(a[1]), I(a[2]), I(a[3]), I(a[4]), I(a[5]), I(a[6]));
                    var key = ((int)Math.Floor((loc.X1 + loc.X2) / 2.0 / Sapi.server.RegionSize), (int)Math.Floor((loc.Z1 + loc.Z2) / 2.0 / Sapi.server.RegionSize));
                    if (!Sapi.server.MapRegions.TryGetValue(key, out var region)) Sapi.server.MapRegions[key] = region = new MapRegion();
                    region.GeneratedStructures.Add(new GeneratedStructure { Code = a[0], Location = loc });
                    Out($"Structure {a[0]} at {loc.X1} {loc.Y1} {loc.Z1} .. {loc.X2} {loc.Y2} {loc.Z2}");
                    break;
            }
        }
    }
}
