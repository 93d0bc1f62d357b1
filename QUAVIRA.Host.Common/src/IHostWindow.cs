namespace QUAVIRA.Host.Common
{
    using QUAVIRA.HostApi;

    /// <summary>
    /// Contract for the host's window: its size, picture output and input. The documented Take
    /// members are edges, each reporting what came since its own last call.
    /// </summary>
    internal interface IHostWindow : System.IDisposable
    {
        (int Width, int Height) Size { get; }

        /// <summary>The number of pixels in <see cref="Size"/>.</summary>
        (int Width, int Height) Pixels { get; }

        /// <summary>The refresh rate of the monitor the surface is on, in hertz.</summary>
        float RefreshRate { get; }

        void SystemCursor(bool shown);

        /// <summary>Where the mouse is now.</summary>
        (int X, int Y) MousePixel { get; }

        bool Present(Framebuffer picture);

        void Show(Framebuffer picture);

        bool EscapeQuits { get; set; }

        bool PollEvents();

        bool TakeReportAsked();

        bool TakeMarkAsked();

        bool TakeInspectAsked();

        /// <summary>Whether the menu was asked for.</summary>
        bool TakeMenuAsked();

        /// <summary>Whether the settings were asked for.</summary>
        bool TakeSettingsAsked();

        bool TakeLookAsked();

        /// <summary>The keys pressed since the last call, each as a menu key.</summary>
        System.Collections.Generic.IReadOnlyList<QUAVIRA.Runner.Menus.MenuKey> TakeMenuKeys();

        string TakeKeyName();

        /// <summary>Forgets whatever input is waiting: pollings and events, pressed keys, clicks.</summary>
        void ForgetInput();

        void Resize(int width, int height);
        void FullScreen(bool on);

        /// <summary>Pointer buttons held since last call, reset to 0 afterwards.</summary>
        PointerButtons TakePointer();

        /// <summary>Edge: returns true once if the left button was pressed since the last call.</summary>
        bool TakeClick();

        /// <summary>Edge: returns the camera mode whose key was pressed since last call, or null if none was.</summary>
        CameraMode? TakeCameraKey();

        /// <summary>Edge: returns the hot key pressed since the last call, or none.</summary>
        WalkHotKey TakeHotKey();

        /// <summary>Mouse wheel steps, edge: positive away from the player, negative toward.</summary>
        float TakeWheel();

        CameraKeys HeldCameraKeys();

        /// <summary>The printable key strokes since last call, in press order.</summary>
        string TakeTyped();

        /// <summary>The text typed since last call.</summary>
        string TakeText();

        void TextInput(bool on);

        /// <summary>Whether a right-button press happened since last call.</summary>
        bool TakeRightClick();

        /// <summary>The walk buttons whose keys are held; the bindings come with <see cref="BindKeys"/>.</summary>
        WalkButtons TakePressedKeys();

        WalkCommands TakeCommands(bool cameraFlies);

        /// <summary>Relative mouse motion since the last call.</summary>
        (short X, short Y) TakeMouseMotion();

        ulong? TakeKeyDownNsAgo();

        WalkButtons HeldWalkButtons();
        bool SafeModeOverrideHeld();

        /// <summary>Tells the surface every key setting.</summary>
        void BindKeys(QUAVIRA.Runner.Menus.KeySettings keys);

        /// <summary>
        /// The mouse wheel's steps as buttons, up the wheel's one when away from the player and
        /// down its other.
        /// </summary>
        public PointerButtons TakeWheelButtons()
        {
            // This takes the wheel steps, so a caller should use either this or TakeWheel in a
            // frame; calling both splits the steps between them.
            float wheel = this.TakeWheel();
            // Only the sign counts. Three steps away give one WheelUp, and no steps give no button
            // (0).
            return wheel > 0 ? PointerButtons.WheelUp : wheel < 0 ? PointerButtons.WheelDown : 0;
        }
    }
}
