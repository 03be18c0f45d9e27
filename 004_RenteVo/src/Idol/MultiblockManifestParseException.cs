using System;

namespace RenteVo.Idol
{
    /// <summary>A multiblock manifest file that can't be read; the message names the asset.</summary>
    public sealed class MultiblockManifestParseException : Exception
    {
        public MultiblockManifestParseException(string assetKey, string reason)
            : base("[" + assetKey + "] invalid multiblock manifest: " + reason) { }
    }
}
