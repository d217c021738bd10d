/*
 * Adapts a Windows Forms Screen for WPF, exposing its full bounds and working area as WPF Rect
 * values, and whether it is the primary monitor.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Rectangle = System.Drawing.Rectangle;

namespace Daldelia.MyUtility
{
    internal class WpfScreen
    {
        #region Fields

        private readonly System.Windows.Forms.Screen screen;
        #endregion

        #region Constructors

        internal WpfScreen(System.Windows.Forms.Screen screen)
        {
            this.screen = screen;
        }

        #endregion
    
        #region Methods

        public static WpfScreen GetScreenFrom(Window window)
        {
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            // Screen.FromHandle picks the monitor that holds the window's native handle; a wrapper
            // is always returned, never null.
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(windowInteropHelper.Handle);
            WpfScreen wpfScreen = new WpfScreen(screen);

            return wpfScreen;
        }

        #endregion

        #region Properties

        public Rect DeviceBounds
        {
            get { return GetRect(screen.Bounds); }
        }

        public Rect WorkingArea
        {
            get { return GetRect(screen.WorkingArea); }
        }

        /// <summary>
        /// Copies the numbers unchanged with no DPI conversion, so the Rect stays in device pixels:
        /// a 1920x1040 working area at 150% scaling stays 1920x1040 rather than 1280x693.
        /// </summary>
        private Rect GetRect(Rectangle value)
        {
            return new Rect
            {
                X = value.X,
                Y = value.Y,
                Width = value.Width,
                Height = value.Height
            };
        }

        public Boolean IsPrimary
        {
            get { return screen.Primary; }
        }

        #endregion
    }
}
