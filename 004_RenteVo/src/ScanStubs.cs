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
public class ClutchBlockRenderer {  }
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
public interface IWorldIntersectionSupplier {  }
public class InventorySmelting { public void DidModifyItemSlot(){} }
public class MechBlockRenderer {  }
public class MechanicalPowerMod { public void AddDeviceForRender(){} }
public class MeshDataPool { public void SetFullyVisible(){} }
public class ModelDataPoolLocation {  }
public class MultiCollisionTester {  }
public class Packet_BulkEntityPosition {  }
public class Packet_Client {  }
public class Packet_ClientBlockPlaceOrBreak {  }
public class ParticleBase {  }
public class ParticleGeneric {  }
public class ParticlePoolQuads {  }
public class PulverizerRenderer {  }
public class ServerPlayer { public void GetSpawnPosition(){} public void SetSpawnPosition(){} }
public class ServerSystemRelight {  }
public class ServerUdpNetwork {  }
public class StackCubeParticles {  }
public class SystemSelectedBlockOutline {  }
public class TransmissionBlockRenderer {  }
public class UpdateLightingTask {  }
public class WireframeCube {  }
namespace Vintagestory.Common.Database { class ScanDummy{} }
namespace Vintagestory.Server.Systems { class ScanDummy{} }
namespace Vintagestory.Common.Database { class SQLiteDbConnectionv2{ public void GetChunk(){} public void SetChunks(){} } class SQLiteDbConnectionv1{public void GetChunk(){} public void SetChunks(){} } }
