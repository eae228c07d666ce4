using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace PuppetAtelier
{
    /// <summary>
    /// Handing the picture to other programs: the share sheet, the browser's
    /// downloads, or the file browser's own folder window.
    /// </summary>
    public static class PhotoShare
    {
        /// <summary>True on mobile devices outside the web build, where the
        ///                    picture is sent through the share sheet.</summary>
        public static bool Shares { get { return Application.isMobilePlatform && !Downloads; } }

        /// <summary>True in the web build, where the file goes into the browser's
        ///                    Downloads folder.</summary>
        public static bool Downloads { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }

        /// <summary>
        /// Hands the png file at <paramref name="path"/> to the platform's
        /// sending sheet. No sharing plugin is present, so it does nothing.
        /// </summary>
        public static void Open(string path) { }

        /// <summary>True on the systems that show where a file is — on a mobile
        /// device showing a path means nothing to the child there, and the web
        /// build has no folder to show.</summary>
        public static bool CanReveal { get { return !Application.isMobilePlatform && !Downloads; } }

        /// <summary>
        /// Shows <paramref name="path"/> selected in the file browser's own
        /// folder window: Explorer's /select, on Windows, open -R on macOS,
        /// and otherwise the containing folder.
        /// </summary>
        public static void Reveal(string path)
        {
            // Silently does nothing where revealing has no meaning, or without a path.
            if (!CanReveal || string.IsNullOrEmpty(path)) return;
            // A full path, so the launched program does not resolve a relative one against the
            // current directory.
            path = System.IO.Path.GetFullPath(path);

            var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    start.FileName = "open";
                    // ArgumentList passes each item as one argument, so spaces in the path need no
                    // quoting.
                    start.ArgumentList.Add("-R");
                    start.ArgumentList.Add(path);
                    break;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    start.FileName = "explorer.exe";
                    // Explorer reads /select, as raw text rather than as ordinary arguments, so
                    // the line is built by hand with the path in quotes.
                    start.Arguments = "/select,\"" + path + "\"";
                    break;
                default:
                    start.FileName = "xdg-open";
                    // xdg-open cannot select a file, so it gets the containing folder.
                    start.ArgumentList.Add(System.IO.Path.GetDirectoryName(path));
                    break;
            }
            // Explorer returns an exit code of 1 even after working, so the
            // exit code is not read.
            using (Process.Start(start)) { }
        }
    }
}
