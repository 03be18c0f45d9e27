/*
 * Replaces the StatusHud body-heat element's tick under a separate patch category. It shows the
 * deviation of bodytemp from 37 once it reaches 0.5 and picks the icon by a ±4 band. When the
 * player has no bodyTemp tree, the vanilla tick runs instead.
 */
using System;
using HarmonyLib;
using StatusHud;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

namespace VS_ImmersiveBodyTemperature.Patches;

[HarmonyPatchCategory("ImmersiveBodyTemperature.StatusHUD")]
[HarmonyPatch(typeof(StatusHudBodyHeatElement), nameof(StatusHudBodyHeatElement.Tick))]
public static class StatusHUDBodyTempPatch
{
    /// <summary>
    /// The value is a difference, so only the 1.8 scale applies and there is no +32 offset. For
    /// example, a bodytemp of 35.2 gives -1.8 °C, shown as -3.2°F.
    /// </summary>
    private const float _cfratio = 1.8f;
    private const float _tempIdeal = 37;

    [HarmonyPrefix]
    public static bool TickPrefix(
        StatusHudSystem ___system,
        StatusHudBodyHeatRenderer ___renderer,
        string ___tempScale,
        ref bool ___active,
        ref int ___textureId
    )
    {
        ITreeAttribute? tempTree = ___system.capi.World.Player.Entity.WatchedAttributes.GetTreeAttribute("bodyTemp");
        if (tempTree is null)
            return true;

        var bodyTempC = tempTree.GetFloat("bodytemp") - _tempIdeal;

        if (Math.Abs(bodyTempC) >= .5)
        {
            string bodyTemp = ___tempScale == "F"
                ? $"{bodyTempC * _cfratio:N1}°F"
                : $"{bodyTempC:N1}°C";

            ___active = true;
            ___renderer.SetText(bodyTemp);
        }
        else
        {
            // The text is cleared once, on the transition from active to inactive.
            if (___active)  ___renderer.SetText("");
            ___active = false;
        }

        // Deviations up to ±4 inclusive keep the normal icon, and anything beyond switches to cold
        // or hot.
        if (Math.Abs(bodyTempC) <= 4)
        {
            ___textureId = ___system.textures.TexturesDict["bodyheat"].TextureId;
        }
        else if (bodyTempC < -4)
        {
            ___textureId = ___system.textures.TexturesDict["bodyheat_cold"].TextureId;
        }
        else if (bodyTempC > 4)
        {
            ___textureId = ___system.textures.TexturesDict["bodyheat_hot"].TextureId;
        }

        // Returning false skips the element's own Tick whenever the tree exists.
        return false;
    }
}
