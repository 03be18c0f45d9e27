// Build-time placeholders (global namespace) for types not yet written. They shadow real types: delete a line when you write its real type. This file goes before landing.
public class AngledCageGearRenderer {  }
public class BEBehaviorMPWaterWheel {  }
public class BEBehaviorTrapDoor {  }
public class BEHelveHammer {  }
public class BlockCubeParticles {  }
public class BlockEntityBerryBush {  }
public class BlockEntityFastForwardGrowth {  }
public class BlockEntityOpenableContainer { public void OnReceivedClientPacket(){} }
public class BlockEntitySoilNutrition {  }
public class BlockSign { public void TryPlaceBlock(){} }
public class ChunkIlluminator { public void IsDirectlyIlluminated(){} }
public class ClutchBlockRenderer {  }
public class EntityItemRenderer {  }
public class FastVec3f {  }
public class FruitTreeGrowingBranchBH {  }
public class FruitTreeRootBH {  }
public class GuiDialogBlockEntityFirepit {  }
public class InventorySmelting { public void DidModifyItemSlot(){} }
public class MechBlockRenderer {  }
public class MechanicalPowerMod { public void AddDeviceForRender(){} }
public class Packet_Client {  }
public class ParticleBase {  }
public class ParticleGeneric {  }
public class ParticlePoolQuads {  }
public class PulverizerRenderer {  }
public class ServerSystemRelight {  }
public class StackCubeParticles {  }
public class TransmissionBlockRenderer {  }
namespace Vintagestory.Server.Systems { class ScanDummy{} }
