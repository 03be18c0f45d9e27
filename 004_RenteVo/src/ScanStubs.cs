// Build-time placeholders (global namespace) for types not yet written. They shadow real types: delete a line when you write its real type. This file goes before landing.
public class AngledCageGearRenderer {  }
public class AnimatableRenderer { public void Dispose(){} }
public class BEBehaviorBurning {  }
public class BEBehaviorMPWaterWheel {  }
public class BEBehaviorTrapDoor {  }
public class BEHelveHammer {  }
public class BlockBehaviorDoor { public void GetParticleCollisionBoxes(){} public void GetSelectionBoxes(){} public void GetCollisionBoxes(){} }
public class BlockBehaviorTrapDoor { public void GetParticleCollisionBoxes(){} public void GetSelectionBoxes(){} public void GetCollisionBoxes(){} }
public class BlockCubeParticles {  }
public class BlockEntityBerryBush {  }
public class BlockEntityCharcoalPit {  }
public class BlockEntityCoalPile {  }
public class BlockEntityFastForwardGrowth {  }
public class BlockEntityOpenableContainer { public void OnReceivedClientPacket(){} }
public class BlockEntitySoilNutrition {  }
public class BlockGroundAndSideAttachable { public void TryAttachTo(){} }
public class BlockSign { public void TryPlaceBlock(){} }
public class CachingCollisionTester { public void GenerateCollisionBoxList(){} public void NewTick(){} }
public class ChunkIlluminator { public void IsDirectlyIlluminated(){} }
public class ClientSystemRelight {  }
public class CloudMelter {  }
public class ClutchBlockRenderer {  }
public class EntityBehaviorHarvestable { public void GenerateDrops(){} }
public class EntityBehaviorInterpolatePosition {  }
public class EntityBehaviorPassivePhysics { public void MotionAndCollision(){} }
public class EntityBehaviorPlayerPhysics {  }
public class EntityItemRenderer {  }
public class EntityPlayerShapeRenderer {  }
public class FastSetOfLongs {  }
public class FastVec3d {  }
public class FastVec3f {  }
public class FruitTreeGrowingBranchBH {  }
public class FruitTreeRootBH {  }
public class FuzzyEntityPos {  }
public class GameMain { public void RayTraceForSelection(){} }
public class GuiDialogBlockEntityFirepit {  }
public class GuiElementStatbar {  }
public class HudBoatBlockGrace {  }
public class HullStructureAnalyzer { public class Result{} }
public interface IMechanicalPowerRenderable {  }
public interface IRemotePhysics {  }
public interface IWorldIntersectionSupplier {  }
public class InventorySmelting { public void DidModifyItemSlot(){} }
public class MechBlockRenderer {  }
public class MechanicalPowerMod { public void AddDeviceForRender(){} }
public class MeshDataPool { public void SetFullyVisible(){} }
public class ModelDataPoolLocation {  }
public class MouseWheelEventArgs {  }
public class MultiCollisionTester {  }
public class MultiblockFootprintRenderer {  }
public class PModuleGravity {  }
public class Packet_BulkEntityPosition {  }
public class Packet_Client {  }
public class Packet_ClientBlockPlaceOrBreak {  }
public class ParticleBase {  }
public class ParticleGeneric {  }
public class ParticlePoolQuads {  }
public class PulverizerRenderer {  }
public class Ray {  }
public class SanctifiedShipLifecycle {  }
public class ServerPlayer { public void GetSpawnPosition(){} public void SetSpawnPosition(){} }
public class ServerSystemRelight {  }
public class ServerUdpNetwork {  }
public class ShipyardReadinessEvaluator { public class CornerChargeStatus{} public class ReadinessReport{} }
public class StackCubeParticles {  }
public class SystemSelectedBlockOutline {  }
public class TraceUnifier { public class ITraceAdapter{} }
public class TransmissionBlockRenderer {  }
public class UpdateLightingTask {  }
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
namespace Vintagestory.Server.Systems { class ScanDummy{} }
namespace RenteVo.Shipwright { class ShipMapHealSystem : Vintagestory.API.Common.ModSystem {} }
namespace Vintagestory.Common.Database { class SQLiteDbConnectionv2{ public void GetChunk(){} public void SetChunks(){} } class SQLiteDbConnectionv1{public void GetChunk(){} public void SetChunks(){} } }
