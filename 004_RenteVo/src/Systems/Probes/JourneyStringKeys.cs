// Shared string keys for the journey probes; the files that import it statically name none of them yet.
namespace RenteVo.Systems.Probes;

public static class JourneyStringKeys
{
}
