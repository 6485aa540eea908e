// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework): the game loop, its components and its
// window. The window is a WinForms Form, the kind XNA itself used on Windows; Update and Draw run
// at a fixed 60 steps a second.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One }

    public class GameTime
    {
        public GameTime() { }

        internal GameTime(TimeSpan elapsed) { ElapsedGameTime = elapsed; }

        public TimeSpan ElapsedGameTime { get; private set; }
    }

    public interface IGameComponent
    {
        void Initialize();
    }

    public class GameComponentCollection : Collection<IGameComponent> { }

    public class DrawableGameComponent : IGameComponent
    {
        public DrawableGameComponent(Game game) { }

        public virtual void Initialize() { }
        public virtual void Update(GameTime gameTime) { }
        public virtual void Draw(GameTime gameTime) { }
    }

    public class GameWindow
    {
        private readonly Form form;

        internal GameWindow(Form form) { this.form = form; }

        public string Title
        {
            get { return form.Text; }
            set { form.Text = value; }
        }
    }

    public class Game : IDisposable
    {
        internal GraphicsDeviceManager graphics;
        private readonly Form form;
        private bool exiting;

        public Game()
        {
            // Creating the form installs the WinForms SynchronizationContext on this thread, as
            // XNA's own window did.
            form = new Form { KeyPreview = true, FormBorderStyle = FormBorderStyle.FixedSingle };
            form.FormClosed += delegate { exiting = true; };
            Input.Keyboard.Watch(form);
            Input.Mouse.Watch(form);
            Window = new GameWindow(form);
            Content = new ContentManager();
            Components = new GameComponentCollection();
        }

        public GameWindow Window { get; private set; }
        public ContentManager Content { get; private set; }
        public GameComponentCollection Components { get; private set; }
        public GraphicsDevice GraphicsDevice => graphics.GraphicsDevice;
        public bool IsActive => Form.ActiveForm == form;

        internal Form Form => form;

        public void Run()
        {
            form.Show();
            Application.DoEvents();
            Initialize();
            GameTime step = new GameTime(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60));
            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 1; ; frame++)
            {
                Application.DoEvents();
                if (exiting)
                    break;
                Update(step);
                Draw(step);
                // A late frame just skips its sleep and starts the next frame at once, whereas
                // XNA's fixed step would run extra Updates to catch up.
                long wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
            UnloadContent();
        }

        public void Exit()
        {
            exiting = true;
        }

        protected virtual void Initialize()
        {
            foreach (IGameComponent component in Components)
                component.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }

        protected virtual void Update(GameTime gameTime)
        {
            // Components run in the collection's order, with none of the Enabled, Visible,
            // UpdateOrder or DrawOrder checks that XNA applies.
            foreach (IGameComponent component in Components)
                (component as DrawableGameComponent)?.Update(gameTime);
        }

        protected virtual void Draw(GameTime gameTime)
        {
            foreach (IGameComponent component in Components)
                (component as DrawableGameComponent)?.Draw(gameTime);
        }

        public void Dispose()
        {
            form.Dispose();
        }
    }

    public class GraphicsDeviceManager
    {
        private readonly Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            game.graphics = this;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 480;
            GraphicsDevice = new GraphicsDevice();
            ApplyChanges();
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; }

        /// <summary>Sizes the window and the back buffer to the preferred size.</summary>
        public void ApplyChanges()
        {
            // IsFullScreen and PreferredDepthStencilFormat are ignored here; XNA switches to full
            // screen when IsFullScreen is set.
            game.Form.ClientSize = new System.Drawing.Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            GraphicsDevice.Resize(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }
}
