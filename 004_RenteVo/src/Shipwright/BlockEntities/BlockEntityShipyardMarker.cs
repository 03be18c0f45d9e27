using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.BlockEntities
{
    /// <summary>
    /// Shipyard marker: marks out the launch volume a ship is built in. The volume stands on the
    /// marker's layer, centred on it horizontally, with the size the block's "volumeSize" attribute
    /// gives (x, y, z; default 16 x 8 x 16); its max corner is exclusive.
    /// </summary>
    public class BlockEntityShipyardMarker : BlockEntity
    {
        public Vec3i VolumeSize
        {
            get
            {
                var a = Block?.Attributes?["volumeSize"];
                return new Vec3i(a?["x"].AsInt(16) ?? 16, a?["y"].AsInt(8) ?? 8, a?["z"].AsInt(16) ?? 16);
            }
        }

        public Cuboidi GetLaunchVolume()
        {
            var size = VolumeSize;
            int x1 = Pos.X - size.X / 2, z1 = Pos.Z - size.Z / 2;
            return new Cuboidi(x1, Pos.Y, z1, x1 + size.X, Pos.Y + size.Y, z1 + size.Z);
        }

        /// <summary>True once the volume holds at least one block other than air and the marker itself.</summary>
        public bool IsBuildable()
        {
            var v = GetLaunchVolume();
            var p = new BlockPos(0, 0, 0, Pos.dimension);
            for (int x = v.X1; x < v.X2; x++)
                for (int y = v.Y1; y < v.Y2; y++)
                    for (int z = v.Z1; z < v.Z2; z++)
                    {
                        int id = Api.World.BlockAccessor.GetBlock(p.Set(x, y, z)).Id;
                        if (id != 0 && id != Block?.Id) return true;
                    }
            return false;
        }
    }
}
