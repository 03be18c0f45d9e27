// The host's `jump` line: the player stands a moment, leaves the ground, rises and falls back on the
// host's clock (see README).
using System;

namespace ModsHost
{
    public partial class HostSession
    {
        const double JumpSpeed = 3, Gravity = 10;

        void Jump()
        {
            Advance(0.3f);
            var ents = new[] { ServerPlayer.Entity, ClientPlayer.Entity };
            double y0 = ServerPlayer.Entity.Pos.Y, y = y0, v = JumpSpeed, dt = StepMs / 1000.0, t = 0;
            foreach (var e in ents) e.OnGround = false;
            do
            {
                v -= Gravity * dt; y = Math.Max(y0, y + v * dt); t += dt;
                foreach (var e in ents) e.Pos.Y = y;
                Step();
            } while (y > y0);
            foreach (var e in ents) e.OnGround = true;
            Out($"Jumped: {t:0.#} s off the ground");
        }
    }
}
