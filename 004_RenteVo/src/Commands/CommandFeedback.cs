/*
 * Reports command outcomes to both the server log and the caller's chat. Ok and Err log a tagged
 * line, send the message to a calling player, and return an empty success result, so the chat text
 * sent here is what the player sees. Wrap decorates a handler so that each call logs ENTER, then
 * the handler's status and message. A thrown exception becomes a logged warning plus a chat error.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class CommandFeedback
    {
        private const string LOG_TAG = "[RenteVo.cmd]";


        public static TextCommandResult Ok(TextCommandCallingArgs args, string msg, string command = "")
        {
            WriteLog(args, command, status: "OK", msg: msg, error: false);
            SendChat(args, msg, EnumChatType.CommandSuccess);
            return TextCommandResult.Success("", null);
        }


        /// <summary>
        /// Logs at warning level and uses the error chat type, yet returns the same empty success
        /// result as Ok.
        /// </summary>
        public static TextCommandResult Err(TextCommandCallingArgs args, string msg, string command = "")
        {
            WriteLog(args, command, status: "ERR", msg: msg, error: true);
            SendChat(args, msg, EnumChatType.CommandError);
            return TextCommandResult.Success("", null);
        }


        public static OnCommandDelegate Wrap(OnCommandDelegate handler, string command)
        {
            return (TextCommandCallingArgs args) =>
            {
                WriteLog(args, command, "ENTER", msg: null, error: false);
                try
                {
                    var result = handler(args);
                    string status = result?.Status.ToString() ?? "null";
                    string msg = result?.StatusMessage ?? "";
                    WriteLog(args, command, status, msg, error: false);
                    // A handler that returns null is logged with status null and then replaced by
                    // an error result, so callers never receive null from the wrapper.
                    result ??= TextCommandResult.Error("Command returned null result.", "");
                    return result;
                }
                catch (Exception ex)
                {
                    WriteLog(args, command, "EXCEPTION", ex.ToString(), error: true);
                    SendChat(args, $"{command} threw: {ex.Message}", EnumChatType.CommandError);
                    // After an exception the caller has already been told through chat, so the
                    // returned result carries no message.
                    return TextCommandResult.Success("", null);
                }
            };
        }



        private static void WriteLog(TextCommandCallingArgs args, string command,
            string status, string msg, bool error)
        {
            // Logging goes through the API of the caller's entity, and a caller without an entity
            // produces no log line at all.
            var api = args.Caller.Entity?.Api;
            if (api == null) return;

            // Callers that are not server players are labelled (console).
            string by = ((IPlayer)(args.Caller.Player as IServerPlayer))?.PlayerName ?? "(console)";
            // Line breaks in the message become spaces so each event stays on one log line.
            string msgPart = string.IsNullOrEmpty(msg) ? "" : " msg=" + msg.Replace('\n', ' ').Replace('\r', ' ');
            string line = $"{LOG_TAG} {(string.IsNullOrEmpty(command) ? "(?)" : command)} {status} by={by}{msgPart}";

            if (error) api.Logger.Warning(line);
            else api.Logger.Notification(line);
        }
        private static void SendChat(TextCommandCallingArgs args, string msg, EnumChatType chatType)
        {
            var sp = args.Caller.Player as IServerPlayer;
            if (sp != null)
            {
                // Only player callers get chat. The text is stripped of rich text in plain-text
                // mode and then escaped for chat.
                string outMsg = TestOutput.PlainTextMode ? TestOutput.StripRichText(msg) : msg;
                sp.SendMessage(GlobalConstants.GeneralChatGroup, TestOutput.EscapeForChat(outMsg), chatType);
            }
        }
    }
}
