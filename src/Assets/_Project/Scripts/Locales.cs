using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif
#if UNITY_ANDROID || UNITY_IOS || UNITY_PURCHASING
using UnityEngine.Purchasing;
#endif

namespace PuppetAtelier
{
    [Serializable]
    public sealed class LocaleInfo
    {
        public string tag;
        public string name;
        public string endonym;
        public string language;
        public string script;
        public string region;
        public string translation;
        public string direction;
        public string[] fallback;
        public int plural;
        public int format;
        public int rank;
        public bool owner;
        public bool pseudo;
    }

    [Serializable]
    public sealed class LocaleFormat
    {
        public string digits;
        public string decimalSign;
        public string groupSign;
        public string percentSign;
        public string minusSign;
        public string pattern;
        public string percent;
        public string date;
        public int minimumGrouping;
        public string[] months;
    }

    [Serializable]
    public sealed class TagPair { public string from, to; }

    [Serializable]
    public sealed class LocaleTable
    {
        public string source;
        public string cldr;
        public string[] available;
        public string[] shippable;
        public LocaleInfo[] locales;
        public LocaleFormat[] formats;
        public TagPair[] aliases;
        public TagPair[] regionAliases;
        public TagPair[] likely;
        public TagPair[] parents;
        public TagPair[] regions;
    }

    [Serializable]
    public sealed class StringEntry
    {
        public string key;
        public string text;
        public string zero;
        public string one;
        public string two;
        public string few;
        public string many;
        public string other;
        public string state;
    }

    [Serializable]
    public sealed class StringFile
    {
        public string translation;
        public StringEntry[] strings;
    }

    /// <summary>A message whose arguments may be messages themselves. Rendering and re-rendering a
    ///  flattened string cannot carry language information with it, so a nested phrase must stay
    ///  a structure until the language that displays it is known. <c>Phrase.Literal</c> is for
    ///  values that are not translated themselves — a puppet's name, ranked scores.</summary>
    public sealed class Phrase : IEquatable<Phrase>
    {
        readonly string key;
        readonly string literal;
        readonly long? count;
        readonly object[] args;

        Phrase(string key, long? count, object[] args, string literal)
        { this.key = key; this.count = count; this.args = args ?? Array.Empty<object>(); this.literal = literal; }

        public static Phrase Of(string key, params object[] args) => new Phrase(key, null, args, null);
        public static Phrase Count(string key, long count, params object[] args) => new Phrase(key, count, args, null);
        public static Phrase Literal(string text) => new Phrase(null, null, null, text ?? "");

        public string Key => key;
        public string Text => literal ?? (count.HasValue ? Loc.Plural(key, count.Value, args) : Loc.T(key, args));
        public override string ToString() => Text;

