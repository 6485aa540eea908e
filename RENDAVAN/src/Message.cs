/*
 * Holds a text string together with an integer frame count.
 */
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    public class Message
    {
        public int frameCount;
        public string text;

        public Message() { }
    }
}
