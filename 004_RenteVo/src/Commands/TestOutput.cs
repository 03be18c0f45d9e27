using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace RenteVo.Commands
{
    /// <summary>
    /// Shared output helpers for the `/ra` chat-command surface. Handles two output concerns:
    ///
    /// 1. PlainTextMode (defaults TRUE) — with PlainTextMode on, `Success` / `Error` run every
    ///    message through `StripRichText` first so §-colour codes don't leak into chat.
    ///
    /// 2. EscapeForChat — escapes the characters that the chat renderer would otherwise
    ///    interpret as markup.
    /// </summary>
    public static class TestOutput
    {
        /// <summary>
        /// Process-wide toggle for plain-text `/ra` chat output. Flip to false to keep the
        /// §-colour codes in the output.
        /// </summary>
        public static bool PlainTextMode { get; set; } = true;

        /// <summary>
        /// Compiled-once regex that matches the § codepoint plus exactly one following character.
        /// StripRichText removes each occurrence entirely (no replacement).
        /// </summary>
        private static readonly Regex RichTextPattern = new(@"§.", RegexOptions.Compiled);

        /// <summary>
        /// Escapes ampersands and angle brackets so multi-line `/ra` output is rendered as
        /// plain text rather than parsed as markup.
        /// </summary>
        public static string EscapeForChat(string text)
        {
            // '&' must be escaped first. Otherwise the '&' inside the "&lt;" and "&gt;" added
            // below would be escaped again. Example: "<a&b>" becomes "&lt;a&amp;b&gt;".
            if (text.IndexOf('&') >= 0) text = text.Replace("&", "&amp;");
            // Each IndexOf check skips the Replace allocation when the character is absent. The
            // result is the same either way.
            if (text.IndexOf('<') >= 0) text = text.Replace("<", "&lt;");
            if (text.IndexOf('>') >= 0) text = text.Replace(">", "&gt;");
            return text;
        }

        /// <summary>
        /// Strips every § marker together with the single character that follows it, leaving
        /// plain text. Returns the input unchanged when it contains no § marker.
        /// </summary>
        public static string StripRichText(string text)
        {
            // Fast path: without a § the regex never runs and the same string instance is
            // returned. Example: "§cRed §rok" becomes "Red ok".
            if (text.IndexOf('§') < 0) return text;
            // A § at the very end has no following character, so the pattern does not match it and
            // it stays in the text.
            return RichTextPattern.Replace(text, string.Empty);
        }

        /// <summary>
        /// Successful command result, stripped of rich text when PlainTextMode is on and
        /// escaped for chat.
        /// </summary>
        public static TextCommandResult Success(string message) => TextCommandResult.Success(EscapeForChat(PlainTextMode ? StripRichText(message) : message));

        /// <summary>
        /// Same plain-text guarantee as `Success`, for error results.
        /// </summary>
        public static TextCommandResult Error(string message) => TextCommandResult.Error(EscapeForChat(PlainTextMode ? StripRichText(message) : message));
    }
}
