// Stand-in for XNA 3.1's game loop: a WinForms window, a fixed 60 Hz loop of Update and Draw, and
// the components it updates.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four
    }

    public class GameTime
    {
        internal GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            TotalGameTime = totalGameTime;
            ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan TotalGameTime { get; private set; }
        public TimeSpan ElapsedGameTime { get; private set; }
    }

    public class GameComponent
    {
        public GameComponent(Game game)
        {
            Game = game;
        }

        public Game Game { get; private set; }

        public virtual void Initialize() { }

        public virtual void Update(GameTime gameTime) { }
    }

    public class GameComponentCollection : Collection<GameComponent> { }

    public class GameWindow
    {
        internal readonly Form Form = new Form { FormBorderStyle = FormBorderStyle.FixedSingle, KeyPreview = true };

        internal GameWindow()
        {
            Form.KeyDown += (sender, e) => Keyboard.Press((Input.Keys)e.KeyCode);
            Form.KeyUp += (sender, e) => Keyboard.Release((Input.Keys)e.KeyCode);
        }

        public string Title
        {
            get { return Form.Text; }
            set { Form.Text = value; }
        }

        public Rectangle ClientBounds
        {
            get { return new Rectangle(Form.Left, Form.Top, Form.ClientSize.Width, Form.ClientSize.Height); }
        }
    }

    public class GraphicsDeviceManager
    {
        readonly Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            game.graphicsDeviceManager = this;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
        }

        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public GraphicsDevice GraphicsDevice { get; private set; }

        public void ApplyChanges()
        {
            game.Window.Form.ClientSize = new Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            if (GraphicsDevice == null)
                GraphicsDevice = new GraphicsDevice(game.Window.Form);
            GraphicsDevice.ResizeBackBuffer(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }

    public class Game : IDisposable
    {
        internal GraphicsDeviceManager graphicsDeviceManager;
        bool exiting;

        public Game()
        {
            Window = new GameWindow();
            Content = new ContentManager(this);
            Components = new GameComponentCollection();
        }

        public GameWindow Window { get; private set; }
        public ContentManager Content { get; set; }
        public GameComponentCollection Components { get; private set; }

        public GraphicsDevice GraphicsDevice
        {
            get { return graphicsDeviceManager.GraphicsDevice; }
        }

        public void Run()
        {
            graphicsDeviceManager.ApplyChanges();
            Window.Form.Show();
            Mouse.Window = Window.Form;
            Initialize();

            // Each frame adds exactly one sixtieth of a second of game time and runs Update and
            // Draw once; where XNA's fixed step would call Update several times to catch up after
            // a late frame, game time here just falls behind the clock.
            TimeSpan step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
            TimeSpan total = TimeSpan.Zero;
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                Application.DoEvents();
                if (exiting || Window.Form.IsDisposed)
                    break;
                total += step;
                GameTime gameTime = new GameTime(total, step);
                Update(gameTime);
                if (exiting)
                    break;
                GraphicsDevice.DrawCalls.Clear();
                Draw(gameTime);
                GraphicsDevice.Present();
                TimeSpan wait = total - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
            UnloadContent();
        }

        public void Exit()
        {
            exiting = true;
        }

        public void Dispose()
        {
            Window.Form.Dispose();
        }

        /// <summary>
        /// Initializes the components, then loads the content.
        /// </summary>
        protected virtual void Initialize()
        {
            // Only components already in Components get Initialize here; XNA also initializes a
            // component added after the game has initialized.
            foreach (GameComponent component in Components)
                component.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent() { }

        protected virtual void UnloadContent() { }

        protected virtual void Update(GameTime gameTime)
        {
            foreach (GameComponent component in Components)
                component.Update(gameTime);
        }

        protected virtual void Draw(GameTime gameTime) { }
    }
}
