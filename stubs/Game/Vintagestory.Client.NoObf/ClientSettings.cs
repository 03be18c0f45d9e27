// Plain stand-in for the game's client settings statics.
namespace Vintagestory.Client.NoObf
{
    public class ClientSettings
    {
        public static bool SelectedBlockOutline = true;
        public static float Wireframethickness = 1;
        public static int MaxDynamicLights = 8;
        public static float GUIScale => Vintagestory.API.Config.RuntimeEnv.GUIScale;
        public static ClientSettings Inst { get; } = new ClientSettings();
        /// <summary>
        /// Drops the handler, which the game calls on setting changes.
        /// </summary>
        public void AddWatcher<T>(string key, System.Action<T> handler) { }
    }
}
