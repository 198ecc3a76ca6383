// Stands in for an Xbox 360 controller on PlayerIndex.One: an SDL virtual game controller driven by keys (or by a test's call).
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace XNAClient
{
    public class VirtualGamePad : GameComponent
    {
        private const string Lib = "libSDL2-2.0.so.0";

        [DllImport(Lib)] private static extern int SDL_NumJoysticks();
        [DllImport(Lib)] private static extern bool SDL_IsGameController(int index);
        [DllImport(Lib)] private static extern uint SDL_WasInit(uint flags);
        [DllImport(Lib)] private static extern int SDL_InitSubSystem(uint flags);
        [DllImport(Lib)] private static extern bool SDL_SetHint(string name, string value);
        [DllImport(Lib)] private static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(Lib)] private static extern IntPtr SDL_JoystickOpen(int index);
        [DllImport(Lib)] private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Lib)] private static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Lib)] private static extern void SDL_JoystickUpdate();

        // Buttons a test holds down (together with the keys); applied in the next Update.
        public static Buttons Held;

        // SDL's game controller button order.
        private static readonly Buttons[] SdlButtons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton,
            Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

        private static readonly Keys[] MappedKeys = { Keys.A, Keys.B, Keys.X, Keys.Y, Keys.Q, Keys.Tab, Keys.U, Keys.O, Keys.E, Keys.R,
            Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.F, Keys.G, Keys.I, Keys.K, Keys.J, Keys.L,
            Keys.NumPad8, Keys.NumPad2, Keys.NumPad4, Keys.NumPad6 };
        private static readonly Buttons[] MappedButtons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.Start,
            Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight, Buttons.LeftTrigger, Buttons.RightTrigger,
            Buttons.LeftThumbstickUp, Buttons.LeftThumbstickDown, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight,
            Buttons.RightThumbstickUp, Buttons.RightThumbstickDown, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight };

        private IntPtr Joystick;

        public VirtualGamePad(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            IntPtr sdl = (IntPtr)typeof(Game).Assembly.GetType("Sdl").GetField("NativeLibrary", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            NativeLibrary.SetDllImportResolver(typeof(VirtualGamePad).Assembly, (name, assembly, path) => name == Lib ? sdl : IntPtr.Zero);

            // Without libudev SDL shuts joystick and game controller support down again at start.
            if ((SDL_WasInit(0x2200) & 0x2200) != 0x2200)
                SDL_InitSubSystem(0x2200);
            // When SDL already reports a game controller, no virtual pad is attached and Update
            // then does nothing.
            for (int i = 0; i < SDL_NumJoysticks(); i++)
            {
                if (SDL_IsGameController(i))
                    return;
            }
            SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            int index = SDL_JoystickAttachVirtual(1, 6, SdlButtons.Length, 0);
            if (index >= 0)
                Joystick = SDL_JoystickOpen(index);
        }

        public override void Update(GameTime gameTime)
        {
            if (Joystick == IntPtr.Zero)
                return;
            Buttons down = Held;
            KeyboardState keys = Keyboard.GetState();
            for (int i = 0; i < MappedKeys.Length; i++)
            {
                if (keys.IsKeyDown(MappedKeys[i]))
                    down |= MappedButtons[i];
            }
            for (int i = 0; i < SdlButtons.Length; i++)
                SDL_JoystickSetVirtualButton(Joystick, i, (byte)((down & SdlButtons[i]) != 0 ? 1 : 0));
            // Axes: LeftX, LeftY, RightX, RightY (SDL's +Y is down), TriggerLeft, TriggerRight (rest at -32768).
            SDL_JoystickSetVirtualAxis(Joystick, 0, Axis(down, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight));
            SDL_JoystickSetVirtualAxis(Joystick, 1, Axis(down, Buttons.LeftThumbstickUp, Buttons.LeftThumbstickDown));
            SDL_JoystickSetVirtualAxis(Joystick, 2, Axis(down, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight));
            SDL_JoystickSetVirtualAxis(Joystick, 3, Axis(down, Buttons.RightThumbstickUp, Buttons.RightThumbstickDown));
            // Triggers are either fully pressed or at rest; unlike the analog triggers of a real
            // pad, they give no values in between.
            SDL_JoystickSetVirtualAxis(Joystick, 4, (down & Buttons.LeftTrigger) != 0 ? short.MaxValue : short.MinValue);
            SDL_JoystickSetVirtualAxis(Joystick, 5, (down & Buttons.RightTrigger) != 0 ? short.MaxValue : short.MinValue);
            SDL_JoystickUpdate();
        }

        /// <summary>
        /// Sticks here are digital: each direction gives full deflection (plus or minus 32767) or
        /// none, and holding both directions cancels to 0, unlike the analog stick of a real pad.
        /// </summary>
        private static short Axis(Buttons down, Buttons minus, Buttons plus)
        {
            return (short)(((down & minus) != 0 ? -32767 : 0) + ((down & plus) != 0 ? 32767 : 0));
        }
    }
}
