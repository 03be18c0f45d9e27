/*
 * Writes a report to the server log with each section sign and the character after it removed, and
 * does nothing for a null API or empty text.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{

    public static class CommandLogHelper
    {

        private static readonly Regex SectionSignPattern = new Regex("§.", RegexOptions.Compiled);



        public static void DumpToServerLog(ICoreServerAPI sapi, string tag, string formattedText)
        {
            if (sapi == null || string.IsNullOrEmpty(formattedText)) return;
            // The regex runs only when a section sign is present; text without one is logged
            // unchanged.
            string cleaned = formattedText.IndexOf('§') >= 0
                ? SectionSignPattern.Replace(formattedText, string.Empty)
                : formattedText;
            sapi.Logger.Notification($"[RA:{tag}] Full report follows:\n{cleaned}");
        }
    }
}
