// Build-time placeholders (global namespace) for types not yet written. They shadow real types: delete a line when you write its real type. This file goes before landing.
public class AngledCageGearRenderer {  }
public class BEBehaviorMPWaterWheel {  }
public class BEBehaviorTrapDoor {  }
public class BEBehaviorWindmillRotor {  }
public class BEHelveHammer {  }
public class BlockCubeParticles {  }
public class BlockEntityBeehive {  }
public class BlockEntityBerryBush {  }
public class BlockEntityFastForwardGrowth {  }
public class BlockEntityOpenableContainer { public void OnReceivedClientPacket(){} }
public class BlockEntitySoilNutrition {  }
public class BlockSign { public void TryPlaceBlock(){} }
public class ChunkIlluminator { public void IsDirectlyIlluminated(){} }
public class ChunkPos {  }
public class CloudMelter {  }
public class ClutchBlockRenderer {  }
public class EntityBehaviorHarvestable { public void GenerateDrops(){} }
public class EntityItemRenderer {  }
public class FastVec3f {  }
public class FruitTreeGrowingBranchBH {  }
public class FruitTreeRootBH {  }
public class GuiDialogBlockEntityFirepit {  }
public class GuiElementStatbar {  }
public class HudBoatBlockGrace {  }
public class HullStructureAnalyzer { public class Result{} }
public interface IMechanicalPowerRenderable {  }
public interface IRemotePhysics {  }
public class InventorySmelting { public void DidModifyItemSlot(){} }
public class MechBlockRenderer {  }
public class MechanicalPowerMod { public void AddDeviceForRender(){} }
public class MouseWheelEventArgs {  }
public class MultiblockFootprintRenderer {  }
public class Packet_Client {  }
public class ParticleBase {  }
public class ParticleGeneric {  }
public class ParticlePoolQuads {  }
public class PulverizerRenderer {  }
public class SanctifiedShipLifecycle {  }
public class ServerSystemRelight {  }
public class ShipyardReadinessEvaluator { public class CornerChargeStatus{} public class ReadinessReport{} }
public class StackCubeParticles {  }
public class SubDimensionIdAllocator {  }
public class TraceUnifier { public class ITraceAdapter{} }
public class TransmissionBlockRenderer {  }
public class WaterColumnChecker { public class ColumnScanDetail{} }
namespace RenteVo.Altar { class ScanDummy{} }
namespace RenteVo.Gui.TextCarousel { class ScanDummy{} }
namespace RenteVo.Shipwright.Logging { class ScanDummy{} }
namespace RenteVo.Shipwright.Entities { class ScanDummy{} }
namespace RenteVo.Shipwright.Shipyard { class ScanDummy{} }
namespace RenteVo.Shipwright.Idol { class ScanDummy{} }
namespace RenteVo.Common { class ScanDummy{} }
namespace RenteVo.Core { class ScanDummy{} }
namespace Vintagestory.Server.Systems { class ScanDummy{} }
namespace RenteVo.Shipwright { class ShipMapHealSystem : Vintagestory.API.Common.ModSystem {} }
