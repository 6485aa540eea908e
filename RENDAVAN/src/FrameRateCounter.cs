/*
 * Measures frames per second. Draw counts each frame and draws the latest figure. Update adds up
 * elapsed game time and, once a full second has built up, publishes the count as frameRate and
 * starts a new count. spriteBatch and spriteFont must be set before the first Draw, which uses
 * them without a check.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace _RENDAVAN
{
    /// <summary>
    /// Counts the frames drawn in each second and draws that figure in the corner of the screen.
    /// </summary>
    public class FrameRateCounter : DrawableGameComponent
    {
        public SpriteBatch spriteBatch;
        public SpriteFont spriteFont;

        public int frameRate = 0;
        int frameCounter = 0;
        TimeSpan elapsedTime = TimeSpan.Zero;

        public FrameRateCounter(Game game) : base(game)
        {
        }

        public override void Update(GameTime gameTime)
        {
            elapsedTime += gameTime.ElapsedGameTime;

            if (elapsedTime >= TimeSpan.FromSeconds(1))
            {
                // Subtracting a second instead of zeroing carries the remainder over, so 1.016 s
                // leaves 0.016 s toward the next second and the count does not drift.
                elapsedTime -= TimeSpan.FromSeconds(1);
                frameRate = frameCounter;
                frameCounter = 0;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            frameCounter++;

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, null, null, null);
            spriteBatch.DrawString(spriteFont, "fps: " + frameRate, new Vector2(16.0f, 8.0f), Color.White);
            spriteBatch.End();
        }
    }
}
