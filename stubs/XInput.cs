// Stand-in for the XInput gamepad (XInputDotNetPure): a plain stand-in for the device with the
// members the script reads. The pad is connected; what it holds is set by the host's `pad` command.
using System.Collections.Generic;

namespace XInputDotNetPure
{
    public enum PlayerIndex { One }

    public enum ButtonState { Pressed, Released }

    public class GamePadButtons
    {
        public ButtonState A, B, X, Y, LeftShoulder, RightShoulder, LeftStick, RightStick;
    }

    public class GamePadDPad
    {
        public ButtonState Up, Down, Left, Right;
    }

    public class GamePadThumbStick
    {
        public float X, Y;
    }

    public class GamePadThumbSticks
    {
        public GamePadThumbStick Left, Right;
    }

    public class GamePadTriggers
    {
        public float Right;
    }

    public class GamePadState
    {
        public bool IsConnected;
        public GamePadButtons Buttons;
        public GamePadDPad DPad;
        public GamePadThumbSticks ThumbSticks;
        public GamePadTriggers Triggers;
    }

    public static class GamePad
    {
        /// <summary>The names the host's `pad` command takes; a stick direction is full deflection.</summary>
        internal static readonly string[] Names = { "A", "B", "X", "Y", "LB", "RB", "LS", "RS", "Up", "Down", "Left", "Right",
            "LSUp", "LSDown", "LSLeft", "LSRight", "RSUp", "RSDown", "RSLeft", "RSRight", "RT" };

        internal static readonly HashSet<string> Held = new HashSet<string>();

        static ButtonState Button(string name) { return Held.Contains(name) ? ButtonState.Pressed : ButtonState.Released; }

        static float Axis(string plus, string minus) { return (Held.Contains(plus) ? 1f : 0f) - (Held.Contains(minus) ? 1f : 0f); }

        static GamePadThumbStick Stick(string name)
        {
            return new GamePadThumbStick { X = Axis(name + "Right", name + "Left"), Y = Axis(name + "Up", name + "Down") };
        }

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            // IsConnected is always true here, whereas XInputDotNetPure reports whether a pad is
            // attached at that index.
            return new GamePadState
            {
                IsConnected = true,
                Buttons = new GamePadButtons
                {
                    A = Button("A"), B = Button("B"), X = Button("X"), Y = Button("Y"), LeftShoulder = Button("LB"),
                    RightShoulder = Button("RB"), LeftStick = Button("LS"), RightStick = Button("RS")
                },
                DPad = new GamePadDPad { Up = Button("Up"), Down = Button("Down"), Left = Button("Left"), Right = Button("Right") },
                ThumbSticks = new GamePadThumbSticks { Left = Stick("LS"), Right = Stick("RS") },
                Triggers = new GamePadTriggers { Right = Held.Contains("RT") ? 1f : 0f }
            };
        }
    }
}