        /// <summary>The comparer a dictionary of messages defaults to is <see cref="object.Equals"/>,
        ///  which for a class is identity: two messages saying the same thing stay two UI objects.
        ///  The messages are structural records that only flatten when something asks for
        ///  <see cref="Text"/>, so the structure itself — key, literal, count, arguments — is the
        ///  identity, and the comparison never consults a catalog.</summary>
        public bool Equals(Phrase other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (key != other.key || literal != other.literal || count != other.count || args.Length != other.args.Length) return false;
            for (int i = 0; i < args.Length; i++) if (!object.Equals(args[i], other.args[i])) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is Phrase other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(key, literal, count, args.Length);
        public static bool operator ==(Phrase a, Phrase b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(Phrase a, Phrase b) => !(a == b);
    }

    /// <summary>CLDR plural operands. <c>c</c> is the compact-decimal exponent — <c>e</c> returned
    ///  under its current name.</summary>
    public readonly struct PluralOperands
    {
        public readonly double n, i, v, w, f, t, e, c;

        public PluralOperands(double n, double i, double v, double w, double f, double t, double e)
        { this.n = n; this.i = i; this.v = v; this.w = w; this.f = f; this.t = t; this.e = e; c = e; }

        public static PluralOperands Of(long count) => new PluralOperands(Math.Abs((double)count), Math.Abs((double)count), 0, 0, 0, 0, 0);

        /// <summary>Derived from the <i>written</i> value, so <c>f</c> keeps its trailing zeros.</summary>
        public static PluralOperands Parse(string written)
        {
            string value = written.Trim().TrimStart('-').Replace('e', 'c');
            int exponent = value.IndexOf('c'), compact = exponent < 0 ? 0 : int.Parse(value.Substring(exponent + 1), CultureInfo.InvariantCulture);
            if (exponent >= 0) value = value.Substring(0, exponent);
            int point = value.IndexOf('.');
            string whole = point < 0 ? value : value.Substring(0, point), fraction = point < 0 ? "" : value.Substring(point + 1), digits = whole + fraction;
            int moved = whole.Length + compact;
            if (moved >= digits.Length) { whole = digits + new string('0', moved - digits.Length); fraction = ""; }
            else { whole = digits.Substring(0, moved); fraction = digits.Substring(moved); }
            double integer = whole.Length > 0 ? double.Parse(whole, CultureInfo.InvariantCulture) : 0; string t = fraction.TrimEnd('0');
            return new PluralOperands(fraction.Length > 0 ? double.Parse(whole + "." + fraction, CultureInfo.InvariantCulture) : integer,
                integer, fraction.Length, t.Length, fraction.Length > 0 ? double.Parse(fraction, CultureInfo.InvariantCulture) : 0,
                t.Length > 0 ? double.Parse(t, CultureInfo.InvariantCulture) : 0, compact);
        }
    }

    public static class PluralRules
    {
        public const string Source = "CLDR 48.2.0 plurals.json";
        public const int Count = 31;
        public static readonly Plural[][] Categories = {
            new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Other}, new[]{Plural.Zero,Plural.One,Plural.Two,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.Other},
            new[]{Plural.One,Plural.Few,Plural.Other}, new[]{Plural.One,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.Zero,Plural.One,Plural.Two,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Other},
            new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Two,Plural.Few,Plural.Many,Plural.Other},
            new[]{Plural.One,Plural.Two,Plural.Few,Plural.Other}, new[]{Plural.One,Plural.Two,Plural.Other}, new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Two,Plural.Other},
            new[]{Plural.One,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.Zero,Plural.One,Plural.Other}, new[]{Plural.One,Plural.Other}, new[]{Plural.One,Plural.Two,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Other},
            new[]{Plural.One,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Few,Plural.Other}, new[]{Plural.One,Plural.Few,Plural.Many,Plural.Other}, new[]{Plural.One,Plural.Other},
            new[]{Plural.One,Plural.Two,Plural.Few,Plural.Other}
        };

        static bool Is(double x, long value) => x == value;
        static bool In(double x, long low, long high) => x == Math.Floor(x) && x >= low && x <= high;

        public static Plural Select(int rule, long count) { var o = PluralOperands.Of(count); return Select(rule, in o); }
        public static bool Uses(int rule, Plural category) => rule >= 0 && rule < Categories.Length && Array.IndexOf(Categories[rule], category) >= 0;

