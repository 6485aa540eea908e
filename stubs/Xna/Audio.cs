// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework.Audio): silent. Every call is accepted
// and plays nothing.
namespace Microsoft.Xna.Framework.Audio
{
    public class SoundEffect
    {
        internal SoundEffect() { }

        public bool Play() => true;

        public SoundEffectInstance CreateInstance() => new SoundEffectInstance();
    }

    public class SoundEffectInstance
    {
        internal SoundEffectInstance() { }

        public float Volume { get; set; } = 1f;

        public void Play() { }

        public void Pause() { }
    }
}
