using HarmonyLib;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature.Patches
{
    [HarmonyPatch(typeof(CharacterExtraDialogs), "getBodyTempText")]
    public static class CharacterExtraDialogsPatch
    {
        /// <summary>
        /// Patches the getBodyTempText API call to accomodate for the representation of fahrenheit gained by <see cref="ModConfigClient.UseFahrenheit"/> analagous to that on the Status HUD.
        /// </summary>
        public static bool Prefix(ref string __result, ITreeAttribute tempTree)
        {
            float bodyTemp = tempTree.GetFloat("bodytemp");
            __result = bodyTemp.ToTemperatureString(true);
            return false;
        }
    }
}
