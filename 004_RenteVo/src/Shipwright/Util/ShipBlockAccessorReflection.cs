/*
 * Reads two non-public instance fields by reflection: totalMass on BlockAccessorMovable and
 * _hullBoundsInitialized on EntityBehaviorShipPhysics. Each FieldInfo is looked up once, when the
 * class is first used. Each reader returns null when its argument is null, when the field was not
 * found, or when the stored value has an unexpected type. Callers can therefore tell "unknown"
 * apart from a real value.
 */
using System.Reflection;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Util
{
    public static class ShipBlockAccessorReflection
    {
        /// <summary>
        /// GetField yields null if no matching field exists, which the readers check before calling
        /// GetValue.
        /// </summary>
        private static readonly FieldInfo TotalMassField =
            typeof(BlockAccessorMovable).GetField("totalMass", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo HullBoundsInitField =
            typeof(EntityBehaviorShipPhysics).GetField("_hullBoundsInitialized", BindingFlags.Instance | BindingFlags.NonPublic);

        public static double? TryReadTotalMass(BlockAccessorMovable dimImpl)
        {
            if (dimImpl == null)
            {
                return null;
            }

            if (TotalMassField == null)
            {
                return null;
            }

            object raw = TotalMassField.GetValue(dimImpl);
            // The pattern match rejects both null and any non-double value; a float field would
            // yield null instead of being converted.
            if (raw is not double m)
            {
                return null;
            }

            return m;
        }

        public static bool? TryReadHullBoundsInitialized(EntityBehaviorShipPhysics phys)
        {
            if (phys == null)
            {
                return null;
            }

            if (HullBoundsInitField == null)
            {
                return null;
            }

            object raw = HullBoundsInitField.GetValue(phys);
            // As with mass, only an actual bool counts; anything else reports unknown.
            if (raw is not bool b)
            {
                return null;
            }

            return b;
        }
    }
}
