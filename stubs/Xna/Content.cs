// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework.Content): the game's art is missing, so
// every asset is a blank placeholder made without a file.
using System;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        public string RootDirectory { get; set; }

        /// <summary>A blank Effect, 1x1 Texture2D, SpriteFont, silent SoundEffect or empty Model.</summary>
        public T Load<T>(string assetName) => (T)Activator.CreateInstance(typeof(T), true);
    }
}
