// Stand-in for XNA Framework 4.0 (Microsoft.Xna.Framework.Input): the keyboard and mouse are read
// from the game's WinForms window; no game pad is reported.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState { Released, Pressed }

    /// <summary>The keys that the game reads, with the Windows virtual-key codes that XNA uses.</summary>
    public enum Keys
    {
        /// <summary>
        /// Only the keys listed here are named, unlike XNA's Keys, which names the whole keyboard.
        /// Any other WinForms code still passes through the cast in ToKey as an unnamed value.
        /// </summary>
        Space = 32, Left = 37, Up = 38, Right = 39, Down = 40,
        D1 = 49, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, D = 68, G = 71, I = 73, L = 76, O = 79, P = 80, Q = 81, R = 82, S = 83, W = 87, Z = 90,
        Escape = 27, F11 = 122, LeftShift = 160, RightShift = 161, LeftControl = 162,
    }

    public struct KeyboardState
    {
        private readonly HashSet<Keys> down;

        internal KeyboardState(HashSet<Keys> down) { this.down = down; }

        public bool IsKeyDown(Keys key) => down != null && down.Contains(key);
    }

    public static class Keyboard
    {
        private static readonly HashSet<Keys> down = new HashSet<Keys>();

        internal static void Watch(Form form)
        {
            form.KeyDown += (sender, e) => down.Add(ToKey(e.KeyCode));
            form.KeyUp += (sender, e) => down.Remove(ToKey(e.KeyCode));
            form.Deactivate += delegate { down.Clear(); };
        }

        /// <summary>WinForms names Shift and Control without a side; XNA reads them as the left keys.</summary>
        private static Keys ToKey(System.Windows.Forms.Keys code)
        {
            // Right Shift and right Control also arrive from WinForms as ShiftKey and ControlKey,
            // so here they read as LeftShift and LeftControl and never as RightShift. In XNA,
            // RightShift and RightControl are keys of their own.
            if (code == System.Windows.Forms.Keys.ShiftKey)
                return Keys.LeftShift;
            if (code == System.Windows.Forms.Keys.ControlKey)
                return Keys.LeftControl;
            return (Keys)code;
        }

        public static KeyboardState GetState() => new KeyboardState(new HashSet<Keys>(down));
    }

    public struct MouseState
    {
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public ButtonState LeftButton { get; internal set; }
        public ButtonState RightButton { get; internal set; }
        public int ScrollWheelValue { get; internal set; }

        public static bool operator ==(MouseState a, MouseState b) =>
            a.X == b.X && a.Y == b.Y && a.LeftButton == b.LeftButton && a.RightButton == b.RightButton && a.ScrollWheelValue == b.ScrollWheelValue;

        public static bool operator !=(MouseState a, MouseState b) => !(a == b);

        public override bool Equals(object obj) => obj is MouseState && this == (MouseState)obj;
        public override int GetHashCode() => X ^ Y << 16;
    }

    public static class Mouse
    {
        private static Form window;
        private static MouseButtons buttons;
        private static int wheel;

        internal static void Watch(Form form)
        {
            window = form;
            form.MouseDown += (sender, e) => buttons |= e.Button;
            form.MouseUp += (sender, e) => buttons &= ~e.Button;
            form.MouseWheel += (sender, e) => wheel += e.Delta;
        }

        /// <summary>The cursor's position within the game window, its buttons and the wheel's total.</summary>
        public static MouseState GetState()
        {
            Point at = window.PointToClient(Cursor.Position);
            return new MouseState
            {
                X = at.X,
                Y = at.Y,
                LeftButton = (buttons & MouseButtons.Left) != 0 ? ButtonState.Pressed : ButtonState.Released,
                RightButton = (buttons & MouseButtons.Right) != 0 ? ButtonState.Pressed : ButtonState.Released,
                ScrollWheelValue = wheel,
            };
        }

        public static void SetPosition(int x, int y)
        {
            Cursor.Position = window.PointToScreen(new Point(x, y));
        }
    }

    public struct GamePadButtons
    {
        public ButtonState Back { get; }
    }

    public struct GamePadState
    {
        public GamePadButtons Buttons { get; }
    }

    public static class GamePad
    {
        /// <summary>No game pad is connected: every button reads as released.</summary>
        public static GamePadState GetState(PlayerIndex playerIndex) => new GamePadState();
    }
}
