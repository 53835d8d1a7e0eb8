using System;
using System.Windows;
using System.Runtime.InteropServices;


namespace Axon
{
    /// <summary>
    /// Defines coordinates of a point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>
        /// Two 32-bit integers in declaration order, matching the native point layout.
        /// </summary>
        public int x;
        public int y;
    }

    /// <summary>
    /// Defines coordinates of the upper-left and lower-right corners of a rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Sequential layout keeps these four integers in the order the native rectangle expects.
        /// </summary>
        public int Left;		// x position of upper-left corner
        public int Top;			// y position of upper-left corner
        public int Right;		// x position of lower-right corner
        public int Bottom;		// y position of lower-right corner
    }


    /// <summary>
    /// Contains information about the placement of a window on the screen.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Native callers read this as the structure size, so it must be set to the marshalled size
        /// before the structure is passed in.
        /// </summary>
        public int length;				// size of the structure in bytes
        public int flags;				// WPF_SETMINPOSITION, WPF_RESTORETOMAXIMIZED, and/or WPF_ASYNCWINDOWPLACEMENT
        public int showCmd;				// current show state of window
        public POINT minPosition;		// coordinates of the window's upper-left corner when the window is minimized
        public POINT maxPosition;		// coordinates of the window's upper-left corner when the window is maximized
        public RECT normalPosition;		// coordinates of the window when the window is in the normal state
    }
}
