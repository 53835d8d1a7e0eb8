using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Serialization;

namespace Axon
{
    /// <summary>
    /// Saves and restores a window's size, position and state as a string kept in the settings,
    /// through the user32 window placement calls and the structures WinGeneric.cs declares.
    /// </summary>
    public static class WindowPlacement
    {
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// An empty string, as on the first run, restores nothing. A window saved minimised comes
        /// back in its normal state.
        /// </summary>
        public static void SetPlacement(Window window, string placementXml)
        {
            if (string.IsNullOrEmpty(placementXml))
                return;

            WINDOWPLACEMENT placement;
            using (StringReader reader = new StringReader(placementXml))
                placement = (WINDOWPLACEMENT)serializer.Deserialize(reader);

            placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            placement.flags = 0;
            placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
            SetWindowPlacement(new WindowInteropHelper(window).Handle, ref placement);
        }

        public static string GetPlacement(Window window)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            GetWindowPlacement(new WindowInteropHelper(window).Handle, ref placement);

            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, placement);
                return writer.ToString();
            }
        }
    }
}