        public static Plural Select(int rule, in PluralOperands o)
        {
            switch (rule)
            {
                case 0: return Is(o.n,1) ? Plural.One : Plural.Other;
                case 1: return Is(o.i,0)||Is(o.n,1) ? Plural.One : Plural.Other;
                case 2:
                    if (Is(o.n,0)) return Plural.Zero; if (Is(o.n,1)) return Plural.One; if (Is(o.n,2)) return Plural.Two;
                    if (In(o.n%100,3,10)) return Plural.Few; if (In(o.n%100,11,99)) return Plural.Many; return Plural.Other;
                case 3:
                    if (Is(o.n%10,1)&&!Is(o.n%100,11)) return Plural.One; if (In(o.n%10,2,4)&&!In(o.n%100,12,14)) return Plural.Few;
                    if (Is(o.n%10,0)||In(o.n%10,5,9)||In(o.n%100,11,14)) return Plural.Many; return Plural.Other;
                case 4: return Plural.Other;
                case 5:
                    if (Is(o.v,0)&&Is(o.i%10,1)&&!Is(o.i%100,11)||Is(o.f%10,1)&&!Is(o.f%100,11)) return Plural.One;
                    if (Is(o.v,0)&&In(o.i%10,2,4)&&!In(o.i%100,12,14)||In(o.f%10,2,4)&&!In(o.f%100,12,14)) return Plural.Few; return Plural.Other;
                case 6:
                    if (Is(o.i,1)&&Is(o.v,0)) return Plural.One; if (Is(o.e,0)&&!Is(o.i,0)&&Is(o.i%1000000,0)&&Is(o.v,0)||!In(o.e,0,5)) return Plural.Many; return Plural.Other;
                case 7:
                    if (Is(o.i,1)&&Is(o.v,0)) return Plural.One; if (In(o.i,2,4)&&Is(o.v,0)) return Plural.Few; if (!Is(o.v,0)) return Plural.Many; return Plural.Other;
                case 8:
                    if (Is(o.n,0)) return Plural.Zero; if (Is(o.n,1)) return Plural.One; if (Is(o.n,2)) return Plural.Two; if (Is(o.n,3)) return Plural.Few; if (Is(o.n,6)) return Plural.Many; return Plural.Other;
                case 9: return Is(o.n,1)||!Is(o.t,0)&&(Is(o.i,0)||Is(o.i,1)) ? Plural.One : Plural.Other;
                case 10: return Is(o.i,1)&&Is(o.v,0) ? Plural.One : Plural.Other;
                case 11:
                    if (Is(o.n,1)) return Plural.One; if (Is(o.e,0)&&!Is(o.i,0)&&Is(o.i%1000000,0)&&Is(o.v,0)||!In(o.e,0,5)) return Plural.Many; return Plural.Other;
                case 12: return Is(o.v,0)&&(Is(o.i,1)||Is(o.i,2)||Is(o.i,3))||Is(o.v,0)&&!Is(o.i%10,4)&&!Is(o.i%10,6)&&!Is(o.i%10,9)||!Is(o.v,0)&&!Is(o.f%10,4)&&!Is(o.f%10,6)&&!Is(o.f%10,9) ? Plural.One : Plural.Other;
                case 13:
                    if (Is(o.i,0)||Is(o.i,1)) return Plural.One; if (Is(o.e,0)&&!Is(o.i,0)&&Is(o.i%1000000,0)&&Is(o.v,0)||!In(o.e,0,5)) return Plural.Many; return Plural.Other;
                case 14:
                    if (Is(o.n,1)) return Plural.One; if (Is(o.n,2)) return Plural.Two; if (In(o.n,3,6)) return Plural.Few; if (In(o.n,7,10)) return Plural.Many; return Plural.Other;
                case 15:
                    if (Is(o.n,1)||Is(o.n,11)) return Plural.One; if (Is(o.n,2)||Is(o.n,12)) return Plural.Two; if (In(o.n,3,10)||In(o.n,13,19)) return Plural.Few; return Plural.Other;
                case 16:
                    if (Is(o.i,1)&&Is(o.v,0)||Is(o.i,0)&&!Is(o.v,0)) return Plural.One; if (Is(o.i,2)&&Is(o.v,0)) return Plural.Two; return Plural.Other;
                case 17: return Is(o.i,0)||Is(o.i,1) ? Plural.One : Plural.Other;
                case 18: return Is(o.t,0)&&Is(o.i%10,1)&&!Is(o.i%100,11)||Is(o.t%10,1)&&!Is(o.t%100,11) ? Plural.One : Plural.Other;
                case 19:
                    if (Is(o.n,1)) return Plural.One; if (Is(o.n,2)) return Plural.Two; return Plural.Other;
                case 20:
                    if (Is(o.n%10,1)&&!In(o.n%100,11,19)) return Plural.One; if (In(o.n%10,2,9)&&!In(o.n%100,11,19)) return Plural.Few; if (!Is(o.f,0)) return Plural.Many; return Plural.Other;
                case 21:
                    if (Is(o.n%10,0)||In(o.n%100,11,19)||Is(o.v,2)&&In(o.f%100,11,19)) return Plural.Zero;
                    if (Is(o.n%10,1)&&!Is(o.n%100,11)||Is(o.v,2)&&Is(o.f%10,1)&&!Is(o.f%100,11)||!Is(o.v,2)&&Is(o.f%10,1)) return Plural.One; return Plural.Other;
                case 22: return Is(o.v,0)&&Is(o.i%10,1)&&!Is(o.i%100,11)||Is(o.f%10,1)&&!Is(o.f%100,11) ? Plural.One : Plural.Other;
                case 23:
                    if (Is(o.n,1)) return Plural.One; if (Is(o.n,2)) return Plural.Two; if (Is(o.n,0)||In(o.n%100,3,10)) return Plural.Few; if (In(o.n%100,11,19)) return Plural.Many; return Plural.Other;
                case 24: return In(o.n,0,1) ? Plural.One : Plural.Other;
                case 25:
                    if (Is(o.i,1)&&Is(o.v,0)) return Plural.One; if (Is(o.v,0)&&In(o.i%10,2,4)&&!In(o.i%100,12,14)) return Plural.Few;
                    if (Is(o.v,0)&&!Is(o.i,1)&&In(o.i%10,0,1)||Is(o.v,0)&&In(o.i%10,5,9)||Is(o.v,0)&&In(o.i%100,12,14)) return Plural.Many; return Plural.Other;
                case 26:
                    if (In(o.i,0,1)) return Plural.One; if (Is(o.e,0)&&!Is(o.i,0)&&Is(o.i%1000000,0)&&Is(o.v,0)||!In(o.e,0,5)) return Plural.Many; return Plural.Other;
                case 27:
                    if (Is(o.i,1)&&Is(o.v,0)) return Plural.One; if (!Is(o.v,0)||Is(o.n,0)||!Is(o.n,1)&&In(o.n%100,1,19)) return Plural.Few; return Plural.Other;
                case 28:
                    if (Is(o.v,0)&&Is(o.i%10,1)&&!Is(o.i%100,11)) return Plural.One; if (Is(o.v,0)&&In(o.i%10,2,4)&&!In(o.i%100,12,14)) return Plural.Few;
                    if (Is(o.v,0)&&Is(o.i%10,0)||Is(o.v,0)&&In(o.i%10,5,9)||Is(o.v,0)&&In(o.i%100,11,14)) return Plural.Many; return Plural.Other;
                case 29: return Is(o.n,0)||Is(o.n,1)||Is(o.i,0)&&Is(o.f,1) ? Plural.One : Plural.Other;
                case 30:
                    if (Is(o.v,0)&&Is(o.i%100,1)) return Plural.One; if (Is(o.v,0)&&Is(o.i%100,2)) return Plural.Two; if (Is(o.v,0)&&In(o.i%100,3,4)||!Is(o.v,0)) return Plural.Few; return Plural.Other;
                default: return Plural.Other;
            }
        }
    }

    public static class SystemLanguages
    {
        const uint LanguageNames = 0x08;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserPreferredUILanguages(uint flags, out uint count, [Out] char[] buffer, ref uint size);

        public static string[] Preferred()
        {
            string[] native = null;
            try { native = Native(); } catch (Exception e) { Debug.LogWarning("ATELIER_LOCALE could not read the system's preferred languages: " + e.Message); }
            if (native != null && native.Length > 0) return native;
            string mapped = FromSystemLanguage(Application.systemLanguage.ToString());
            return mapped == null ? Array.Empty<string>() : new[]{mapped};
        }

        static string[] Native()
        {
#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
            return Windows();
#else
            return null;
#endif
        }

        public static string[] MultiString(string text)
        {
            return Split(text?.TrimEnd('\0'), '\0');
        }
        static string[] Split(string text, char separator)
        {
            var languages = new List<string>();
            if (string.IsNullOrEmpty(text)) return languages.ToArray();
            foreach (string part in text.Split(separator)) { string tag = part.Trim(); if (tag.Length > 0 && !languages.Contains(tag)) languages.Add(tag); }
            return languages.ToArray();
        }
        public static string[] Posix(Func<string,string> environment)
        {
            string variable = null;
            foreach (string name in new[]{"LC_ALL","LC_MESSAGES","LANG"}) { string value = environment(name); if (!string.IsNullOrEmpty(value)) { variable = value; break; } }
            bool posix = variable == null || variable == "C" || variable == "POSIX" || variable.StartsWith("C.");
            var languages = new List<string>();
            if (!posix || variable == null) foreach (string tag in Split(environment("LANGUAGE"), ':')) languages.Add(tag);
            if (!posix && !languages.Contains(variable)) languages.Add(variable);
            return languages.ToArray();
        }
        /// <summary>Maps a Unity system language name to a BCP 47 tag; a name that is not listed
        ///  yields null so the caller falls back.</summary>
        public static string FromSystemLanguage(string name) => name switch
        {
            "Afrikaans" => "af", "Arabic" => "ar", "Basque" => "eu", "Belarusian" => "be", "Bulgarian" => "bg", "Catalan" => "ca",
            "Chinese" => "zh", "ChineseSimplified" => "zh-Hans", "ChineseTraditional" => "zh-Hant", "Czech" => "cs", "Danish" => "da",
            "Dutch" => "nl", "English" => "en", "Estonian" => "et", "Faroese" => "fo", "Finnish" => "fi", "French" => "fr", "German" => "de",
            "Greek" => "el", "Hebrew" => "he", "Hindi" => "hi", "Hungarian" => "hu", "Icelandic" => "is", "Indonesian" => "id", "Italian" => "it",
            "Japanese" => "ja", "Korean" => "ko", "Latvian" => "lv", "Lithuanian" => "lt", "Norwegian" => "nb", "Polish" => "pl", "Portuguese" => "pt",
            "Romanian" => "ro", "Russian" => "ru", "SerboCroatian" => "sr-Latn", "Slovak" => "sk", "Slovenian" => "sl", "Spanish" => "es",
            "Swedish" => "sv", "Thai" => "th", "Turkish" => "tr", "Ukrainian" => "uk", "Vietnamese" => "vi", _ => null
        };
#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
        static string[] Windows()
        {
            // Ask the Windows app model first: it returns the user's app-language list in its own
            // priority order. The classic list below is the display-language list and is used
            // when the first one fails or is empty.
            try { var modern = WindowsProfileLanguages.Read(); if (modern.Length > 0) return modern; }
            catch (Exception e) { Debug.LogWarning("ATELIER_LOCALE could not read Windows app languages; using display-language fallbacks: " + e.Message); }
            uint size = 0; uint _;
            if (!GetUserPreferredUILanguages(LanguageNames, out _, null, ref size) || size == 0) return null;
            var buffer = new char[size];
            if (!GetUserPreferredUILanguages(LanguageNames, out _, buffer, ref size)) return null;
            return MultiString(new string(buffer, 0, (int)Math.Min(size, buffer.Length)));
        }
#endif
    }

