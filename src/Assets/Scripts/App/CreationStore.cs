/*
 * Keeps painted creations on disk under one root folder. Each creation lives in a folder named by
 * its 32-digit hex ID, and every save becomes a new generation subfolder that is written hidden
 * and then moved into view. Only the newest three visible generations are kept. Loading walks
 * generations newest first and returns the first whose files pass their checks. Deleting moves the
 * folder into a trash that is emptied after thirty days. A change counter lets the gallery listing
 * reuse its last scan until a save, delete or restore bumps it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace PuppetAtelier
{
    public sealed class CreationStore
    {
        public const string TrashFolder = ".trash";
        /// <summary>
        /// Set once by the constructor, which also creates the folder.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// Collects non-fatal problems; every writer locks the list itself, and each full List
        /// rebuild clears it first.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Called on each visible generation beyond the newest three; the default deletes the
        /// folder recursively.
        /// </summary>
        private readonly Action<string> prune;
        /// <summary>
        /// Starts at -1 so the first List call never matches the counter, which starts at 0.
        /// </summary>
        private int listedVersion = -1;
        /// <summary>
        /// Maps a generation folder path to what the last listing loaded from it; a new save always
        /// gets a new folder name, so stale entries are simply never hit.
        /// </summary>
        private Dictionary<string, StoredCreation> listedGenerations = new Dictionary<string, StoredCreation>();
        private int changes;
        private List<StoredCreation> listed;
        /// <summary>
        /// Static, so every store in the process shares it: all bounded reads and the trash moves
        /// lock it.
        /// </summary>
        private static readonly object fileOperations = new object();
        /// <summary>
        /// Graphemes.Cut is given this limit, while Validate separately caps the stored name at 100
        /// UTF-16 units.
        /// </summary>
        public const int NameLength = 80;

        public static string DefaultName => Loc.T("creation.untitled");
        public int Version => Volatile.Read(ref changes);
        private void Changed() => Interlocked.Increment(ref changes);

        public CreationStore(string root = null, Action<string> pruneGeneration = null)
        {
            // Each constructor step runs in order: create the root, clear interrupted saves, then
            // purge old trash. Only CreateDirectory here can throw; later scan failures become
            // warnings.
            Root = root ?? Path.Combine(Application.persistentDataPath, "Creations");
            Directory.CreateDirectory(Root);
            prune = pruneGeneration ?? delegate (string p) { Directory.Delete(p, true); };
            // A crash during a save can leave a hidden pending folder behind.
            try { foreach (string home in Directory.GetDirectories(Root)) if (Guid.TryParseExact(Path.GetFileName(home), "N", out _)) SweepPending(home); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not check for interrupted saves: " + error.Message); }
            PurgeTrash(DateTime.UtcNow);
        }

        private void Warn(string message) { lock (Warnings) Warnings.Add(message); }
        private string Pointer => Path.Combine(Root, "last-creation.txt");
        /// <summary>
        /// Returns null rather than throwing when the pointer is missing, larger than 64 bytes,
        /// unreadable, or not a valid ID.
        /// </summary>
        public string LastCreationId
        {
            get
            {
                try
                {
                    if (!File.Exists(Pointer)) return null;
                    string id = Encoding.UTF8.GetString(ReadBounded(Pointer, 64)).Trim();
                    CheckId(id);
                    return id;
                }
                catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException) { return null; }
            }
        }
        /// <summary>
        /// An invalid ID throws before any file is touched. The text goes to a temporary file first
        /// and then replaces or becomes the pointer, so the pointer file is never left
        /// half-written.
        /// </summary>
        public void Remember(string id)
        {
            CheckId(id);
            string temporary = Pointer + ".tmp";
            try
            {
                File.WriteAllText(temporary, id);
                if (File.Exists(Pointer)) File.Replace(temporary, Pointer, null); else File.Move(temporary, Pointer);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not remember last creation: " + error.Message); }
        }
        /// <summary>
        /// With no ID it always clears the pointer; with an ID it clears it only if it currently
        /// names that creation.
        /// </summary>
        public void Forget(string id = null)
        {
            try { if (id == null || LastCreationId == id) { if (File.Exists(Pointer)) File.Delete(Pointer); } }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not forget last creation: " + error.Message); }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters: BitConverter yields dash-separated uppercase pairs,
        /// which are joined and lowered.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The "N" format accepts only 32 hex digits, so a checked ID holds no separators or dots
        /// when it is combined into a path.
        /// </summary>
        private static void CheckId(string id)
        {
            if (!Guid.TryParseExact(id, "N", out _)) throw Loc.Mark(new InvalidDataException("Invalid creation ID."), "error.invalid_id");
        }
        /// <summary>
        /// Null counts as empty; the name is trimmed, cut, and trimmed again at the end. An input
        /// of only spaces comes back as DefaultName.
        /// </summary>
        public static string CleanName(string name) =>
            Graphemes.Cut((name ?? "").Trim(), NameLength).TrimEnd() is string cleaned && cleaned.Length > 0 ? cleaned : DefaultName;
        public static CreationMetadata New(PuppetDefinition puppet, int resolution) => new CreationMetadata { id = Guid.NewGuid().ToString("N"), name = DefaultName, dollId = puppet.id, modelVersion = puppet.modelVersion, uvVersion = puppet.uvVersion, resolution = resolution, createdUtc = DateTime.UtcNow.ToString("O") };

        /// <summary>
        /// Does not check modifiedUtc or the hashes; Load checks those separately.
        /// </summary>
        public static void Validate(CreationMetadata m)
        {
            if (m == null || m.schemaVersion != 1 || m.colorEncoding != "linear-premultiplied-rgba8") throw new InvalidDataException("Unsupported save format.");
            CheckId(m.id);
            if (m.resolution != 1024 && m.resolution != 2048) throw new InvalidDataException("Unsupported paint resolution.");
            if (string.IsNullOrWhiteSpace(m.dollId) || m.name == null || m.name.Length > 100) throw new InvalidDataException("Invalid creation metadata.");
            if (m.usedColors == null || !DateTime.TryParse(m.createdUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)) throw new InvalidDataException("Invalid creation history.");
        }

        /// <summary>
        /// CreateNew fails if the file already exists, and Flush(true) pushes the bytes to disk
        /// before the folder is moved into place.
        /// </summary>
        private static void WriteDurable(string path, byte[] bytes)
        { using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); } }

        // One checksum helper for every artifact: a second writer that missed this would ship a bundle that validates against records this build no longer produces.
        private static void Stamp(CreationMetadata metadata, byte[] paint, byte[] thumbnail)
        {
            // The null check keeps CleanName off a null object so Validate can report it. Stamp
            // changes the caller's metadata in place: name, modified time and both hashes.
            if (metadata != null) metadata.name = CleanName(metadata.name);
            Validate(metadata);
            metadata.modifiedUtc = DateTime.UtcNow.ToString("O");
            metadata.paintSHA256 = Hash(paint);
            metadata.thumbnailSHA256 = Hash(thumbnail);
        }

        private static void WriteFiles(string folder, CreationMetadata metadata, byte[] paint, byte[] thumbnail)
        {
            WriteDurable(Path.Combine(folder, "paint.png"), paint);
            WriteDurable(Path.Combine(folder, "thumbnail.png"), thumbnail);
            // The JSON is serialised after Stamp, so it carries the hashes of exactly these paint
            // and thumbnail bytes.
            WriteDurable(Path.Combine(folder, "creation.json"), Encoding.UTF8.GetBytes(JsonUtility.ToJson(metadata, true)));
        }

        // Never deletes .backup-*: a model update must still find these.
        private void SweepPending(string home)
        {
            // Each leftover folder is attempted on its own, so one locked folder does not stop the
            // rest.
            foreach (string pending in Directory.GetDirectories(home, ".pending-*"))
                try { Directory.Delete(pending, true); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not clear an interrupted save: " + error.Message); }
        }

        public void Save(CreationMetadata metadata, byte[] paint, byte[] thumbnail)
        {
            Stamp(metadata, paint, thumbnail);
            string home = Path.Combine(Root, metadata.id);
            Directory.CreateDirectory(home);
            // A folder left half-made by a crash must never shadow a newer good generation or open as this creation.
            SweepPending(home);
            // Generation order is a record wall-clock can rewind; continue past the highest completed number.
            long generation = DateTime.UtcNow.Ticks;
            // Hidden folders split to ".pending" or ".backup", which do not parse, so only visible
            // generations raise the number. Example: the clock reads 90 ticks but a folder
            // "…100-…" exists, so the new generation is 101.
            foreach (string old in Directory.GetDirectories(home))
                if (long.TryParse(Path.GetFileName(old).Split('-')[0], out long previous)) generation = Math.Max(generation, previous + 1);
            // Zero-padding to 19 digits (the width of long.MaxValue) makes plain string order
            // match numeric order, which both Load and pruning rely on. The GUID suffix keeps two
            // saves with equal numbers apart.
            string generationName = generation.ToString("D19") + "-" + Guid.NewGuid().ToString("N");
            string staging = Path.Combine(home, ".pending-" + generationName);
            Directory.CreateDirectory(staging);
            try
            {
                WriteFiles(staging, metadata, paint, thumbnail);
                // Only this move makes the generation visible, and the dot-prefixed staging name
                // keeps Load and pruning away from it until then.
                Directory.Move(staging, Path.Combine(home, generationName));
                Changed();
                // Descending name order puts the newest first; skipping three leaves the new
                // generation plus the two before it. A failure here is only warned, because the
                // save itself has already landed.
                try { foreach (string old in Directory.GetDirectories(home).Where(p => !Path.GetFileName(p).StartsWith(".")).OrderByDescending(p => p).Skip(3)) prune(old); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Saved; backup cleanup will retry: " + error.Message); }
            }
            catch { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        }

        /// <summary>
        /// Static and independent of Root. It refuses an existing target, and a stale ".partial"
        /// left from an earlier attempt is removed before writing.
        /// </summary>
        public static void Export(CreationMetadata metadata, byte[] paint, byte[] thumbnail, string folder)
        {
            Stamp(metadata, paint, thumbnail);
            if (Directory.Exists(folder)) throw Loc.Mark(new IOException("An export with this name already exists."), "error.export_exists");
            string staging = folder + ".partial";
            // A crash mid-export previously stranded a half-written bundle that read as a successful share.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            try
            {
                WriteFiles(staging, metadata, paint, thumbnail);
                Directory.Move(staging, folder);
            }
            catch { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        }

        // One shareable file for platforms where an app cannot write to the user's folders.
        public static byte[] ExportArchive(CreationMetadata metadata, byte[] paint, byte[] thumbnail)
        {
            Stamp(metadata, paint, thumbnail);
            // The capacity is a first guess of data size plus 2048 bytes for headers and JSON; the
            // stream grows if that is too small.
            using (var stream = new MemoryStream(paint.Length + thumbnail.Length + 2048))
            {
                // leaveOpen keeps the stream usable after the archive is disposed. Disposing is
                // what writes the zip directory, so ToArray must come after this block.
                using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    void Add(string name, byte[] bytes)
                    { using (var entry = archive.CreateEntry(name, System.IO.Compression.CompressionLevel.NoCompression).Open()) entry.Write(bytes, 0, bytes.Length); }
                    Add("paint.png", paint);
                    Add("thumbnail.png", thumbnail);
                    Add("creation.json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(metadata, true)));
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The public overload never uses the listing cache.
        /// </summary>
        public StoredCreation Load(string id, bool checkPaint = true, Action<string> warn = null) => Load(id, checkPaint, warn, null);
        /// <summary>
        /// Any generation that fails a check is warned about and sets recovered, so the result
        /// tells the caller an older save was used. Example: the newest thumbnail's hash
        /// mismatches, and the next older generation comes back with recovered true.
        /// </summary>
        private StoredCreation Load(string id, bool checkPaint, Action<string> warn, Dictionary<string, StoredCreation> cached)
        {
            CheckId(id);
            string home = Path.Combine(Root, id);
            if (!Directory.Exists(home)) throw Loc.Mark(new FileNotFoundException("Creation no longer exists."), "error.creation_missing");
            bool recovered = false;
            // Artifacts must validate as a set: ordering by each file's own clock let a thumbnail land a tick ahead and shadow the paint it belongs with.
            foreach (string directory in Directory.GetDirectories(home).Where(p => !Path.GetFileName(p).StartsWith(".")).OrderByDescending(p => p))
                try
                {
                    // Cached only for the listing paint never enters: clean and quiet by construction.
                    if (cached != null && cached.TryGetValue(directory, out StoredCreation known) && !known.recovered)
                    { var hit = known.Copy(); hit.recovered = recovered; return hit; }
                    // The metadata is capped at 64 KiB, the thumbnail at 8 MiB and the paint at 32
                    // MiB.
                    CreationMetadata meta = JsonUtility.FromJson<CreationMetadata>(ReadFile(Path.Combine(directory, "creation.json"), 65536, file => { using (var reader = new StreamReader(file)) return reader.ReadToEnd(); }));
                    Validate(meta);
                    if (meta.id != id) throw new InvalidDataException("Mismatched ID.");
                    DateTime modified;
                    if (!DateTime.TryParse(meta.modifiedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out modified))
                        throw new InvalidDataException("Invalid modification date.");
                    byte[] thumb = ReadBounded(Path.Combine(directory, "thumbnail.png"), 8 * 1024 * 1024);
                    if (Hash(thumb) != meta.thumbnailSHA256) throw new InvalidDataException("Checksum failed.");
                    // Zero width and height accept any thumbnail size up to 4096; the paint must
                    // be exactly resolution by resolution.
                    ValidatePng(thumb, 0, 0);
                    if (checkPaint)
                    {
                        byte[] paint = ReadBounded(Path.Combine(directory, "paint.png"), 32 * 1024 * 1024);
                        if (Hash(paint) != meta.paintSHA256) throw new InvalidDataException("Checksum failed.");
                        ValidatePng(paint, meta.resolution, meta.resolution);
                    }
                    return new StoredCreation { metadata = meta, directory = directory, recovered = recovered, thumbnail = thumb };
                }
                catch (Exception error) when (error is IOException || error is InvalidDataException || error is ArgumentException || error is UnauthorizedAccessException || error is NullReferenceException)
                { (warn ?? Warn)(id + ": " + error.Message); recovered = true; }
            // Nothing is deleted when every generation fails; the folder stays as it was.
            throw Loc.Mark(new InvalidDataException("No valid save generation for " + id + ". Your files were preserved."), "error.no_valid_save", "id", id);
        }
        /// <summary>
        /// Only checks that the folder exists, not that any generation in it loads.
        /// </summary>
        public bool Has(string id) => Guid.TryParseExact(id, "N", out _) && Directory.Exists(Path.Combine(Root, id));

        /// <summary>
        /// The first backup for a model and UV version pair is kept and never overwritten. The dot
        /// prefix hides it from Load, pruning and the pending sweep. Only top-level files of the
        /// loaded generation are copied.
        /// </summary>
        public void Backup(StoredCreation s)
        {
            string backup = Path.Combine(Root, s.metadata.id, ".backup-model" + s.metadata.modelVersion + "-uv" + s.metadata.uvVersion);
            if (Directory.Exists(backup)) return;
            string staging = backup + "-staging";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            foreach (string file in Directory.GetFiles(s.directory)) File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));
            Directory.Move(staging, backup);
        }

        // Every read shares one lock and refuses files over the given limit.
        private static T ReadFile<T>(string path, long limit, Func<FileStream, T> read)
        { lock (fileOperations) using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (file.Length > limit) throw new InvalidDataException("File too large."); return read(file); } }

        /// <summary>
        /// Read may return fewer bytes than asked for, so it loops until the buffer is full; a file
        /// that shrinks mid-read ends in EndOfStreamException.
        /// </summary>
        public static byte[] ReadBounded(string path, long limit) => ReadFile(path, limit, file =>
        { var b = new byte[checked((int)file.Length)]; int offset = 0; while (offset < b.Length) { int n = file.Read(b, offset, b.Length - offset); if (n == 0) throw new EndOfStreamException(); offset += n; } return b; });

        private static void ValidatePng(byte[] b, int width, int height)
        {
            // PNG stores every integer big-endian.
            int R(int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            // Checks the first four bytes of the PNG signature and enough length to reach the IHDR
            // width and height at offsets 16 and 20.
            if (b.Length < 24 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) throw new InvalidDataException("Invalid PNG.");
            // Example: bytes 00 00 04 00 give 1024. A first byte of 128 or more makes the value
            // negative, which fails the w < 1 test.
            int w = R(16), h = R(20);
            if (w < 1 || h < 1 || w > 4096 || h > 4096 || (width > 0 && (w != width || h != height))) throw new InvalidDataException("Invalid PNG dimensions.");
        }

        public List<StoredCreation> List()
        {
            // Gallery comes back after every child exit, so this must not re-read ten megabytes per save while the work lasts.
            int stamp = Version;
            if (listed != null && listedVersion == stamp) return listed.Select(s => s.Copy()).ToList();
            lock (Warnings) Warnings.Clear();
            var entries = new List<StoredCreation>();
            foreach (string directory in Directory.GetDirectories(Root))
            {
                string id = Path.GetFileName(directory);
                // Hidden folders such as the trash fail the ID parse and are skipped. Each
                // creation loads without its paint and through the generation cache; a failure
                // only warns and drops that creation.
                if (Guid.TryParseExact(id, "N", out _)) try { entries.Add(Load(id, false, null, listedGenerations)); } catch (Exception error) when (error is IOException || error is InvalidDataException || error is ArgumentException || error is UnauthorizedAccessException) { Warn(error.Message); }
            }
            // Round-trip UTC strings from Stamp have a fixed width, so string order follows time.
            listed = entries.OrderByDescending(x => x.metadata.modifiedUtc).ToList();
            listedVersion = stamp;
            listedGenerations = listed.ToDictionary(s => s.directory, s => s);
            return listed.Select(s => s.Copy()).ToList();
        }
        /// <summary>
        /// Loads with paint checks and writes the result as a new generation; returns the cleaned
        /// name.
        /// </summary>
        public string Rename(string id, string name) { var s = Load(id); s.metadata.name = CleanName(name); Save(s.metadata, s.Paint, s.Thumbnail); return s.metadata.name; }
        /// <summary>
        /// The copy gets a new ID and creation time and is saved into its own folder; Save's Stamp
        /// cleans the name once more.
        /// </summary>
        public string Duplicate(string id) { var s = Load(id); s.metadata.id = Guid.NewGuid().ToString("N"); s.metadata.createdUtc = DateTime.UtcNow.ToString("O"); s.metadata.name = Graphemes.Cut(Loc.WithoutIsolates(Loc.T("creation.copy", "name", s.metadata.name)), NameLength); Save(s.metadata, s.Paint, s.Thumbnail); return s.metadata.id; }
        // Deleting is reversible for thirty days: a keepsake lost to one slip in a child's hands is not recoverable otherwise.
        public static readonly TimeSpan TrashLife = TimeSpan.FromDays(30);
        /// <summary>
        /// Returns the trash entry name, which Restore takes back.
        /// </summary>
        public string Delete(string id)
        {
            CheckId(id);
            string home = Path.Combine(Root, id);
            if (!Directory.Exists(home)) throw Loc.Mark(new FileNotFoundException("Creation no longer exists."), "error.creation_missing");
            string bin = Path.Combine(Root, TrashFolder);
            Directory.CreateDirectory(bin);
            // The moment enters the name and never leaves it: it is the trash's only record of when to let go.
            string entry = id + "-" + DateTime.UtcNow.Ticks.ToString("D19");
            // Moving the whole folder keeps every generation and backup together.
            lock (fileOperations) Directory.Move(home, Path.Combine(bin, entry));
            // The pointer is cleared only if it named this creation.
            Changed(); Forget(id);
            return entry;
        }
        /// <summary>
        /// Accepts a bare entry name or a path, since only the file name is used.
        /// </summary>
        public string Restore(string entry)
        {
            string name = Path.GetFileName(entry ?? "");
            // A hex ID has no dashes, so the first part is the ID and the second is the tick
            // stamp.
            string id = name.Split('-')[0];
            CheckId(id);
            string from = Path.Combine(Root, TrashFolder, name);
            if (!Directory.Exists(from)) throw Loc.Mark(new FileNotFoundException("This creation is no longer in the trash."), "error.not_in_trash");
            string to = Path.Combine(Root, id);
            // Refuses rather than merging, so a creation already in the gallery is never
            // overwritten.
            if (Directory.Exists(to)) throw Loc.Mark(new IOException("This creation is already in your gallery."), "error.already_in_gallery");
            lock (fileOperations) Directory.Move(from, to);
            Changed();
            return id;
        }
        private static DateTime? TrashedAt(string entry)
        {
            string[] parts = Path.GetFileName(entry).Split('-');
            // Needs exactly two parts and ticks within DateTime's range; anything else yields
            // null, so PurgeTrash keeps the entry.
            return parts.Length == 2 && long.TryParse(parts[1], out long ticks) && ticks > 0 && ticks <= DateTime.MaxValue.Ticks ? (DateTime?)new DateTime(ticks, DateTimeKind.Utc) : null;
        }
        public int PurgeTrash(DateTime now) // Never throws: it runs before any UI exists, and only skips what it cannot prove is old.
        {
            int removed = 0;
            string bin = Path.Combine(Root, TrashFolder);
            string[] entries;
            try { if (!Directory.Exists(bin)) return 0; entries = Directory.GetDirectories(bin); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not read the trash: " + error.Message); return 0; }
            foreach (string entry in entries)
            {
                // Untimestamped or future-dated entries are kept: they belong to the user.
                DateTime? trashed = TrashedAt(entry);
                // Example: an entry 31 days old is deleted and one 29 days old stays. A future
                // date gives a negative span and is kept.
                if (trashed is DateTime t && now - t > TrashLife)
                    try { Directory.Delete(entry, true); removed++; }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warn("Could not empty old trash: " + error.Message); }
            }
            return removed;
        }
    }
}
