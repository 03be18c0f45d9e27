// Plain stand-in for the game's save database (format v1): chunks by position key.
using System.Collections.Generic;
namespace Vintagestory.Common.Database
{
    public class SQLiteDbConnectionv1
    {
        private readonly Dictionary<ulong, byte[]> chunks = new Dictionary<ulong, byte[]>();
        public byte[] GetChunk(ulong position) => chunks.TryGetValue(position, out var data) ? data : null;
    }
}
