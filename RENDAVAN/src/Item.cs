using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    /// <summary>
    /// A pickup with a physics box. Type 0 is the only value set in the shown code.
    /// </summary>
    public class Item : PhysicsBox
    {
        public int type;
        /// <summary>
        /// Starts true. The shown code never changes it.
        /// </summary>
        public bool enabled = true;

        public Item(float x, float y, float z, float halfWidth, float halfHeight) : base(x, y, z, halfWidth, halfHeight)
        {
            type = 0;
        }
    }
}
