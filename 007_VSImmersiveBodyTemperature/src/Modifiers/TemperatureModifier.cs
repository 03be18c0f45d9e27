/*
 * Base for every temperature modifier. Callers pass the elapsed time to Calculate, which runs the
 * subclass calculation once its interval has built up. It then records the result in the entity's
 * temperature tree under "modifiers", keyed by the modifier's name.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VS_ImmersiveBodyTemperature.Modifiers
{
    public abstract class TemperatureModifier(Entity entity, BodyTemperatureParameters options)
    {
        protected readonly BodyTemperatureParameters Options = options;
        private float _secondsSinceLastUpdate;
        protected abstract ushort Interval { get; }
        protected abstract string Name { get; }

        protected Entity Entity { get; } = entity;
        public float Temperature { get; protected set; }

        /// <summary>
        /// Leftover time is dropped on reset; with interval 3 and steps of 1.2, the third call
        /// reaches 3.6, runs, and starts again from 0.
        /// </summary>
        private bool CanExecute(float deltaTime)
        {
            _secondsSinceLastUpdate += deltaTime;
            if (_secondsSinceLastUpdate < Interval)
            {
                return false;
            }

            _secondsSinceLastUpdate = 0;
            return true;
        }

        public void Calculate(float deltaTime)
        {
            BeforeCanExecute();
            if (!CanExecute(deltaTime))
            {
                return;
            }
            
            InternalCalculate();

            UpdateTempTree();
        }

        protected abstract void InternalCalculate();

        protected virtual void BeforeCanExecute()
        {
        }

        private void UpdateTempTree()
        {
            (Entity.GetTempTree())?.GetOrAddTreeAttribute("modifiers")
                ?.SetFloat(Name, Temperature);
        }
    }
}
