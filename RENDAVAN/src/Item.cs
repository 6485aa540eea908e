using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    /// <summary>
    /// A pickup with a physics box. The constructor sets type 0; callers set the real type.
    /// </summary>
    public class Item : PhysicsBox
    {
        public int type;
        /// <summary>
        /// Cleared while the item is picked up, and set again when it comes back.
        /// </summary>
        public bool enabled = true;

        public Item(float x, float y, float z, float halfWidth, float halfHeight) : base(x, y, z, halfWidth, halfHeight)
        {
            type = 0;
        }
    }
}
