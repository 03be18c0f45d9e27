// Plain stand-in for the game's key codes.
namespace Vintagestory.API.Client
{
    public enum GlKeys { Unknown, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
}
