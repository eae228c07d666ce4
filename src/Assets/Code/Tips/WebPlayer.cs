/*
 * Browser hooks with no effect here: Leave returns false, CloseSaved ignores its argument,
 * Download throws.
 */
using System.Runtime.InteropServices;
namespace PuppetAtelier{public static class WebPlayer{public static bool Leave()=>false;public static void CloseSaved(bool saved){}
public static void Download(byte[] data,string fileName,string mimeType)=>throw new System.PlatformNotSupportedException("Browser downloads require the web player.");}}
