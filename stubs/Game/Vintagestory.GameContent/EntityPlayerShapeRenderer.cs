// Plain stand-in for the game's shape renderer of players; nothing is drawn.
using Vintagestory.API.Common.Entities;
namespace Vintagestory.GameContent
{
    public class EntityPlayerShapeRenderer : EntityShapeRenderer
    {
        public virtual void loadModelMatrixForPlayer(Entity entity, bool isSelf, float dt, bool isShadowPass) => loadModelMatrix(entity, dt, isShadowPass);
    }
}
