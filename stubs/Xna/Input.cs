// Stand-in for XNA 3.1's input: the keys held down in the game window, the cursor in its client
// area, and no game pad.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Key codes, equal to the window's virtual key codes.
    /// </summary>
    public enum Keys
    {
        Escape = 27,
        Space = 32,
        Left = 37,
        Up = 38,
        Right = 39,
        Down = 40,
        P = 80,
        S = 83,
        W = 87
    }

    public enum ButtonState
    {
        Released,
        Pressed
    }

    public struct KeyboardState
    {
        readonly Keys[] pressedKeys;

        public KeyboardState(params Keys[] keys)
        {
            pressedKeys = keys;
        }

        public bool IsKeyDown(Keys key)
        {
            return pressedKeys != null && System.Array.IndexOf(pressedKeys, key) >= 0;
        }

        public bool IsKeyUp(Keys key)
        {
            return !IsKeyDown(key);
        }
    }

    public static class Keyboard
    {
        static readonly List<Keys> heldKeys = new List<Keys>();

        public static KeyboardState GetState()
        {
            return new KeyboardState(heldKeys.ToArray());
        }

        /// <summary>
        /// Called by the game window when a key goes down.
        /// </summary>
        public static void Press(Keys key)
        {
            if (!heldKeys.Contains(key))
                heldKeys.Add(key);
        }

        /// <summary>
        /// Called by the game window when a key comes up.
        /// </summary>
        public static void Release(Keys key)
        {
            heldKeys.Remove(key);
        }
    }

    public struct MouseState
    {
        internal MouseState(Point position)
        {
            X = position.X;
            Y = position.Y;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
    }

    public static class Mouse
    {
        internal static Control Window;

        public static MouseState GetState()
        {
            return new MouseState(Window == null ? Point.Empty : Window.PointToClient(Cursor.Position));
        }

        public static void SetPosition(int x, int y)
        {
            if (Window != null)
                Cursor.Position = Window.PointToScreen(new Point(x, y));
        }
    }

    public struct GamePadButtons
    {
        public ButtonState Back { get; private set; }
    }

    public struct GamePadState
    {
        public GamePadButtons Buttons { get; private set; }
        public bool IsConnected { get; private set; }
    }

    public static class GamePad
    {
        /// <summary>
        /// No pad is connected here.
        /// </summary>
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            return new GamePadState();
        }
    }
}
