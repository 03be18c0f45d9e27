using System;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Convention alias for the "wireframe walkthrough" capture workflow.
    ///
    /// Each subcomponent is captured as its own template with the id
    /// <c>{templateId}-{subcomponentId}</c>, and a wireframe step number
    /// (1=Novice → 4=Master) is passed instead of spelling out the tier each time.
    /// The per-tier capture body is the same logic
    /// <see cref="IdolCaptureCommands.CaptureTemplateImpl"/> uses.
    /// </summary>
    public static class IdolCaptureMultiCommands
    {
        /// <summary>
        /// Map a wireframe ladder number (1..4) to the canonical tier key.
        /// </summary>
        private static string StepToTier(int step) => step switch
        {
            1 => IdolTemplate.TierNovice,
            2 => IdolTemplate.TierPracticed,
            3 => IdolTemplate.TierSkilled,
            4 => IdolTemplate.TierMaster,
            _ => throw new ArgumentOutOfRangeException(nameof(step),
                $"Wireframe step must be 1-4, got {step}.")
        };

        /// <summary>
        /// Capture the chiseled microblock the player is looking at as the
        /// canonical voxel shape for a specific subcomponent + wireframe step.
        ///
        /// Resolves <c>{templateId}-{subcomponentId}</c> as the target template
        /// id and routes through <see cref="IdolCaptureCommands.CaptureTemplateImpl"/>,
        /// which persists, registers and merges the capture.
        ///
        /// Usage: <c>/ra idol capture-multi &lt;templateId&gt; &lt;subcomponentId&gt; &lt;step&gt;</c>
        ///   step is 1-4 (Novice, Practiced, Skilled, Master).
        /// </summary>
        public static TextCommandResult HandleCaptureMulti(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null) return TextCommandResult.Error("Server player required.");

            string templateId = args[0] as string ?? "";
            if (string.IsNullOrWhiteSpace(templateId))
                return TextCommandResult.Error("Usage: /ra idol capture-multi <templateId> <subcomponentId> <step>");

            string subcomponentId = args[1] as string ?? "";
            if (string.IsNullOrWhiteSpace(subcomponentId))
                return TextCommandResult.Error("Subcomponent id is required (e.g., 'wheel-NW', 'sails-1').");

            int step;
            try
            {
                // The cast throws if the parsed argument is missing or not an int, which is
                // reported as a usage error.
                step = (int)args[2];
            }
            catch (Exception)
            {
                return TextCommandResult.Error("Wireframe step must be an integer between 1 and 4.");
            }
            // The range is checked here, so StepToTier's exception is never reached from this
            // command.
            if (step < 1 || step > 4)
            {
                return TextCommandResult.Error(
                    $"Wireframe step must be 1-4, got {step}.");
            }

            // Example: template "ship" with subcomponent "wheel-NW" becomes the id
            // "ship-wheel-NW". This is also the file name under the captures folder.
            string resolvedTemplateId = templateId + "-" + subcomponentId;
            string tier = StepToTier(step);

            return IdolCaptureCommands.CaptureTemplateImpl(sapi, player, resolvedTemplateId, tier);
        }
    }
}
