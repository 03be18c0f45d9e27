/*
 * A log decision: emit, announce, or suppress the message.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Common;

namespace RenteVo.Util;

public enum LogVerdict
{
    Emit,
    Announce,
    Suppress
}
