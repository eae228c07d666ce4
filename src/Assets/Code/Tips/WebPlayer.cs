using System.Runtime.InteropServices;
namespace PuppetAtelier{public static class WebPlayer{public static bool Leave()=>false;public static void CloseSaved(bool _){}
public static void Download(byte[] _,string __,string ___)=>throw new System.PlatformNotSupportedException("Browser downloads require the web player.");}}
