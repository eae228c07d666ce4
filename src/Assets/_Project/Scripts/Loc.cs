using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>The game's words in the player's language: the locale table and the string files
    ///  from Resources, the messages and plurals, numbers and dates in the locale's own signs, and
    ///  the names of catalogue items. Saves format their messages on a worker thread, so everything
    ///  a message needs is loaded in <see cref="Start"/> and the language is one immutable
    ///  <see cref="Language"/> swapped whole.</summary>
    public static class Loc
    {
        /// <summary>
        /// ChoiceKey is the prefs entry for the player's pick; PhraseKey is the exception Data
        /// entry that Mark writes and Problem reads back.
        /// </summary>
        const string SourceId = "en", ChoiceKey = "language", PhraseKey = "l10n-phrase";
        /// <summary>
        /// Unicode FIRST STRONG ISOLATE and POP DIRECTIONAL ISOLATE, which Isolate wraps around a
        /// value and WithoutIsolates strips again.
        /// </summary>
        const char FirstStrong = '\u2068', PopIsolate = '\u2069';

        /// <summary>
        /// One language's snapshot, never changed after Switch publishes it. tables[i] and
        /// plurals[i] belong to chain[i], except when nothing loaded: chain then holds the source
        /// id alone while tables stays empty.
        /// </summary>
        sealed class Language
        {
            public LocaleInfo locale;
            public LocaleFormat format;
            public string[] chain;
            public Dictionary<string, StringEntry>[] tables;
            public int[] plurals;
        }

        /// <summary>English with invariant signs: what is shown before Start, or when the tables
        ///  cannot be read.</summary>
        static readonly LocaleInfo SourceLocale = new LocaleInfo { tag = SourceId, name = "English", endonym = "English", language = SourceId, script = "Latn", translation = SourceId, direction = "ltr", fallback = Array.Empty<string>(), plural = 10 };
        static readonly LocaleFormat SourceFormat = new LocaleFormat { digits = "0123456789", decimalSign = ".", groupSign = ",", percentSign = "%", minusSign = "-", pattern = "#,##0.###", percent = "#,##0%", date = "MMM d, y", minimumGrouping = 1,
            months = new[]{"Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"} };

        /// <summary>
        /// Volatile so a worker thread sees a whole snapshot. Readers copy it to a local once, so a
        /// switch mid-call can't pair one language's tables with another's plural rules. Before
        /// Start there are no tables, so T hands back its key.
        /// </summary>
        static volatile Language current = new Language { locale = SourceLocale, format = SourceFormat, chain = new[]{SourceId}, tables = Array.Empty<Dictionary<string, StringEntry>>(), plurals = Array.Empty<int>() };
        /// <summary>
        /// Holds the source locale alone, so Find and Negotiate still answer when Locales is
        /// missing or unreadable.
        /// </summary>
        static LocaleTable table = new LocaleTable { source = SourceId, locales = new[]{SourceLocale}, formats = new[]{SourceFormat} };
        static bool unreleased;

        public static LocaleTable Table => table;
        public static LocaleInfo Locale => current.locale;
        public static string Tag => current.locale.tag;
        /// <summary>The locale the player chose, or null while the game follows the system.</summary>
        public static string Choice { get; private set; }
        public static bool RightToLeft => current.locale.direction == "rtl";
        /// <summary>Goes up at every change of language, so layouts cached for one are redone.</summary>
        public static int Version { get; private set; }
        /// <summary>The translations loaded for the current locale, in fallback order.</summary>
        public static IReadOnlyList<string> ChainIds => current.chain;
        /// <summary>Lists every locale in the language dialog, not only the released ones.</summary>
        public static bool EveryLocale;

        /// <summary>Reads the tables and picks the locale: the player's choice, else the system's
        ///  languages, else the source. Never throws: the fatal screen needs its words too.
        ///  <paramref name="allowBefore"/> lets a verification run use locales not yet released;
        ///  <paramref name="trusted"/> marks a harness-isolated run, which changes nothing here.</summary>
        public static void Start(string[] arguments, bool allowBefore = false, bool trusted = false)
        {
            // Set before the first Find, which uses it to decide whether unreleased locales count.
            unreleased = allowBefore;
            try
            {
                var asset = Resources.Load<TextAsset>("Locales");
                // A missing asset or a parse failure leaves the built-in table in place.
                if (asset != null) table = JsonUtility.FromJson<LocaleTable>(asset.text);
            }
            catch (Exception e) { Debug.LogWarning("ATELIER_LOCALE the locale table could not be read: " + e.Message); }
            string chosen = PlayerPrefs.GetString(ChoiceKey, "");
            // A saved choice that no longer resolves (removed, or not released in this build) is
            // dropped, and the system languages decide.
            Choice = chosen.Length > 0 && Find(chosen) != null ? chosen : null;
            var locale = Negotiate();
            Switch(locale, locale.translation);
            Debug.Log("ATELIER_LOCALE " + Tag + (Choice != null ? " (chosen)" : " (system)") + ", strings " + string.Join(" → ", current.chain));
        }

        /// <summary>The system's languages may have changed while the game was away; a player's
        ///  own choice stands.</summary>
        public static void Refresh()
        {
            // A player's choice is never overridden by the system.
            if (Choice != null) return;
            var locale = Negotiate();
            if (locale.tag != Tag) Switch(locale, locale.translation);
        }

        /// <summary>Holds nothing to release: the strings are plain dictionaries and no system hook is
        ///  kept, and a save finishing on a worker after the app is gone still finds its words.</summary>
        public static void Stop() { }

        /// <summary>Switches language at once without remembering it (the harness): a locale tag,
        ///  a bare language or a translation id.</summary>
        public static void Use(string tag)
        {
            // A translation id is matched to the locale that owns it, so Use accepts a translation
            // id as well as a tag.
            var owner = Array.Find(table.locales ?? Array.Empty<LocaleInfo>(), l => l.owner && l.translation == tag);
            // Find with any = true, so the harness can reach pseudo and unreleased locales.
            var locale = owner ?? Find(tag, true) ?? Find(SourceId, true) ?? SourceLocale;
            Switch(locale, owner != null ? tag : locale.translation);
        }

        /// <summary>The language the player chose in the dialog; kept in prefs, so it outlasts the system's.</summary>
        public static void Choose(string tag)
        {
            // Choice is stored as given. An unknown tag makes Use fall back to the source, and the
            // next Start discards the stored choice.
            Choice = tag;
            PlayerPrefs.SetString(ChoiceKey, tag); PlayerPrefs.Save();
            Use(tag);
        }

        static LocaleInfo Negotiate()
        {
            var chosen = Choice != null ? Find(Choice) : null;
            if (chosen != null) return chosen;
            // System languages in the system's order; the first that resolves wins.
            foreach (string tag in SystemLanguages.Preferred()) { var found = Find(tag); if (found != null) return found; }
            return Find(table.source ?? SourceId) ?? SourceLocale;
        }

        /// <summary>The locale for a tag: itself, its alias or likely form, then its parents and
        ///  shorter forms (fr-CA → fr). Null when none is known.</summary>
        public static LocaleInfo Find(string tag) => Find(tag, unreleased || EveryLocale);

        static LocaleInfo Find(string tag, bool any)
        {
            // Null or empty never matches anything.
            if (string.IsNullOrEmpty(tag)) return null;
            // Turns a POSIX-style name into a tag: "fr_CA.UTF-8@euro" becomes "fr-CA".
            tag = tag.Replace('_', '-').Split('.', '@')[0];
            // Aliases apply once, to the whole tag, before the walk.
            tag = Pair(table.aliases, tag) ?? tag;
            for (string at = tag; !string.IsNullOrEmpty(at); )
            {
                var locale = Array.Find(table.locales ?? Array.Empty<LocaleInfo>(), l => string.Equals(l.tag, at, StringComparison.OrdinalIgnoreCase));
                // Reads as any || (!pseudo && released). A skipped locale doesn't end the search;
                // its parents are tried next.
                if (locale != null && (any || !locale.pseudo && Released(locale.tag))) return locale;
                // Only the starting tag gets its likely form, never the parents the walk reaches.
                string likely = at == tag ? Pair(table.likely, at) : null;
                if (likely != null && !string.Equals(likely, at, StringComparison.OrdinalIgnoreCase)) { locale = Find(likely, any); if (locale != null) return locale; }
                int cut = at.LastIndexOf('-');
                // An explicit parent wins over trimming. Otherwise "zh-Hant-TW" walks to "zh-Hant"
                // then "zh". cut > 0 stops on a tag that begins with '-'.
                at = Pair(table.parents, at) ?? (cut > 0 ? at.Substring(0, cut) : null);
            }
            return null;
        }

        /// <summary>
        /// An absent or empty list means every locale ships.
        /// </summary>
        static bool Released(string tag) => table.shippable == null || table.shippable.Length == 0 || Array.IndexOf(table.shippable, tag) >= 0;

        static string Pair(TagPair[] pairs, string from)
        {
            // The first matching pair wins; matching ignores case.
            if (pairs != null) foreach (var pair in pairs) if (string.Equals(pair.from, from, StringComparison.OrdinalIgnoreCase)) return pair.to;
            return null;
        }

        /// <summary>Loads the translation chain of a locale (main thread) and makes it current; the
        ///  previous language's strings are dropped with the old snapshot.</summary>
        static void Switch(LocaleInfo locale, string first)
        {
            var chain = new List<string>(); var tables = new List<Dictionary<string, StringEntry>>(); var plurals = new List<int>();
            // Load order: the requested translation, the locale's fallbacks, then the source,
            // which keeps the last word.
            var ids = new List<string> { first };
            if (locale.fallback != null) ids.AddRange(locale.fallback);
            ids.Add(table.source ?? SourceId);
            foreach (string id in ids)
            {
                // A repeated id is loaded once, at its first place in the order.
                if (string.IsNullOrEmpty(id) || chain.Contains(id)) continue;
                var strings = Strings(id);
                // A missing or unreadable file is left out, so chain lists only what loaded.
                if (strings == null) continue;
                chain.Add(id); tables.Add(strings);
                // Each table gets the plural rule of the locale owning its translation, else any
                // locale using it, else the switched one. A fallback's strings then pick forms by
                // their own language's rule.
                var owner = Array.Find(table.locales ?? Array.Empty<LocaleInfo>(), l => l.translation == id && l.owner) ?? Array.Find(table.locales ?? Array.Empty<LocaleInfo>(), l => l.translation == id);
                plurals.Add(owner?.plural ?? locale.plural);
            }
            // Keeps ChainIds from being empty for the log and callers; tables stays empty, so T
            // returns keys.
            if (chain.Count == 0) chain.Add(SourceId);
            var formats = table.formats;
            // A bad or missing format index uses the source's signs.
            var format = formats != null && locale.format >= 0 && locale.format < formats.Length ? formats[locale.format] : SourceFormat;
            // Built in full before this one write, so a worker never sees half a language.
            current = new Language { locale = locale, format = format, chain = chain.ToArray(), tables = tables.ToArray(), plurals = plurals.ToArray() };
            // Raised only after the new snapshot is visible, so a layout redone for the new
            // Version reads the new strings.
            Version++;
        }

        static Dictionary<string, StringEntry> Strings(string id)
        {
            try
            {
                var asset = Resources.Load<TextAsset>("Strings/" + id);
                if (asset == null) return null;
                var file = JsonUtility.FromJson<StringFile>(asset.text);
                var strings = new Dictionary<string, StringEntry>();
                // Later entries with the same key replace earlier ones; keyless entries are
                // dropped.
                foreach (var entry in file?.strings ?? Array.Empty<StringEntry>()) if (!string.IsNullOrEmpty(entry.key)) strings[entry.key] = entry;
                return strings;
            }
            catch (Exception e) { Debug.LogWarning("ATELIER_LOCALE strings " + id + " could not be read: " + e.Message); return null; }
        }

        /// <summary>The message for a key, its <c>{name}</c> places filled from name/value pairs. A
        ///  <see cref="Phrase"/> value is rendered now, in this language. A key no translation
        ///  has comes back as itself.</summary>
        public static string T(string key, params object[] args)
        {
            // One read of the volatile field for the whole lookup.
            var language = current;
            foreach (var strings in language.tables)
                if (key != null && strings.TryGetValue(key, out var entry) && entry.text != null) return Fill(entry.text, args);
            // A null key gives "", not null.
            return key ?? "";
        }

        public static string Plural(string key, long count, params object[] args)
        {
            var language = current;
            for (int i = 0; i < language.tables.Length; i++)
            {
                if (key == null || !language.tables[i].TryGetValue(key, out var entry)) continue;
                // plurals[i] matches tables[i]. A missing category falls back to other, then to
                // text. Unknown categories go straight to other.
                string text = PuppetAtelier.PluralRules.Select(language.plurals[i], count) switch
                {
                    PuppetAtelier.Plural.Zero => entry.zero, PuppetAtelier.Plural.One => entry.one, PuppetAtelier.Plural.Two => entry.two,
                    PuppetAtelier.Plural.Few => entry.few, PuppetAtelier.Plural.Many => entry.many, _ => null
                } ?? entry.other ?? entry.text;
                // No usable form here, so the next translation in the chain is tried.
                if (text == null) continue;
                var all = new object[(args?.Length ?? 0) + 2];
                // count goes first, so a caller's own "count" pair is shadowed. It is written in
                // the locale's digits, ungrouped.
                all[0] = "count"; all[1] = Integer(count);
                args?.CopyTo(all, 2);
                return Fill(text, all);
            }
            return key ?? "";
        }

        static string Fill(string text, object[] args)
        {
            // Fill needs at least one name/value pair and a brace in the text.
            if (args == null || args.Length < 2 || text.IndexOf('{') < 0) return text;
            var filled = new StringBuilder(text.Length + 16);
            for (int i = 0; i < text.Length; i++)
            {
                // An unclosed brace or an unknown name is copied one character at a time. With
                // "{a{b}", the outer '{' stays literal and "{b}" can still be filled.
                int close = text[i] == '{' ? text.IndexOf('}', i) : -1;
                int at = close < 0 ? -1 : Argument(args, text.Substring(i + 1, close - i - 1));
                if (at < 0) { filled.Append(text[i]); continue; }
                object value = args[at + 1];
                // A Phrase renders at this point, in the current language. Every value is isolated
                // so its direction can't reorder the sentence.
                filled.Append(Isolate(value is Phrase phrase ? phrase.Text : value?.ToString() ?? ""));
                // Jumps to the closing brace; the loop's i++ moves past it.
                i = close;
            }
            return filled.ToString();
        }

        static int Argument(object[] args, string name)
        {
            // Names sit at even indices and must be strings. A trailing name with no value is
            // never matched.
            for (int i = 0; i + 1 < args.Length; i += 2) if (args[i] as string == name) return i;
            return -1;
        }

        /// <summary>Marks an exception with the message the player is shown for it.</summary>
        public static T Mark<T>(T exception, string key, params object[] args) where T : Exception
        {
            // A later mark on the same exception replaces the earlier one.
            exception.Data[PhraseKey] = Phrase.Of(key, args);
            return exception;
        }

        /// <summary>What to tell the player about an error: its marked message, else its own words.</summary>
        public static Phrase Problem(Exception error)
        {
            // The outermost mark wins over marks on inner exceptions.
            for (var e = error; e != null; e = e.InnerException)
                if (e.Data[PhraseKey] is Phrase phrase) return phrase;
            string message = error?.GetBaseException().Message;
            // A null error, or one with no message, shows its type name. A null error with nothing
            // else shows "?".
            return Phrase.Literal(string.IsNullOrWhiteSpace(message) ? error?.GetType().Name ?? "?" : message);
        }

        static bool Has(string key)
        {
            // True for any entry under the key, even one with no text.
            foreach (var strings in current.tables) if (strings.ContainsKey(key)) return true;
            return false;
        }

        // Catalogue names: a translation may name an item by its id; the assets' English is the fallback.
        public static string PuppetName(PuppetDefinition puppet) => Has("puppet." + puppet.id) ? T("puppet." + puppet.id) : puppet.displayName;
        public static string PuppetDescription(PuppetDefinition puppet) => Has("puppet." + puppet.id + ".description") ? T("puppet." + puppet.id + ".description") : puppet.description;
        public static Phrase PuppetPhrase(PuppetDefinition puppet) =>
            puppet == null ? Phrase.Literal("") : Has("puppet." + puppet.id) ? Phrase.Of("puppet." + puppet.id) : Phrase.Literal(puppet.displayName);
        public static string Region(PuppetDefinition puppet, int region) =>
            puppet == null ? "" : Has("puppet." + puppet.id + ".region." + region) ? T("puppet." + puppet.id + ".region." + region) : puppet.RegionName(region);
        public static string Stamp(StampDefinition stamp) => stamp == null ? "" : Has("stamp." + stamp.id) ? T("stamp." + stamp.id) : stamp.displayName;
        public static string StampGroup(string group) => Has("stamp_group." + group) ? T("stamp_group." + group) : group;
        /// <summary>
        /// A null shelf shows "".
        /// </summary>
        public static string Shelf(string shelf) => Has("shelf." + shelf) ? T("shelf." + shelf) : shelf ?? "";
        public static string Tip(TipDefinition tip) => Has("tips.product." + tip.id) ? T("tips.product." + tip.id) : tip.title;

        /// <summary>A whole number in the locale's digits; <paramref name="grouped"/> adds group signs.</summary>
        public static string Integer(long value, bool grouped = false) => Number(value, 0, 0, grouped);

        /// <summary>A number with at most <paramref name="fraction"/> and at least
        ///  <paramref name="minimumFraction"/> fraction digits, grouped as the locale's pattern says.</summary>
        public static string Number(double value, int fraction, int minimumFraction, bool grouped = true, LocaleFormat format = null)
        {
            format ??= current.format;
            return Digits(Pattern(format.pattern, value, fraction, minimumFraction, grouped, format), format);
        }

        public static string Percent(double fraction, LocaleFormat format = null)
        {
            format ??= current.format;
            // Only the maximum decimals come from the pattern; trailing zeros are always trimmed.
            // With "#,##0.0%", 0.125 gives "12.5%" and 0.12 gives "12%".
            string pattern = format.percent ?? "#,##0%";
            int point = pattern.IndexOf('.'), decimals = 0;
            if (point >= 0) while (point + 1 + decimals < pattern.Length && "0#".IndexOf(pattern[point + 1 + decimals]) >= 0) decimals++;
            return Digits(Pattern(pattern, fraction * 100, decimals, 0, true, format), format);
        }

        /// <summary>Formats by a CLDR number pattern's positive part: prefix and suffix literals
        ///  around the digits, primary and secondary group sizes.</summary>
        static string Pattern(string pattern, double value, int fraction, int minimumFraction, bool grouped, LocaleFormat format)
        {
            // Only the positive subpattern is used; negatives get minusSign in front.
            pattern = (pattern ?? "#,##0.###").Split(';')[0];
            int start = pattern.IndexOfAny("#0,.".ToCharArray()), end = pattern.LastIndexOfAny("#0,.".ToCharArray()) + 1;
            string number = pattern.Substring(start, end - start), whole = number.Split('.')[0];
            // Group sizes come from the commas of the whole part. "#,##,##0" gives primary 3 and
            // secondary 2; with a single comma the secondary equals the primary.
            int last = whole.LastIndexOf(','), primary = last < 0 ? 0 : whole.Length - last - 1;
            int before = last <= 0 ? -1 : whole.LastIndexOf(',', last - 1), secondary = before < 0 ? primary : last - before - 1;
            // Rounds the absolute value half away from zero, with invariant signs, so 2.5 at 0
            // decimals becomes "3".
            string text = Math.Round(Math.Abs(value), Math.Max(0, fraction), MidpointRounding.AwayFromZero).ToString("F" + Math.Max(0, fraction), CultureInfo.InvariantCulture);
            string[] parts = text.Split('.');
            string digits = parts[0], decimals = parts.Length > 1 ? parts[1] : "";
            while (decimals.Length > minimumFraction && decimals.EndsWith("0")) decimals = decimals.Substring(0, decimals.Length - 1);
            var result = new StringBuilder();
            // Grouping starts only at primary + minimumGrouping digits. With 3 and 2, 1234 stays
            // "1234" and 12345 becomes "12,345".
            if (grouped && primary > 0 && digits.Length >= primary + Math.Max(1, format.minimumGrouping))
            {
                int size = primary;
                // Groups fill from the right, the first by primary and the rest by secondary:
                // 1234567 with 3/2 gives "12,34,567".
                for (int i = digits.Length; i > 0; )
                {
                    int take = Math.Min(size, i);
                    result.Insert(0, digits.Substring(i - take, take));
                    i -= take; size = secondary;
                    if (i > 0) result.Insert(0, format.groupSign);
                }
            }
            else result.Append(digits);
            if (decimals.Length > 0) result.Append(format.decimalSign).Append(decimals);
            // Negative only if the rounded text is nonzero, so -0.001 at 0 decimals shows "0",
            // never "-0".
            bool negative = value < 0 && text.Trim('0', '.').Length > 0;
            // A literal '%' becomes the locale's percent sign and quote marks are removed. The
            // minus goes ahead of the prefix.
            string prefix = pattern.Substring(0, start).Replace("%", format.percentSign).Replace("'", "");
            string suffix = pattern.Substring(end).Replace("%", format.percentSign).Replace("'", "");
            return (negative ? format.minusSign : "") + prefix + result + suffix;
        }

        /// <summary>A date by the locale's pattern: y, M (MMM for the month's name), d, and 'quoted' text.</summary>
        public static string Date(DateTime date, LocaleFormat format = null)
        {
            format ??= current.format;
            // Without a locale pattern, year-month-day.
            string pattern = format.date ?? "y-MM-dd";
            var text = new StringBuilder();
            for (int i = 0; i < pattern.Length; )
            {
                // n is the length of the run of one letter, which picks the field's width.
                char c = pattern[i]; int n = 1;
                while (i + n < pattern.Length && pattern[i + n] == c) n++;
                if (c == '\'')
                {
                    int close = pattern.IndexOf('\'', i + 1); if (close < 0) close = pattern.Length;
                    // '' is a literal apostrophe. An unclosed quote runs to the end of the
                    // pattern.
                    text.Append(close == i + 1 ? "'" : pattern.Substring(i + 1, close - i - 1)); i = close + 1; continue;
                }
                // "yy" gives the last two digits of the year; every other count gives the full
                // year.
                if (c == 'y') text.Append(n == 2 ? (date.Year % 100).ToString("00") : date.Year.ToString());
                else if (c == 'M' || c == 'L') text.Append(n >= 3 && format.months != null && format.months.Length == 12 ? format.months[date.Month - 1] : date.Month.ToString(n == 2 ? "00" : "0"));
                else if (c == 'd') text.Append(date.Day.ToString(n == 2 ? "00" : "0"));
                else text.Append(c, n);
                i += n;
            }
            // Digits are swapped after assembly, so digits quoted in the pattern become locale
            // digits too.
            return Digits(text.ToString(), format);
        }

        /// <summary>ASCII digits written in the locale's own.</summary>
        public static string Digits(string ascii) => Digits(ascii, current.format);
        static string Digits(string ascii, LocaleFormat format)
        {
            string digits = format.digits;
            // Passes the text through unchanged unless the locale has exactly ten digits that
            // differ from ASCII.
            if (ascii == null || digits == null || digits.Length != 10 || digits == "0123456789") return ascii;
            var text = new StringBuilder(ascii.Length);
            foreach (char c in ascii) if (c >= '0' && c <= '9') text.Append(digits[c - '0']); else text.Append(c);
            return text.ToString();
        }

        public static string Upper(string text)
        {
            // A tag .NET has no culture for, such as a pseudo-locale, is uppercased invariantly.
            try { return text.ToUpper(CultureInfo.GetCultureInfo(Tag)); }
            catch (CultureNotFoundException) { return text.ToUpperInvariant(); }
        }

        /// <summary>Keeps text of the other direction from reordering the sentence around it: in a
        ///  right-to-left locale, or when the text holds right-to-left letters, it goes between
        ///  first-strong and pop isolates.</summary>
        public static string Isolate(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // In a right-to-left locale every nonempty value is isolated.
            bool mixed = RightToLeft;
            // The Hebrew-to-Arabic blocks and the right-to-left presentation forms count as
            // right-to-left letters.
            foreach (char c in text) mixed |= c >= '\u0590' && c <= '\u08FF' || c >= '\uFB1D' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF';
            return mixed ? FirstStrong + text + PopIsolate : text;
        }

        /// <summary>The text without the direction marks and isolates T adds, for storing and quoting.</summary>
        public static string WithoutIsolates(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var plain = new StringBuilder(text.Length);
            // Removes LRI, RLI, FSI, PDI, LRM, RLM and the Arabic letter mark.
            foreach (char c in text) if (!(c >= '\u2066' && c <= '\u2069' || c == '\u200E' || c == '\u200F' || c == '\u061C')) plain.Append(c);
            return plain.ToString();
        }
    }
}
