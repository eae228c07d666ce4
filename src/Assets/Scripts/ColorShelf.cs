/*
 * Keeps two lists of colour codes, recently used colours capped at six and saved colours capped at
 * twelve, and mirrors them in a JSON file. The constructor loads the file once; each change made
 * through Use, Save, Remove or Clear raises Version and rewrites the whole file through a
 * temporary file. Read and write failures are reported through Warning and the log, never thrown.
 * An unreadable file stops all writes for the session, unless it was damaged and could first be
 * copied aside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PuppetAtelier
{
    // Most recently used comes first. Every change is written to the file.
    [Serializable]
    public sealed class ShelfFile
    {
        public int version = 1;
        public List<string> recent = new List<string>();
        public List<string> saved = new List<string>();
    }

    public sealed class ColorShelf
    {
        public const int RecentLimit = 6;
        public const int SavedLimit = 12;

        public readonly List<string> Recent = new List<string>();
        public readonly List<string> Saved = new List<string>();
        public readonly string Location;
        public string Warning { get; private set; }
        /// <summary>
        /// Starts at zero and loading does not raise it, so a nonzero value means a change was made
        /// this session.
        /// </summary>
        public int Version { get; private set; }   // counts changes
        bool readFailed;

        public ColorShelf(string location) { Location = location; Load(); }

        public static string Code(Color color) => ColorUtility.ToHtmlStringRGB(color);

        public static bool TryParse(string text, out string code)
        {
            // For example, " #ff8800 " becomes "FF8800".
            code = (text ?? "").Trim().TrimStart('#').ToUpperInvariant();
            // The length check rejects the three- and eight-digit forms that the HTML parser would
            // otherwise accept, so every stored code is exactly six hex digits.
            return code.Length == 6 && ColorUtility.TryParseHtmlString("#" + code, out _);
        }

        public bool Full => Saved.Count >= SavedLimit;

        public bool Use(Color color)
        {
            string code = Code(color);
            // Using the colour that is already first changes nothing, so neither Version nor the
            // file is touched.
            if (Recent.Count > 0 && Recent[0] == code) return false;   // the same colour again
            Recent.Remove(code);
            Recent.Insert(0, code);
            // With A,B,C,D,E,F stored, Use(C) gives C,A,B,D,E,F, while Use(G) gives seven entries
            // and the trim drops F.
            if (Recent.Count > RecentLimit) Recent.RemoveRange(RecentLimit, Recent.Count - RecentLimit);
            Changed();
            return true;
        }

        public bool Save(Color color)
        {
            string code = Code(color);
            if (Saved.Contains(code)) return false;
            if (Full) return false;
            Saved.Add(code);
            Changed();
            return true;
        }

        public bool Remove(Color color)
        {
            if (!Saved.Remove(Code(color))) return false;
            Changed();
            return true;
        }

        public void Clear() { Recent.Clear(); Saved.Clear(); Changed(); }

        void Changed() { Version++; Write(); }

        void Load()
        {
            try
            {
                using var reader = File.OpenText(Location);
                // An oversized file counts as damaged, so it is copied aside below rather than
                // blocking writes.
                if (reader.BaseStream.Length > 16384)
                    throw new InvalidDataException("Palette file too large.");
                var file = JsonUtility.FromJson<ShelfFile>(reader.ReadToEnd());
                if (file == null || file.version != 1)
                    throw new InvalidDataException("Unsupported palette file.");
                // Invalid or duplicate entries are dropped and the rest are normalised, so a
                // hand-edited file is cleaned on load.
                Take(file.recent, Recent, RecentLimit);
                Take(file.saved, Saved, SavedLimit);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception exception)
                when (exception is IOException || exception is InvalidDataException ||
                      exception is ArgumentException || exception is UnauthorizedAccessException)
            {
                Warning = "Saved colors could not be read: " + exception.Message;
                Debug.LogWarning(Warning);
                // Preserve the damaged original for diagnosis BEFORE this
                // session's first write replaces it.
                if (exception is InvalidDataException || exception is ArgumentException)
                {
                    // If the copy succeeds, readFailed stays false and the next write replaces the
                    // damaged file.
                    try { File.Copy(Location, Location + ".damaged", true); }
                    catch (Exception copy) when (copy is IOException || copy is UnauthorizedAccessException)
                    { readFailed = true; }
                }
                else readFailed = true;   // do not replace unread user data
            }
        }

        static void Take(List<string> from, List<string> into, int limit)
        {
            if (from == null) return;
            foreach (var raw in from)
            {
                // The limit is checked before each add, so at most limit valid codes are taken and
                // later entries are ignored.
                if (into.Count >= limit) return;
                if (TryParse(raw, out string code) && !into.Contains(code)) into.Add(code);
            }
        }

        void Write()
        {
            // Skipping writes keeps a file that could not be read or preserved, while the shelf
            // still changes in memory.
            if (readFailed) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Location)));
                string temporary = Location + ".tmp";
                var file = new ShelfFile { recent = new List<string>(Recent), saved = new List<string>(Saved) };
                File.WriteAllText(temporary, JsonUtility.ToJson(file, true));
                // File.Replace needs an existing destination, so the first write moves the
                // temporary file into place instead.
                if (File.Exists(Location)) File.Replace(temporary, Location, null);
                else File.Move(temporary, Location);
                // A successful write also clears an earlier read warning.
                Warning = null;
            }
            catch (Exception exception)
                when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Warning = "Saved colors could not be written: " + exception.Message;
                Debug.LogWarning(Warning);           // the shelf still works in memory
            }
        }
    }
}
