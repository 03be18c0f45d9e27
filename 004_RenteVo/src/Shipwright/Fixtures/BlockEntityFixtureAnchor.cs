using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Seating;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// <para>Base block entity for the anchor block of a multiblock fixture.</para>
    ///
    /// <para>The fixture-anchor BE is a thin shell around
    /// <see cref="EntityBehaviorSeatable"/>: when the fixture uses manning it registers one
    /// <see cref="Vintagestory.API.Common.IMountableSeat"/> on its host ship, which makes the
    /// block a mountable feature the existing mounting path handles end-to-end.</para>
    ///
    /// <para>Every server tick the anchor reads the seat's passenger as the current manner,
    /// accumulates ship-motion distance for mastery credit and then runs the per-tick hooks
    /// of the concrete fixture.</para>
    ///
    /// <para>Sibling BEs chain through the existing <c>BlockEntityFixtureSibling.OnBlockRemoved</c>
    /// path: any sibling removal triggers the placement engine to break every sibling, which
    /// fires the anchor's <c>OnBlockRemoved</c>, which deregisters the seat.</para>
    /// </summary>
    public abstract class BlockEntityFixtureAnchor : BlockEntity, IShipSeatConfigSource
    {
        private const string KEY_TEMPLATE_ID = "ra:fix:templateId";
        private const string KEY_MANNER_UID = "ra:fix:mannerUid";
        private const string KEY_SEAT_ID = "ra:fix:seatId";
        private const string KEY_SIBLINGS = "ra:fix:siblings";

        public string MultiblockTemplateId { get; protected set; } = "";
        public long MannerEntityId { get; protected set; }
        public string AssignedSeatId { get; protected set; } = "";

        /// <summary>
        /// Live absolute world positions of every claimed sibling block. Restored from
        /// tree; refreshed by the matcher on each placement/teardown.
        /// </summary>
        private List<BlockPos> _siblingPositions = new List<BlockPos>();

        protected int _registeredSubDimId;
        protected EntityChunkyShip _hostShip;
        protected IMountableSeat _seat;
        protected long _tickListenerId;

        /// <summary>
        /// Mastery template credited with the ship-motion distance this fixture accrues.
        /// </summary>
        protected abstract string FixtureMasteryTemplateId { get; }
        protected abstract SeatConfig BuildSeatConfig(string seatId);

        /// <summary>
        /// IShipSeatConfigSource — returns a fresh SeatConfig when the requested seat
        /// id matches the one this anchor owns, null otherwise.
        /// </summary>
        public SeatConfig TryBuildSeatConfig(string seatId)
        {
            if (!UsesManning) return null;   // fixtures without manning don't register seats at all
            if (string.IsNullOrEmpty(seatId) || seatId != AssignedSeatId) return null;
            return BuildSeatConfig(seatId);
        }

        /// <summary>
        /// Snapshot of live sibling positions.
        /// </summary>
        public IReadOnlyList<BlockPos> GetSiblingPositions() => _siblingPositions;

        /// <summary>
        /// Server-side framework hook — called by the matcher right after a successful
        /// match (with the live sibling positions) and at teardown (with an empty list).
        /// Marked dirty so the list serialises.
        /// </summary>
        public void SetSiblingPositions(IReadOnlyList<BlockPos> positions)
        {
            _siblingPositions.Clear();
            if (positions != null)
            {
                foreach (BlockPos p in positions) if (p != null) _siblingPositions.Add(p.Copy());
            }
            MarkDirty();
        }

        /// <summary>
        /// The seat this anchor registered on its host ship, or null when none is registered.
        /// </summary>
        public IMountableSeat GetCachedSeat() => _seat;

        // -------------------------------------------------------------------
        // Per-fixture behaviour overrides
        // -------------------------------------------------------------------

        /// <summary>
        /// When <c>false</c>, the anchor does NOT register a seat on its host ship.
        /// Defaults true.
        /// </summary>
        protected virtual bool UsesManning => true;

        /// <summary>
        /// When <c>false</c>, the anchor does NOT accumulate passive ship-motion mastery.
        /// </summary>
        protected virtual bool AccruesDistanceFromShipMotion => true;

        /// <summary>
        /// Single integration point for motion credit: hands the travelled centimetres
        /// to the mastery tracker for the current manner.
        /// </summary>
        protected virtual void DispatchMotionMasteryCredit(long cmThisTick)
        {
            if (cmThisTick <= 0L) return;
            IServerPlayer player = TryResolveMannerAsServerPlayer();
            if (player == null) return;
            Mastery.ShipwrightMasteryTracker.AddCount(player, FixtureMasteryTemplateId, cmThisTick);
        }

        /// <summary>
        /// Resolves the current <see cref="MannerEntityId"/> to the server-side
        /// <see cref="IServerPlayer"/> for the player manning the fixture, or
        /// null when no one is on it.
        /// </summary>
        protected IServerPlayer TryResolveMannerAsServerPlayer()
        {
            if (MannerEntityId == 0L) return null;
            if (!(Api is ICoreServerAPI sapi)) return null;
            if (!(sapi.World.GetEntityById(MannerEntityId) is EntityPlayer agent)) return null;
            if (!(agent.Player is IServerPlayer serverPlayer)) return null;
            return serverPlayer;
        }

        /// <summary>Subclasses advance per-stroke state here while a player is manning.</summary>
        protected virtual void OnTickWhileManned(float deltaTime) { }

        /// <summary>
        /// Per-tick hook for fixtures that need work regardless of manning state.
        /// </summary>
        protected virtual void OnTickAlways(float deltaTime) { }

        // -------------------------------------------------------------------
        // BlockEntity lifecycle
        // -------------------------------------------------------------------

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side != EnumAppSide.Server) return;

            // Fixtures sit in a ship's sub-dimension, so the id is derived from the block's X/Z;
            // the same id must be passed to UnregisterAnchor on removal or unload, which is why it
            // is cached rather than recomputed.
            _registeredSubDimId = Dimensions.SubDimensionIdForPos(Pos.X, Pos.Z);
            ShipFixtureRegistry.RegisterAnchor(_registeredSubDimId, this);

            TryResolveHost();

            // Server tick at 4 Hz.
            _tickListenerId = RegisterGameTickListener(OnGameTick, 250);
        }

        /// <summary>
        /// Looks up the host ship by the sub-dim ID that this fixture registered
        /// at <see cref="Initialize"/>, captures the motion baseline and, for manned
        /// fixtures, registers the seat on the host's <see cref="EntityBehaviorSeatable"/>.
        /// </summary>
        protected void TryResolveHost()
        {
            // Idempotent: once a host is held, repeat calls from OnGameTick do nothing, so the
            // seat is registered at most once per load.
            if (_hostShip != null) return;
            if (Api == null || Api.Side != EnumAppSide.Server) return;
            // The host may not exist yet when the fixture chunk loads first; returning here leaves
            // _hostShip null and OnGameTick retries every tick.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(Api.World, _registeredSubDimId, out EntityChunkyShip ship)) return;
            if (ship == null) return;

            _hostShip = ship;
            // Capture the ship's current position as the motion-accumulation baseline so the
            // first tick delta is a no-op instead of (current - NaN).
            _previousShipX = ship.Pos.X;
            _previousShipZ = ship.Pos.Z;

            if (!UsesManning)
            {
                // No seat registration; the host is still resolved for motion credit.
                return;
            }

            EntityBehaviorSeatable seatable = ship.GetBehavior<EntityBehaviorSeatable>();
            if (seatable == null)
            {
                Api.Logger.Warning(
                    "[RA-SW-RA-5] Fixture anchor at {0} could not find EntityBehaviorSeatable on host ship — manning disabled. " +
                    "Check chunkyship.json behaviors list.",
                    Pos);
                return;
            }

            // The seat id is generated once from the anchor position and then persisted, so a
            // reload re-registers under the same id and TryBuildSeatConfig keeps matching it.
            if (string.IsNullOrEmpty(AssignedSeatId))
            {
                AssignedSeatId = ShipSeatIds.Format("ra-fixture-", Pos.X, Pos.Y, Pos.Z);
                MarkDirty();
            }

            SeatConfig cfg = BuildSeatConfig(AssignedSeatId);
            seatable.RegisterSeat(cfg);

            // RegisterSeat returns nothing, so the live seat object is found again by id; if none
            // matches, _seat stays null and no manner is ever detected.
            foreach (IMountableSeat s in seatable.Seats)
            {
                if (s.SeatId == AssignedSeatId) { _seat = s; break; }
            }
        }

        protected virtual void OnGameTick(float deltaTime)
        {
            if (Api == null || Api.Side != EnumAppSide.Server) return;

            // Re-resolve host if the fixture loaded before its host did.
            if (_hostShip == null)
            {
                TryResolveHost();
                if (_hostShip == null) return;
            }

            // The manner is whoever currently rides this fixture's seat.
            long currentManner = (_seat?.Passenger as EntityAgent)?.EntityId ?? 0L;
            if (currentManner != MannerEntityId)
            {
                MannerEntityId = currentManner;
                // A new rider resets the motion baseline so distance travelled before they sat
                // down is not credited to them.
                if (MannerEntityId != 0L)
                {
                    _previousShipX = _hostShip.Pos.X;
                    _previousShipZ = _hostShip.Pos.Z;
                }
                MarkDirty();
            }

            // Accumulate ship-motion mastery. Fixtures that opt out override
            // AccruesDistanceFromShipMotion -> false.
            if (AccruesDistanceFromShipMotion && (UsesManning ? MannerEntityId != 0L : true))
            {
                AccumulateShipMotionDistance();
            }
            else
            {
                // Keep the baseline fresh so the next accrual starts from a clean delta.
                _previousShipX = _hostShip.Pos.X;
                _previousShipZ = _hostShip.Pos.Z;
            }

            OnTickAlways(deltaTime);

            // OnTickAlways runs before this gate so per-tick work such as dismount detection still
            // sees the tick where the manner drops to zero.
            if (MannerEntityId == 0L) return;
            OnTickWhileManned(deltaTime);
        }

        /// <summary>
        /// Latest motion sample — updated on every game tick. Captured when the host is
        /// resolved so the first tick afterwards sees a zero delta.
        /// </summary>
        private double _previousShipX = double.NaN;
        private double _previousShipZ = double.NaN;

        protected void AccumulateShipMotionDistance()
        {
            if (_hostShip == null) return;
            // NaN is the "no baseline" marker; any arithmetic with it would yield NaN distance
            // and, cast to long, a meaningless credit.
            if (double.IsNaN(_previousShipX) || double.IsNaN(_previousShipZ))
            {
                // No baseline yet: capture one so subsequent ticks resume real accumulation.
                _previousShipX = _hostShip.Pos.X;
                _previousShipZ = _hostShip.Pos.Z;
                return;
            }
            double dx = _hostShip.Pos.X - _previousShipX;
            double dz = _hostShip.Pos.Z - _previousShipZ;
            // Only horizontal travel counts; vertical bobbing of the ship is ignored.
            double distanceTiles = Math.Sqrt(dx * dx + dz * dz);
            _previousShipX = _hostShip.Pos.X;
            _previousShipZ = _hostShip.Pos.Z;
            if (distanceTiles <= 0) return;

            // Mastery counter is kept in centimeters; round to the nearest centimeter.
            long cmThisTick = (long)Math.Round(distanceTiles * 100.0);
            if (cmThisTick <= 0) return;

            DispatchMotionMasteryCredit(cmThisTick);
        }

        public override void OnBlockRemoved()
        {
            // Seat and registry bookkeeping exist only on the server, matching Initialize.
            if (Api?.Side == EnumAppSide.Server)
            {
                DeregisterFromHost();
                ShipFixtureRegistry.UnregisterAnchor(_registeredSubDimId, this);
            }
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            if (Api?.Side == EnumAppSide.Server)
            {
                // Unload also removes the seat from the host, so a reload re-registers it via
                // TryResolveHost instead of leaving a duplicate.
                DeregisterFromHost();
                ShipFixtureRegistry.UnregisterAnchor(_registeredSubDimId, this);
            }
            base.OnBlockUnloaded();
        }

        private void DeregisterFromHost()
        {
            if (_hostShip == null) return;
            if (string.IsNullOrEmpty(AssignedSeatId)) return;
            EntityBehaviorSeatable seatable = _hostShip.GetBehavior<EntityBehaviorSeatable>();
            seatable?.RemoveSeat(AssignedSeatId);
            // Clearing the cached seat makes OnGameTick read the manner as 0 if it runs after
            // deregistration.
            _seat = null;
        }

        // -------------------------------------------------------------------
        // Tree attributes — persistence + remote update
        // -------------------------------------------------------------------

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString(KEY_TEMPLATE_ID, MultiblockTemplateId);
            tree.SetLong(KEY_MANNER_UID, MannerEntityId);
            tree.SetString(KEY_SEAT_ID, AssignedSeatId);
            // Siblings are stored as "x,y,z,dim" entries joined by '|', e.g.
            // "10,64,-3,1|11,64,-3,1".
            tree.SetString(KEY_SIBLINGS, SerializeSiblings(_siblingPositions));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            MultiblockTemplateId = tree.GetString(KEY_TEMPLATE_ID, "") ?? "";
            MannerEntityId = tree.GetLong(KEY_MANNER_UID, 0L);
            AssignedSeatId = tree.GetString(KEY_SEAT_ID, "") ?? "";
            _siblingPositions = DeserializeSiblings(tree.GetString(KEY_SIBLINGS, "") ?? "");
        }

        private static string SerializeSiblings(IReadOnlyList<BlockPos> positions)
        {
            if (positions == null || positions.Count == 0) return "";
            // 18 characters per entry is only an initial capacity guess; the builder grows as
            // needed.
            StringBuilder sb = new StringBuilder(positions.Count * 18);
            for (int i = 0; i < positions.Count; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(positions[i].X).Append(',')
                  .Append(positions[i].Y).Append(',')
                  .Append(positions[i].Z).Append(',')
                  .Append(positions[i].dimension);
            }
            return sb.ToString();
        }

        private static List<BlockPos> DeserializeSiblings(string serialized)
        {
            List<BlockPos> parsed = new List<BlockPos>();
            if (string.IsNullOrEmpty(serialized)) return parsed;
            string[] entries = serialized.Split('|');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(',');
                // Malformed entries are skipped rather than failing the whole load; a missing
                // fourth field keeps older three-field entries readable with dimension 0.
                if (parts.Length < 3) continue;
                if (!int.TryParse(parts[0], out int x)) continue;
                if (!int.TryParse(parts[1], out int y)) continue;
                if (!int.TryParse(parts[2], out int z)) continue;
                int dim = 0;
                // If the dimension fails to parse, TryParse leaves dim at 0.
                if (parts.Length >= 4) int.TryParse(parts[3], out dim);
                parsed.Add(new BlockPos(x, y, z, dim));
            }
            return parsed;
        }
    }
}
