using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Enforces that the activation ritual initiator is the only player inside the
    /// arena zone during the barrier window. After activation, a game-tick
    /// listener monitors players inside the arena bounds. Non-initiator players are
    /// warned and teleported out. The initiator passes freely through the barrier.
    /// Deactivates via an explicit method call.
    /// </summary>
    public class AltarBarrier
    {
        /// <summary>
        /// Enforcement runs about five times a second. A player can stand in the zone for up to one
        /// interval before being moved.
        /// </summary>
        private const int TickIntervalMs = 200;
        private const float GracePeriodSeconds = 3f;
        /// <summary>How far outside the zone to push the player when leaving enforcement.</summary>
        private const double PushMargin = 1.5;

        private readonly ICoreServerAPI _sapi;
        /// <summary>
        /// Zero means no listener is registered. StartTick and StopTick rely on this value to avoid
        /// registering or unregistering twice.
        /// </summary>
        private long _tickListenerId;
        /// <summary>
        /// Barriers are keyed by the packed dias position, so at most one barrier exists per altar
        /// block.
        /// </summary>
        private readonly Dictionary<long, BarrierState> _activeBarriers = new Dictionary<long, BarrierState>();

        public AltarBarrier(ICoreServerAPI sapi)
        {
            _sapi = sapi;
        }

        /// <summary>
        /// Activates a barrier for the given altar.
        /// </summary>
        public void Activate(string initiatorPlayerUid, BlockPos diasPos, BlockPos zoneMin, BlockPos zoneMax)
        {
            long packed = PackPos(diasPos);

            // A repeat activation keeps the first initiator and the first grace start time, and
            // does not restart the timer.
            if (_activeBarriers.ContainsKey(packed))
            {
                _sapi.Logger.Warning(
                    "[RenteVo] AltarBarrier.Activate: barrier already active at {0}. Ignoring duplicate activation.",
                    diasPos);
                return;
            }

            // Positions are copied so that later changes to the caller's BlockPos objects cannot
            // move the zone.
            var state = new BarrierState
            {
                InitiatorUid = initiatorPlayerUid,
                DiasPos = diasPos.Copy(),
                ZoneMin = zoneMin.Copy(),
                ZoneMax = zoneMax.Copy(),
                ActivationTime = _sapi.World.ElapsedMilliseconds / 1000.0,
                GraceExpired = false,
                WarnedPlayers = new HashSet<string>()
            };

            _activeBarriers[packed] = state;

            // One shared listener serves all barriers. It is started only when the first barrier
            // appears.
            if (_activeBarriers.Count == 1)
            {
                StartTick();
            }

            // Immediately warn any non-initiator players who are already inside the zone
            WarnPlayersInZone(state);

            _sapi.Logger.Event(
                "[RenteVo] Altar barrier activated at {0}. Initiator: {1}. Grace period: {2}s.",
                diasPos, initiatorPlayerUid, GracePeriodSeconds);
        }

        /// <summary>
        /// Deactivates the barrier at the given altar position.
        /// </summary>
        public void Deactivate(BlockPos diasPos)
        {
            long packed = PackPos(diasPos);

            if (!_activeBarriers.Remove(packed))
            {
                _sapi.Logger.Warning(
                    "[RenteVo] AltarBarrier.Deactivate: no active barrier at {0}. Nothing to deactivate.",
                    diasPos);
                return;
            }

            // The listener is stopped only once the last barrier is gone.
            if (_activeBarriers.Count == 0)
            {
                StopTick();
            }

            _sapi.Logger.Event("[RenteVo] Altar barrier deactivated at {0}.", diasPos);
        }

        /// <summary>
        /// Returns true if the barrier is currently active at the given position.
        /// </summary>
        public bool IsActive(BlockPos diasPos)
        {
            return _activeBarriers.ContainsKey(PackPos(diasPos));
        }

        /// <summary>
        /// Clears all active barriers and stops the tick listener. Call when the
        /// system is being shut down (mod unload).
        /// </summary>
        public void Dispose()
        {
            // After this, PackPos keys are gone, so Deactivate for an old position just logs a
            // warning.
            _activeBarriers.Clear();
            StopTick();
        }

        // =========================================================================
        // Private
        // =========================================================================

        private void StartTick()
        {
            if (_tickListenerId != 0) return;
            _tickListenerId = _sapi.Event.RegisterGameTickListener(
                OnEnforcementTick, TickIntervalMs);
        }

        private void StopTick()
        {
            if (_tickListenerId == 0) return;
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0;
        }

        private void OnEnforcementTick(float dt)
        {
            if (_activeBarriers.Count == 0) return;

            double nowSeconds = _sapi.World.ElapsedMilliseconds / 1000.0;

            // Enforcement only teleports players and never adds or removes barriers, so iterating
            // the dictionary here does not modify it.
            foreach (var kvp in _activeBarriers)
            {
                var state = kvp.Value;

                if (!state.GraceExpired)
                {
                    // Time is measured in seconds from world elapsed milliseconds. Activation at
                    // 10.0 s, for example, means enforcement starts on the first tick at or after
                    // 13.0 s.
                    if (nowSeconds - state.ActivationTime < GracePeriodSeconds)
                    {
                        // Still in grace period — just warn, don't enforce yet
                        WarnPlayersInZone(state);
                        continue;
                    }

                    // After the grace period no more warnings are sent. A player entering later is
                    // teleported without a message.
                    state.GraceExpired = true;
                    _sapi.Logger.Event(
                        "[RenteVo] Altar barrier grace period expired at {0}. Enforcement active.",
                        state.DiasPos);
                }

                EnforceBarrier(state);
            }
        }

        /// <summary>
        /// Warns non-initiator players who are currently inside the zone.
        /// Uses HashSet to ensure each player is warned only once per barrier activation.
        /// </summary>
        private void WarnPlayersInZone(BarrierState state)
        {
            var players = _sapi.World.AllOnlinePlayers;
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                if (player.Entity == null) continue;
                // The initiator is matched by UID, so they are never warned or pushed by their own
                // barrier.
                if (player.PlayerUID == state.InitiatorUid) continue;

                var pos = player.Entity.Pos;
                if (!IsInsideZone(pos, state)) continue;

                // Only players newly added to the set get a message. Someone who leaves and comes
                // back during the same activation is not warned again.
                if (state.WarnedPlayers.Add(player.PlayerUID))
                {
                    var serverPlayer = player as IServerPlayer;
                    serverPlayer?.SendMessage(
                        GlobalConstants.GeneralChatGroup,
                        "The altar seals itself. Leave now.",
                        EnumChatType.Notification);
                }
            }
        }

        /// <summary>
        /// Teleports non-initiator players who are inside the zone to just outside
        /// the nearest boundary edge.
        /// </summary>
        private void EnforceBarrier(BarrierState state)
        {
            var players = _sapi.World.AllOnlinePlayers;
            for (int i = 0; i < players.Length; i++)
            {
                var player = players[i];
                if (player.Entity == null) continue;
                if (player.PlayerUID == state.InitiatorUid) continue;

                var pos = player.Entity.Pos;
                if (!IsInsideZone(pos, state)) continue;

                // Find nearest boundary edge and push just outside
                double distToMinX = pos.X - state.ZoneMin.X;
                double distToMaxX = (state.ZoneMax.X + 1) - pos.X;
                double distToMinZ = pos.Z - state.ZoneMin.Z;
                double distToMaxZ = (state.ZoneMax.Z + 1) - pos.Z;

                double newX = pos.X;
                double newZ = pos.Z;

                // Find the axis with the smallest distance to a boundary — pick nearest edge
                double nearest = distToMinX;
                int axis = 0;
                if (distToMaxX < nearest) { nearest = distToMaxX; axis = 1; }
                if (distToMinZ < nearest) { nearest = distToMinZ; axis = 2; }
                if (distToMaxZ < nearest) { nearest = distToMaxZ; axis = 3; }

                // Worked example: with Min.X 10, Max.X 14 and a player at X 14.2, the distance to
                // max X is 0.8. The player is moved to 15 + 1.5 = 16.5 and keeps their Y and Z.
                switch (axis)
                {
                    case 0: newX = state.ZoneMin.X - PushMargin; break;
                    case 1: newX = (state.ZoneMax.X + 1) + PushMargin; break;
                    case 2: newZ = state.ZoneMin.Z - PushMargin; break;
                    case 3: newZ = (state.ZoneMax.Z + 1) + PushMargin; break;
                }

                player.Entity.TeleportToDouble(
                    newX, pos.Y, newZ,
                    onTeleported: null);
            }
        }

        /// <summary>
        /// Checks whether the given entity position is within the arena bounds.
        /// </summary>
        private static bool IsInsideZone(EntityPos pos, BarrierState state)
        {
            // Bounds are half-open: a player standing exactly at Max + 1 already counts as
            // outside.
            return pos.X >= state.ZoneMin.X && pos.X < state.ZoneMax.X + 1 &&
                   pos.Z >= state.ZoneMin.Z && pos.Z < state.ZoneMax.Z + 1;
        }

        private static long PackPos(BlockPos pos)
        {
            // X and Z keep their low 21 bits and Y its low 10 bits. Positions that differ only
            // outside those bits share a key.
            return ((long)(pos.X & 0x1FFFFF) << 31) | ((long)(pos.Y & 0x3FF) << 21) | (long)(pos.Z & 0x1FFFFF);
        }

        private class BarrierState
        {
            public string InitiatorUid;
            public BlockPos DiasPos;
            public BlockPos ZoneMin;
            public BlockPos ZoneMax;
            public double ActivationTime;
            public bool GraceExpired;
            /// <summary>
            /// Activate replaces this initial set with its own fresh set, so each activation starts
            /// with nobody warned.
            /// </summary>
            public HashSet<string> WarnedPlayers = new HashSet<string>();
        }
    }
}
