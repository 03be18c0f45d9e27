/*
 * Turns a live millisecond clock into one stable value per render frame. The first sample in a
 * frame is latched, and later samples with the same frame id reuse it. If the live clock has moved
 * more than MaxLatchAgeMs past the latched value, the latch is refreshed instead.
 * ShipRenderFrameClock wraps a single shared latch keyed by ClientRenderFrameCounter.Counter.
 */
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Util
{
    public sealed class RenderFrameLatch
    {
        public const long MaxLatchAgeMs = 100;

        public long Resamples { get; private set; }
        public long WarmHits { get; private set; }
        public long StalenessResamples { get; private set; }

        private long _frameId;
        private long _latchedMs;
        private bool _hasLatch;

        public long Sample(long frameId, long liveClockMs)
        {
            // Example: 1000 is latched in frame 7. A call in frame 7 at 1080 returns 1000. A call
            // at 1150 (age 150 > 100) relatches to 1150 and counts a staleness resample.
            if (_hasLatch && frameId == _frameId)
            {
                if (liveClockMs - _latchedMs <= MaxLatchAgeMs)
                {
                    WarmHits++;
                    return _latchedMs;
                }
                StalenessResamples++;
            }

            _frameId = frameId;
            _latchedMs = liveClockMs;
            _hasLatch = true;
            Resamples++;
            return _latchedMs;
        }

        public void Clear()
        {
            _hasLatch = false;
            _frameId = 0;
            _latchedMs = 0;
        }

        public void ResetDiagnostics()
        {
            Resamples = 0;
            WarmHits = 0;
            StalenessResamples = 0;
        }
    }

    public static class ShipRenderFrameClock
    {
        public static readonly RenderFrameLatch Latch = new RenderFrameLatch();

        public static long Quantise(long liveClockMs) =>
            Latch.Sample(ClientRenderFrameCounter.Counter, liveClockMs);

        public static void Clear() => Latch.Clear();
    }
}
