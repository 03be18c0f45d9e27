/*
 * Keeps the set of burned anchor signatures in an ordinal string set and converts it to and from a
 * protobuf snapshot for saving. Burn adds a signature and IsBurned checks one, with null or empty
 * signatures never counted. LoadSnapshot replaces the whole set.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Anchor
{
    /// <summary>
    /// Burned-signature ledger, saved under its own key independent of the per-owner records —
    /// a signature, once burned, is never issued again even if its record is somehow removed.
    /// </summary>
    public sealed class AnchorSignatureLedger
    {
        public const string SaveKey = "rentevo:anchorledger";
        public const int SchemaVersion = 1;

        private readonly HashSet<string> _burned = new HashSet<string>(StringComparer.Ordinal);

        public int Count => _burned.Count;

        public bool IsBurned(string signature) => !string.IsNullOrEmpty(signature) && _burned.Contains(signature);

        public bool Burn(string signature)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            // HashSet.Add returns false for a duplicate, so true means this call newly burned the
            // signature.
            return _burned.Add(signature);
        }

        public AnchorLedgerSnapshot ToSnapshot()
        {
            var list = new List<string>(_burned);
            // The ordinal sort makes the saved order independent of the set's enumeration order.
            list.Sort(StringComparer.Ordinal);
            return new AnchorLedgerSnapshot { Burned = list };
        }

        public void LoadSnapshot(AnchorLedgerSnapshot snapshot)
        {
            // Clearing first means a null snapshot or null list leaves the ledger empty rather
            // than holding earlier entries.
            _burned.Clear();
            if (snapshot?.Burned == null) return;
            foreach (var s in snapshot.Burned)
                if (!string.IsNullOrEmpty(s)) _burned.Add(s);
        }
    }

    [ProtoContract]
    public sealed class AnchorLedgerSnapshot
    {
        [ProtoMember(1)]
        public List<string> Burned { get; set; } = new List<string>();
    }
}
