using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Idol
{
    /// <summary>
    /// The chisel guide's view switches, shared by the guide renderer, the legend dialog, the
    /// hotkeys and the ghost-mode patch: wireframe, ghost (hide the real carving), slice (one layer,
    /// following the cursor or pinned with PageUp/PageDown), half-side cut, onion shells, multiblock
    /// footprints and hidden materials. Every change bumps StateVersion and raises Changed.
    /// </summary>
    public class ChiselGuideViewState
    {
        private const int SLICE_NEAR_ALPHA = 64;
        private readonly HashSet<string> _hiddenMaterials = new(StringComparer.OrdinalIgnoreCase);
        private int _splitAxis;
        private bool _splitPositive;

        public event Action Changed;
        public int StateVersion { get; private set; }
        public bool WireframeEnabled { get; private set; } = true;
        public bool GhostMode { get; private set; }
        public bool SliceMode { get; private set; }
        public bool FollowCursor { get; private set; } = true;
        public int SliceCenterY { get; private set; } = 8;
        public bool HalfSideMode { get; private set; }
        public bool OnionMode { get; private set; }
        public bool FootprintsEnabled { get; private set; }
        public bool AutoOpenDismissed { get; private set; }
        public string ActiveTemplateId { get; private set; }
        public BlockPos GhostTargetPos { get; private set; }

        private void Bump()
        {
            StateVersion++;
            Changed?.Invoke();
        }

        public void SetWireframeEnabled(bool on) { if (WireframeEnabled != on) { WireframeEnabled = on; Bump(); } }
        public void SetGhostMode(bool on) { if (GhostMode != on) { GhostMode = on; Bump(); } }
        public void SetSliceMode(bool on) { if (SliceMode != on) { SliceMode = on; Bump(); } }
        public void SetFollowCursor(bool on) { if (FollowCursor != on) { FollowCursor = on; Bump(); } }
        public void SetHalfSideMode(bool on) { if (HalfSideMode != on) { HalfSideMode = on; Bump(); } }
        public void SetOnionMode(bool on) { if (OnionMode != on) { OnionMode = on; Bump(); } }
        public void SetFootprintsEnabled(bool on) { if (FootprintsEnabled != on) { FootprintsEnabled = on; Bump(); } }
        public void MarkAutoOpenDismissed() { AutoOpenDismissed = true; }

        /// <summary>PageUp/PageDown: pins the slice and moves it one layer (0..15).</summary>
        public void ShiftSliceCenter(int delta)
        {
            FollowCursor = false;
            SliceCenterY = Math.Clamp(SliceCenterY + delta, 0, 15);
            Bump();
        }

        /// <summary>While following the cursor, the slice moves to the looked-at voxel layer.</summary>
        public void UpdateCursorTrackedY(int y)
        {
            y = Math.Clamp(y, 0, 15);
            if (!FollowCursor || y == SliceCenterY) return;
            SliceCenterY = y;
            Bump();
        }

        /// <summary>Alpha cap for a layer: full outside slice mode and on the slice, faint next to it, none further.</summary>
        public int GetSliceAlpha(int y)
        {
            if (!SliceMode) return 255;
            int d = Math.Abs(y - SliceCenterY);
            return d == 0 ? 255 : d == 1 ? SLICE_NEAR_ALPHA : 0;
        }

        /// <summary>The half cut away in half-side mode: axis 0 = X, 1 = Z; positive = the high half.</summary>
        public void SetHalfSideSplit(int axis, bool positive)
        {
            _splitAxis = axis;
            _splitPositive = positive;
        }

        public bool IsMaterialHidden(string materialCode)
            => materialCode != null && _hiddenMaterials.Contains(materialCode);

        public void ToggleMaterial(string materialCode)
        {
            if (string.IsNullOrEmpty(materialCode)) return;
            if (!_hiddenMaterials.Remove(materialCode)) _hiddenMaterials.Add(materialCode);
            Bump();
        }

        public bool IsVoxelVisible(int x, int y, int z, string materialCode)
        {
            if (IsMaterialHidden(materialCode)) return false;
            if (!HalfSideMode) return true;
            int c = _splitAxis == 0 ? x : z;
            return _splitPositive ? c < 8 : c >= 8;
        }

        /// <summary>
        /// The guide looks at another idol (or none): the ghost target follows it, and with no idol
        /// the legend may auto-open again on the next one.
        /// </summary>
        public void OnActiveTemplateChanged(string templateId, BlockPos pos)
        {
            bool posChanged = pos == null ? GhostTargetPos != null : !pos.Equals(GhostTargetPos);
            if (templateId == ActiveTemplateId && !posChanged) return;
            ActiveTemplateId = templateId;
            GhostTargetPos = pos?.Copy();
            if (templateId == null) AutoOpenDismissed = false;
            Bump();
        }
    }
}
