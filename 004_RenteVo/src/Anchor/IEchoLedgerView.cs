/*
 * Query contract for a player's banked amount, QuotaR for k, and a player's menu strings.
 */
using System.Collections.Generic;

namespace RenteVo.Anchor;

public interface IEchoLedgerView
{
    int Banked(string playerUid);
    int QuotaR(int k);
    IReadOnlyList<string> MenuFor(string playerUid);
}
