/*
 * Asks the player to choose one map image file (png, jpg or jpeg) and returns its path, or an
 * empty string when nothing is chosen. On Windows it calls the native common open-file dialog
 * through P/Invoke; elsewhere it runs osascript on macOS or zenity otherwise and reads the chosen
 * path from the child process's standard output.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapEditorFilePicker
    {
        /// <summary>
        /// Fields are declared in the order and Unicode layout the native dialog structure expects,
        /// since marshalling maps them by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int size;
            public IntPtr owner, instance;
            public string filter, customFilter;
            public int maxCustomFilter, filterIndex;
            /// <summary>
            /// Receives the selected path; maxFile must state its capacity.
            /// </summary>
            public StringBuilder file;
            public int maxFile;
            public string fileTitle;
            public int maxFileTitle;
            public string initialDirectory, title;
            public int flags;
            public short fileOffset, fileExtension;
            public string defaultExtension;
            public IntPtr customData, hook;
            public string template;
            public IntPtr reserved;
            public int reservedValue, extendedFlags;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileName(ref OpenFileName dialog);

        internal static string Select(string title)
        {
            // On Windows, player or editor, the native dialog is used; everything else is treated
            // as macOS or as Linux with zenity.
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                // The filter string is pairs of description and pattern, each ending in a null
                // character, with an extra null ending the list.
                OpenFileName dialog = new OpenFileName
                {
                    size = Marshal.SizeOf(typeof(OpenFileName)),
                    filter = "地图图片\0*.png;*.jpg;*.jpeg\0\0",
                    file = new StringBuilder(32768),
                    maxFile = 32768,
                    title = title,
                    flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000008
                };
                // A false return, such as a cancelled dialog, gives an empty string.
                return !GetOpenFileName(ref dialog) ? "" : dialog.file.ToString();
            }
            bool mac = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
            using (Process process = Process.Start(new ProcessStartInfo
            {
                FileName = mac ? "/usr/bin/osascript" : "zenity",
                Arguments = mac
                    ? "-e \"POSIX path of (choose file with prompt \\\"选择地图图片\\\" of type {\\\"png\\\",\\\"jpg\\\",\\\"jpeg\\\"})\""
                    : "--file-selection --title=选择地图图片 --file-filter=*.png --file-filter=*.jpg --file-filter=*.jpeg",
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            }))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while this thread waits on it.
                string selected = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                // A non-zero exit, such as a cancelled chooser, gives an empty string even if
                // something was printed.
                return process.ExitCode == 0 ? selected : "";
            }
        }
    }
}
