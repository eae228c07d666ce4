/*
 * Copy rejects a missing or empty PNG, then dispatches on the running platform. On macOS, the PNG
 * and a TIFF derived from it through NSImage go to the general pasteboard by messaging the
 * Objective-C runtime. On Windows, the clipboard is opened with retries and emptied, then receives
 * a 32-bit DIB from Dib and the PNG under a registered format. Put gives each format its own
 * global memory block and hands that block to the clipboard. The pixel array and size matter only
 * on Windows.
 */
using System;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PuppetAtelier
{
    /// <summary>
    /// The picture on the system clipboard, as an image and not as a path.
    ///
    /// macOS gets PNG and TIFF data through the Objective-C runtime, Windows a
    /// 32-bit DIB and a registered "PNG" format through the Win32 clipboard.
    /// Other platforms have no image clipboard here.
    /// </summary>
    public static class PhotoClipboard
    {
        /// <summary>
        /// A pure mapping from a platform to an answer, so callers can ask about a platform other
        /// than the running one; Supported applies it to Application.platform.
        /// </summary>
        public static bool SupportedOn(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.IPhonePlayer:
                    return true;
                default:
                    return false;
            }
        }

        public static bool Supported { get { return SupportedOn(Application.platform); } }

        /// <summary>
        /// Blocking: the desktop clipboard is single-threaded and a moment of
        /// work is imperceptible beside the click that asked for it.
        /// </summary>
        public static void Copy(byte[] png, Color32[] pixels, int width, int height)
        {
            // This check runs before dispatch, so an empty picture gives ArgumentException even on
            // a platform that would otherwise throw PlatformNotSupportedException.
            if (png == null || png.Length == 0) throw new ArgumentException("No picture to copy.");

            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    MacCopy(png);
                    return;
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    WindowsCopy(png, pixels, width, height);
                    return;
                case RuntimePlatform.IPhonePlayer:
                    IosCopy(png);
                    return;
                default:
                    throw new System.PlatformNotSupportedException("This platform has no image clipboard.");
            }
        }

        static void IosCopy(byte[] png)
        {
            throw new System.PlatformNotSupportedException("UIPasteboard exists only in the iOS player.");
        }

        /// <summary>
        /// Every Send overload below binds the same objc_msgSend entry point with a different
        /// argument signature, one per message shape used here.
        /// </summary>
        const string ObjC = "/usr/lib/libobjc.A.dylib";

        [System.Runtime.InteropServices.DllImport(ObjC)]
        static extern IntPtr objc_getClass(string name);

        [System.Runtime.InteropServices.DllImport(ObjC)]
        static extern IntPtr sel_registerName(string name);

        [System.Runtime.InteropServices.DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr receiver, IntPtr selector);

        [System.Runtime.InteropServices.DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

        /// <summary>
        /// The byte array is passed as a pointer to its first byte, used for the NUL-terminated
        /// UTF-8 text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr receiver, IntPtr selector, byte[] text);

        /// <summary>
        /// The ulong fills the NSUInteger length argument of dataWithBytes:length:.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr receiver, IntPtr selector, byte[] bytes, ulong length);

        /// <summary>
        /// Reads the returned Objective-C BOOL as a single byte, here the answer of
        /// setData:forType:.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr first, IntPtr second);

        static IntPtr Class(string name)
        {
            var c = objc_getClass(name);
            // objc_getClass gives a zero pointer for a class not present in the process, and this
            // turns that into an exception before it can become a receiver.
            if (c == IntPtr.Zero) throw new InvalidOperationException(name + " is not loaded.");
            return c;
        }

        static IntPtr Sel(string name) { return sel_registerName(name); }

        /// <summary>
        /// An NSString for the pasteboard's type identifiers, built from a
        /// NUL-terminated UTF-8 string.
        /// </summary>
        static IntPtr NSString(string text)
        {
            // The appended NUL gives stringWithUTF8String: the terminator it reads up to. The
            // resulting string is autoreleased and lives until the pool in MacCopy drains.
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text + "\0");
            return Send(Class("NSString"), Sel("stringWithUTF8String:"), utf8);
        }

        static void MacCopy(byte[] png)
        {
            // The pool collects the autoreleased NSData, NSString and TIFF objects made below, and
            // the finally drains it even when a step throws.
            var pool = Send(Send(Class("NSAutoreleasePool"), Sel("alloc")), Sel("init"));
            try
            {
                var board = Send(Class("NSPasteboard"), Sel("generalPasteboard"));
                if (board == IntPtr.Zero) throw new InvalidOperationException("No pasteboard.");

                // clearContents removes the old items first, so the picture replaces the
                // pasteboard's content instead of joining it.
                Send(board, Sel("clearContents"));

                var data = Send(Class("NSData"), Sel("dataWithBytes:length:"), png, (ulong)png.Length);
                // Only a refused public.png throws; the TIFF below is best effort, and a missing
                // image, missing TIFF or refused TIFF passes silently.
                if (!SendBool(board, Sel("setData:forType:"), data, NSString("public.png")))
                    throw new InvalidOperationException("The pasteboard refused the picture.");

                // A TIFF copy as well, for programs that read images only as TIFF.
                var image = Send(Send(Class("NSImage"), Sel("alloc")), Sel("initWithData:"), data);
                if (image != IntPtr.Zero)
                {
                    var tiff = Send(image, Sel("TIFFRepresentation"));
                    if (tiff != IntPtr.Zero)
                        SendBool(board, Sel("setData:forType:"), tiff, NSString("public.tiff"));
                    // The NSImage came from alloc and init, so it is owned here and released
                    // explicitly rather than left to the pool.
                    Send(image, Sel("release"));
                }
            }
            finally { Send(pool, Sel("drain")); }
        }

        const uint DibFormat = 8;  // CF_DIB
        /// <summary>
        /// Clipboard memory from GlobalAlloc is allocated moveable and handed over by handle.
        /// </summary>
        const uint Moveable = 2;   // GMEM_MOVEABLE

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr owner);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool CloseClipboard();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EmptyClipboard();

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetClipboardData(uint format, IntPtr memory);

        /// <summary>
        /// The same name gives the same format id in every process, so other programs asking for
        /// "PNG" find this data; zero means registration failed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern uint RegisterClipboardFormat(string name);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr memory);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr memory);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr memory);

        /// <summary>
        /// A 32-bit DIB for CF_DIB; the picture with its transparency also goes
        /// to the clipboard in the registered "PNG" format.
        /// </summary>
        public static byte[] Dib(Color32[] pixels, int width, int height)
        {
            if (pixels == null || pixels.Length != width * height)
                throw new ArgumentException("The pixels do not match the size.");

            // A 40-byte header, then 4 bytes per pixel with no color table: a 2 by 3 picture gives
            // 40 + 24 = 64 bytes.
            var dib = new byte[40 + width * height * 4];
            // Writes a 32-bit value little-endian, the byte order of the header fields.
            void Int(int at, int value)
            {
                dib[at] = (byte)value; dib[at + 1] = (byte)(value >> 8);
                dib[at + 2] = (byte)(value >> 16); dib[at + 3] = (byte)(value >> 24);
            }
            Int(0, 40);                    // BITMAPINFOHEADER
            Int(4, width);
            Int(8, height);                // positive: the rows are bottom-up
            // These are the low bytes of the 16-bit planes and bit-count fields; their high bytes
            // stay zero from the new array.
            dib[12] = 1; dib[14] = 32;     // one plane, 32 bits
            Int(20, width * height * 4);   // image size only; compression stays 0

            // Pixels go out in array order. With the positive height, pixels[0] lands at the
            // bottom-left, so the array is read bottom-up.
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                int at = 40 + i * 4;
                // Color32's RGBA becomes the BGRA byte order of a 32-bit DIB pixel, with alpha
                // kept in the fourth byte.
                dib[at] = c.b; dib[at + 1] = c.g; dib[at + 2] = c.r; dib[at + 3] = c.a;
            }
            return dib;
        }

        static void WindowsCopy(byte[] png, Color32[] pixels, int width, int height)
        {
            // The DIB is built before the clipboard is opened, so a size mismatch throws without
            // touching the clipboard.
            var dib = Dib(pixels, width, height);

            // Anyone with the clipboard open turns the call away for a moment;
            // after ten quick tries the answer is "busy".
            bool open = false;
            // The assignment in the condition keeps the last attempt's answer. At most ten sleeps
            // of 15 ms run, about 150 ms in all, before giving up.
            for (int tried = 0; tried < 10 && !(open = OpenClipboard(IntPtr.Zero)); tried++)
                Thread.Sleep(15);
            if (!open) throw new InvalidOperationException("Another program is using the clipboard.");

            try
            {
                // Emptying drops every old format, so the DIB and PNG below replace the previous
                // content together.
                if (!EmptyClipboard()) throw new InvalidOperationException("The clipboard could not be cleared.");
                // If the PNG Put below throws, this DIB is already on the clipboard while Copy
                // still ends in an exception.
                Put(DibFormat, dib);
                // When registration fails, only the DIB is placed and the copy still counts as
                // done.
                uint format = RegisterClipboardFormat("PNG");
                if (format != 0) Put(format, png);
            }
            finally { CloseClipboard(); }
        }

        static void Put(uint format, byte[] bytes)
        {
            // Each call makes its own block sized to the data, one per clipboard format.
            var memory = GlobalAlloc(Moveable, (UIntPtr)(ulong)bytes.Length);
            if (memory == IntPtr.Zero) throw new OutOfMemoryException("No memory for the clipboard.");

            var target = GlobalLock(memory);
            // Freed here because the clipboard has not taken the block yet.
            if (target == IntPtr.Zero) { GlobalFree(memory); throw new OutOfMemoryException("No memory for the clipboard."); }
            // The finally unlocks the block even if the copy throws, so it is never handed to the
            // clipboard while locked.
            try { System.Runtime.InteropServices.Marshal.Copy(bytes, 0, target, bytes.Length); }
            finally { GlobalUnlock(memory); }

            if (SetClipboardData(format, memory) == IntPtr.Zero)
            {
                // After success the clipboard owns the memory; before, freeing is ours.
                GlobalFree(memory);
                throw new InvalidOperationException("The clipboard refused the picture.");
            }
        }
    }
}
