// The client's collectibles as a joining client receives them: with the attributes the server's
// AssetsFinalize left on them.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace ModsHost
{
    public partial class HostSession
    {
        void ClientTakesServerCollectibles()
        {
            var server = Sapi.server.Collectibles.Where(c => c.Code != null).GroupBy(c => (c is Block, c.Code.ToString())).ToDictionary(g => g.Key, g => g.First());
            foreach (var c in Capi.client.Collectibles)
                if (c.Code != null && server.TryGetValue((c is Block, c.Code.ToString()), out var sc))
                    c.Attributes = sc.Attributes == null ? null : new JsonObject(sc.Attributes.Token?.DeepClone());
        }
    }
}
