// Build-time placeholders (global namespace) for types not yet written. They shadow real types: delete a line when you write its real type. This file goes before landing.
namespace Vintagestory.Server.Systems { class ScanDummy{} }
