// Stand-in for XNA 3.1's input (Microsoft.Xna.Framework.Input), written from the game's calls.
// The keyboard reports the keys held in the game window; no gamepad is ever connected.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Windows virtual-key codes, as Windows Forms' KeyValue gives them.
    /// </summary>
    public enum Keys
    {
        Enter = 13, Escape = 27, Left = 37, Up = 38, Right = 39, Down = 40,
        D1 = 49, D2 = 50, D3 = 51, D4 = 52,
        A = 65, B = 66, D = 68, S = 83, W = 87, X = 88, Y = 89,
        LeftControl = 162, RightControl = 163
    }

    public enum ButtonState { Released, Pressed }

    public struct KeyboardState
    {
        private readonly HashSet<int> held;

        internal KeyboardState(HashSet<int> keys) { held = keys; }

        public bool IsKeyDown(Keys key) { return held != null && held.Contains((int)key); }
    }

    public static class Keyboard
    {
        private static readonly HashSet<int> Held = new HashSet<int>();
        // Keys pressed since the last frame, so a tap shorter than a frame is still seen once.
        private static readonly HashSet<int> Pressed = new HashSet<int>();

        public static KeyboardState GetState()
        {
            HashSet<int> keys = new HashSet<int>(Held);
            keys.UnionWith(Pressed);
            return new KeyboardState(keys);
        }
        public static KeyboardState GetState(PlayerIndex playerIndex) { return GetState(); }

        internal static void SetKey(int keyValue, bool down)
        {
            if (down)
            {
                Held.Add(keyValue);
                Pressed.Add(keyValue);
            }
            else
            {
                Held.Remove(keyValue);
            }
        }
        internal static void ReleaseAll() { Held.Clear(); }
        internal static void EndFrame() { Pressed.Clear(); }
    }

    public struct GamePadButtons
    {
        public ButtonState A, B, X, Y, Start, Back, LeftShoulder, RightShoulder;
    }

    public struct GamePadDPad
    {
        public ButtonState Left, Right, Up, Down;
    }

    public struct GamePadThumbSticks
    {
        public Vector2 Left;
    }

    public struct GamePadTriggers
    {
        public float Left, Right;
    }

    public struct GamePadState
    {
        public bool IsConnected;
        public GamePadButtons Buttons;
        public GamePadDPad DPad;
        public GamePadThumbSticks ThumbSticks;
        public GamePadTriggers Triggers;
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex) { return new GamePadState(); }
    }
}