#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
    internal static class WindowsProfileLanguages
    {
        const string RuntimeClass = "Windows.System.UserProfile.GlobalizationPreferences";
        const int ChangedApartment = unchecked((int)0x80010106);
        [DllImport("combase.dll")] static extern int RoInitialize(uint type);
        [DllImport("combase.dll")] static extern void RoUninitialize();
        [DllImport("combase.dll", CharSet = CharSet.Unicode)] static extern int WindowsCreateString(string text, uint length, out IntPtr value);
        [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr value);
        [DllImport("combase.dll")] static extern IntPtr WindowsGetStringRawBuffer(IntPtr value, out uint length);
        [DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr name, ref Guid iid, out IntPtr factory);
        static IntPtr Method(IntPtr instance, int slot) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size);
        static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }
        internal static string[] Read()
        {
            // Unity's managed thread may already be in an apartment. Joining it is valid; changing
            // its apartment is not. Initialize the multithreaded apartment, accept an existing
            // different apartment, and uninitialize only after a successful initialization.
            int initialized = RoInitialize(1);
            if (initialized != ChangedApartment) Check(initialized);
            IntPtr name = IntPtr.Zero, factory = IntPtr.Zero, vector = IntPtr.Zero;
            try
            {
                Check(WindowsCreateString(RuntimeClass, (uint)RuntimeClass.Length, out name));
                var iid = new Guid("01bf4326-ed37-4e96-b0e9-c1340d1ea158");
                Check(RoGetActivationFactory(name, ref iid, out factory));
                Check(Marshal.GetDelegateForFunctionPointer<GetLanguages>(Method(factory, 9))(factory, out vector));
                Check(Marshal.GetDelegateForFunctionPointer<GetSize>(Method(vector, 7))(vector, out uint size));
                var getAt = Marshal.GetDelegateForFunctionPointer<GetAt>(Method(vector, 6));
                var languages = new List<string>();
                for (uint index = 0; index < size; index++)
                {
                    IntPtr item = IntPtr.Zero;
                    try
                    {
                        Check(getAt(vector, index, out item));
                        string value = Marshal.PtrToStringUni(WindowsGetStringRawBuffer(item, out uint length), checked((int)length));
                        if (!string.IsNullOrEmpty(value) && !languages.Contains(value)) languages.Add(value);
                    }
                    finally { if (item != IntPtr.Zero) WindowsDeleteString(item); }
                }
                return languages.ToArray();
            }
            finally
            {
                if (vector != IntPtr.Zero) Marshal.Release(vector);
                if (factory != IntPtr.Zero) Marshal.Release(factory);
                if (name != IntPtr.Zero) WindowsDeleteString(name);
                if (initialized >= 0) RoUninitialize();
            }
        }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetLanguages(IntPtr self, out IntPtr vector);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetSize(IntPtr self, out uint size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAt(IntPtr self, uint index, out IntPtr value);
    }
#endif

    [Serializable]
    public sealed class InputVerificationReport
    {
        public bool passed;
        public bool uiBlocked;
        public bool navigationBlocked;
        public bool reentrySplit;
        public bool strokeUndo;
        public bool touchDeferred;
        public bool touchNavigationClean;
        public bool lateTouchCanceled;
        public bool touchTapPainted;
        public int resolution;
        public int fastStrokeSamples;
        public int fastStrokeHoles;
        public int transitionCycles;
        public int livePaintTargetsBefore;
        public int livePaintTargetsAfter;
        public double fastStrokeAndReadbackMilliseconds;
        public bool fillCounted;
        public bool pressureScaled;
        public string error;
    }
}
