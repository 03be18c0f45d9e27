// Build-time placeholders (global namespace) for types not yet written. They shadow real types: delete a line when you write its real type. This file goes before landing.
public class BEBehaviorBurning {  }
public class BEBehaviorWindmillRotor {  }
public class BlockBehaviorDoor { public void GetParticleCollisionBoxes(){} public void GetSelectionBoxes(){} public void GetCollisionBoxes(){} }
public class BlockBehaviorTrapDoor { public void GetParticleCollisionBoxes(){} public void GetSelectionBoxes(){} public void GetCollisionBoxes(){} }
public class BlockEntityBeehive {  }
public class BlockEntityCharcoalPit {  }
public class BlockEntityCoalPile {  }
public class BlockGroundAndSideAttachable { public void TryAttachTo(){} }
public class CachingCollisionTester { public void GenerateCollisionBoxList(){} public void NewTick(){} }
public class ChunkPos {  }
public class ClientSystemRelight {  }
public class CloudMelter {  }
public class EntityBehaviorHarvestable { public void GenerateDrops(){} }
public class EntityBehaviorInterpolatePosition {  }
public class EntityBehaviorPlayerPhysics {  }
public class EntityPlayerShapeRenderer {  }
public class FastVec3d {  }
public class FuzzyEntityPos {  }
public class GameMain { public void RayTraceForSelection(){} }
public class GuiElementStatbar {  }
public class HudBoatBlockGrace {  }
public class HullStructureAnalyzer { public class Result{} }
public interface IRemotePhysics {  }
public interface IWorldIntersectionSupplier {  }
public class MeshDataPool { public void SetFullyVisible(){} }
public class ModelDataPoolLocation {  }
public class MouseWheelEventArgs {  }
public class MultiCollisionTester {  }
public class MultiblockFootprintRenderer {  }
public class PModuleGravity {  }
public class Packet_BulkEntityPosition {  }
public class Ray {  }
public class SanctifiedShipLifecycle {  }
public class ServerPlayer { public void GetSpawnPosition(){} public void SetSpawnPosition(){} }
public class ServerUdpNetwork {  }
public class ShipyardReadinessEvaluator { public class CornerChargeStatus{} public class ReadinessReport{} }
public class SubDimensionIdAllocator {  }
public class SystemSelectedBlockOutline {  }
public class TraceUnifier { public class ITraceAdapter{} }
public class WaterColumnChecker { public class ColumnScanDetail{} }
public class WireframeCube {  }
namespace RenteVo.Altar { class ScanDummy{} }
namespace RenteVo.Gui.TextCarousel { class ScanDummy{} }
namespace RenteVo.Shipwright.Logging { class ScanDummy{} }
namespace RenteVo.Shipwright.Entities { class ScanDummy{} }
namespace RenteVo.Shipwright.Shipyard { class ScanDummy{} }
namespace RenteVo.Shipwright.Idol { class ScanDummy{} }
namespace RenteVo.Common { class ScanDummy{} }
namespace RenteVo.Core { class ScanDummy{} }
namespace Vintagestory.Common.Database { class ScanDummy{} }
namespace RenteVo.Shipwright { class ShipMapHealSystem : Vintagestory.API.Common.ModSystem {} }
namespace Vintagestory.Common.Database { class SQLiteDbConnectionv2{ public void GetChunk(){} public void SetChunks(){} } class SQLiteDbConnectionv1{public void GetChunk(){} public void SetChunks(){} } }
namespace Vintagestory.Server.Systems { class ScanDummy{} }
