/*
 * Saves and restores one window's placement and minimum size through SettingsProvider.Properties.
 * Initialize must run once with the window before SourceInitialized fires; the manager then loads
 * on SourceInitialized, saves on Closing and unhooks itself. Loading first applies a stored
 * minimum size, then hands the stored Win32 placement to SetWindowPlacement. Saving reads the
 * placement back with GetWindowPlacement and moves the normal rectangle into the screen's working
 * area. AdjustMaxWindowSize works apart from the instance, fitting minimums to the current screen
 * and storing them for the next load.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// forces a wpf window to remember its size and position between subsequent runs of the application.
    /// usage:
    /// in your window class:
    /// protected override void OnInitialized(EventArgs e)
    /// {
    ///    base.OnInitialized(e);
    ///
    ///    WindowManager.Initialize...(this);
    /// }
    /// </summary>
    internal class WindowManager
    {
        #region Nested Types

        /// <summary>
        /// Mirrors the Win32 POINT: two 32-bit integers kept in declared order by the sequential
        /// layout, as marshalling inside WINDOWPLACEMENT needs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), Serializable]
        public struct POINT
        {
            #region Fields

            private Int32 _x;
            private Int32 _y;

            #endregion

            #region Constructors

            public POINT(Int32 x, Int32 y)
            {
                this._x = x;
                this._y = y;
            }

            #endregion

            #region Properties

            public Int32 X
            {
                get { return _x; }
                set { _x = value; }
            }

            public Int32 Y
            {
                get { return _y; }
                set { _y = value; }
            }

            #endregion

            #region Methods

            public override bool Equals(object obj)
            {
                if (obj is POINT)
                {
                    POINT other = (POINT) obj;
                    return other._x == _x && other._y == _y;
                }

                // For any other type or null, ValueType.Equals returns false, so only another
                // POINT can compare equal.
                return base.Equals(obj);
            }

            public override Int32 GetHashCode()
            {
                // Equal points give equal hashes; swapped coordinates such as (1,2) and (2,1) also
                // share a hash, which is allowed.
                return _x.GetHashCode() ^ _y.GetHashCode();
            }

            public static bool operator ==(POINT a, POINT b)
            {
                return a._x == b._x && a._y == b._y;
            }

            public static bool operator !=(POINT a, POINT b)
            {
                return !(a == b);
            }

            #endregion
        }

        /// <summary>
        /// Mirrors the Win32 RECT as four edges, not origin and size; width is Right minus Left, so
        /// 100 to 900 is 800 wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), Serializable]
        public struct RECT
        {
            #region Fields

            private Int32 _left;
            private Int32 _top;
            private Int32 _right;
            private Int32 _bottom;

            #endregion

            #region Constructors

            public RECT(Int32 left, Int32 top, Int32 right, Int32 bottom)
            {
                _left = left;
                _top = top;
                _right = right;
                _bottom = bottom;
            }

            #endregion

            #region Properties

            public Int32 Left { get { return _left; } set { _left = value; } }

            public Int32 Top { get { return _top; } set { _top = value; } }

            public Int32 Right { get { return _right; } set { _right = value; } }

            public Int32 Bottom { get { return _bottom; } set { _bottom = value; } }

            #endregion

            #region Methods

            public override bool Equals(object obj)
            {
                if (obj is RECT) 
                {
                    RECT other = (RECT)obj;
                    return other._bottom == _bottom && other._left == _left && other._right == _right && other._top == _top;
                }

                return base.Equals(obj);
            }

            public override Int32 GetHashCode()
            {
                return _bottom.GetHashCode() ^ _left.GetHashCode() ^ _right.GetHashCode() ^ _top.GetHashCode();
            }

            public static bool operator !=(RECT a, RECT b)
            {
                return !(a == b);
            }

            public static bool operator ==(RECT a, RECT b)
            {
                return a._bottom == b._bottom && a._left == b._left && a._right == b._right && a._top == b._top;
            }
 
            #endregion
        }

        /// <summary>
        /// Field order and types must match the Win32 WINDOWPLACEMENT exactly for the two user32
        /// calls; length has to hold the struct size before SetWindowPlacement.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), Serializable]
        public struct WINDOWPLACEMENT
        {
            #region Fields

            public int length;
            public int flags;
            public int showCmd;
            public POINT minPosition;
            public POINT maxPosition;
            public RECT normalPosition;

            #endregion

            #region Properties
            #endregion

            #region Methods
            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// The single manager for the process; Initialize refuses a second call even after the
        /// first window has closed, since this field is never reset.
        /// </summary>
        private static WindowManager _windowManager;

        private Window _window;
        
        /// <summary>
        /// Default minimum window size; AdjustMaxWindowSize falls back to it, and a stored minimum
        /// is applied only when it is smaller.
        /// </summary>
        private const int MAIN_XAML_MIN_WIDTH = 640;
        private const int MAIN_XAML_MIN_HEIGHT = 480;

        /// <summary>
        /// Win32 show-command values, used to swap a saved minimized state for a normal one.
        /// </summary>
        private const Int32 SW_SHOWNORMAL = 1;
        private const Int32 SW_SHOWMINIMIZED = 2;

        #endregion

        #region Constructors

        internal static void Initialize(Window window)
        {
            if (_windowManager != null)
            {
                throw new Exception("Window manager is already initialized!");
            }

            _windowManager = new WindowManager(window);
        }

        /// <summary>
        /// Protected so a subclass can override the virtual load and save steps; construction hooks
        /// the window at once.
        /// </summary>
        protected WindowManager(Window window)
        {
            this._window = window;
            this.Attach();
        }

        #endregion

        #region Methods

        private void Attach()
        {
            if (_window == null)
            {
                return;
            }

            _window.Closing += WindowClosing;
            // Loading waits for SourceInitialized because the window handle needed by
            // SetWindowPlacement exists only from then on.
            _window.SourceInitialized += WindowSourceInitialized;
        }

        /// <summary>
        /// Loads the window state.
        /// </summary>
        protected virtual void LoadWindowState()
        {
            // Runs before the placement check, so a stored minimum size applies even when no
            // placement was saved.
            TrySetMaxWindowSize();

            var p = SettingsProvider.Properties.WindowPlacement;
            if (!p.HasValue)
            {
                return;
            }
       
            try
            {
                var placement = p.Value;
                // length is recomputed because the call requires the struct size, and flags are
                // reset to 0.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A window saved while minimized (2) reopens normal (1); other states, such as
                // maximized (3), pass through unchanged.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                // Any failure is ignored and the window keeps the position it already had.
                SetWindowPlacement(new WindowInteropHelper(_window).Handle, ref placement);
            }
            catch (Exception)
            {
            }
        }

        [DllImport("user32.dll")]
        static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        private void TrySetMaxWindowSize()
        {
            if (_window == null)
            {
                return;
            }

            try
            {
                // Applies a stored [width, height] pair as window minimums. Each value is used
                // only if it is at least 300 and below its default: {500, 400} sets both, while
                // {200, 400} and {700, 400} set only the height. A null or wrong-length array
                // changes nothing.
                int[] widthHeight = SettingsProvider.Properties.MinWindowWidthHeight;
                if (widthHeight == null || widthHeight.Length != 2)
                {
                    return;
                }

                int w = widthHeight[0];
                if (w >= 300 && w < MAIN_XAML_MIN_WIDTH)
                {
                    _window.MinWidth = (double) w;
                }

                int h = widthHeight[1];
                if (h >= 300 && h < MAIN_XAML_MIN_HEIGHT)
                {
                    _window.MinHeight = (double)h;
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Fits the current minimums to the window's screen. A minimum above the working area is
        /// cut to it, anything else is reset to 640x480, and the result is stored unless it equals
        /// the defaults. Example: on an 800x450 working area, MinHeight 480 becomes 450 and
        /// MinWidth stays 640, so {640, 450} is saved. On the next load TrySetMaxWindowSize skips
        /// 640 and applies 450.
        /// </summary>
        internal static void AdjustMaxWindowSize(Window window)
        {
            if (window == null) 
            { 
                return;
            }

            WpfScreen screen = WpfScreen.GetScreenFrom(window);
            if (screen == null) 
            { 
                return;
            }

            int workingScreenWidth = Convert.ToInt32(screen.WorkingArea.Width);
            int workingScreenHeight = Convert.ToInt32(screen.WorkingArea.Height);

            // A NaN or infinite minimum fails the check and is reset to the default.
            if (!double.IsNaN(window.MinHeight) && !double.IsInfinity(window.MinHeight) && window.MinHeight > workingScreenHeight)
            {
                window.MinHeight = workingScreenHeight;
            }
            else
            {
                window.MinHeight = MAIN_XAML_MIN_HEIGHT;
            }

            if (!double.IsNaN(window.MinWidth) && !double.IsInfinity(window.MinWidth) && window.MinWidth > workingScreenWidth)
            {
                window.MinWidth = workingScreenWidth;
            }
            else
            {
                window.MinWidth = MAIN_XAML_MIN_WIDTH;
            }

            try
            {
                int minWidth = Convert.ToInt32(window.MinWidth);
                int minHeight = Convert.ToInt32(window.MinHeight);

                // Defaults are stored as null so nothing is reapplied on the next load.
                if (minWidth == MAIN_XAML_MIN_WIDTH && minHeight == MAIN_XAML_MIN_HEIGHT)
                {
                    SettingsProvider.Properties.MinWindowWidthHeight = null;
                }
                else
                {
                    SettingsProvider.Properties.MinWindowWidthHeight = new int[] { minWidth, minHeight };
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Saves the window state.
        /// </summary>
        protected virtual void SaveWindowState()
        {
            // Reads the current placement, whose normal rectangle is the restored position even
            // when the window is maximized, fits it to the screen and persists it.
            WINDOWPLACEMENT placement;
            GetWindowPlacement(new WindowInteropHelper(_window).Handle, out placement);

            // [*] Loaded placement can be outside of available (working area) screen
            // -> adjust window placement
            
            try
            {
                var screen = WpfScreen.GetScreenFrom(_window);
                if (screen != null)
                {
                    // Vertically only the bottom edge is checked; the window moves up keeping its
                    // height. Example: top 700 and bottom 1200 on a working area ending at 1040
                    // become top 540 and bottom 1040.
                    if (placement.normalPosition.Bottom > screen.WorkingArea.Bottom)
                    {
                        var height = placement.normalPosition.Bottom - placement.normalPosition.Top;
                        // A zero or negative height marks a degenerate rectangle, which is left as
                        // it is.
                        if (height > 0)
                        {
                            placement.normalPosition.Bottom = Convert.ToInt32(screen.WorkingArea.Bottom);
                            placement.normalPosition.Top = placement.normalPosition.Bottom - height;
                        }
                    }

                    // Left is tested first, so a window wider than the working area that sticks
                    // out on both sides is aligned to the left edge. Otherwise a right overflow is
                    // shifted back: with an area of 0–1920, a rect at 1500–2300 becomes 1120–1920.
                    if (placement.normalPosition.Left < screen.WorkingArea.Left)
                    {
                        var width = placement.normalPosition.Right - placement.normalPosition.Left;
                        if (width > 0)
                        {
                            placement.normalPosition.Left = Convert.ToInt32(screen.WorkingArea.Left);
                            placement.normalPosition.Right = placement.normalPosition.Left + width;                        
                        }
                    }
                    else if (placement.normalPosition.Right > screen.WorkingArea.Right)
                    {
                        var width = placement.normalPosition.Right - placement.normalPosition.Left;
                        if (width > 0)
                        {
                            placement.normalPosition.Right = Convert.ToInt32(screen.WorkingArea.Right);
                            placement.normalPosition.Left = placement.normalPosition.Right - width;
                        }
                    }
                }
            }
            catch 
            {
            }

            // Saved whether or not the adjustment above succeeded.
            SettingsProvider.Properties.WindowPlacement = placement;
            SettingsProvider.SaveLocalSafe();
        }

        [DllImport("user32.dll")]
        static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        #endregion

        #region Events

        private void WindowSourceInitialized(object sender, EventArgs e)
        {
            LoadWindowState();
        }

        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        private void WindowClosing(Object sender, CancelEventArgs e)
        {
            // Saves first, then removes both handlers and drops the window reference, so the
            // manager no longer keeps the window alive or reacts to it.
            SaveWindowState();

            _window.Closing -= WindowClosing;
            _window.SourceInitialized -= WindowSourceInitialized;
            _window = null;
        }

        #endregion
    }
}
