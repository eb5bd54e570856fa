/*
 * Keeps NPC records, village minds and the rumour mill in memory, loading each from JSON in the
 * world's folder the first time it is asked for. Touch, Keep and Rumour mark entries dirty.
 * SaveAll serialises what is dirty and passes the text to Write. Write queues it under a lock for
 * one background thread, which writes each file through a temporary file and keeps the previous
 * copy as a backup. Read looks at the queue before the disk, so text that is saved but not yet
 * written reads back, and it falls back to the backup when the main file does not parse. Only the
 * queue and the writing flag are guarded by the lock. The caches and dirty sets are used without
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// The settlement's memory on disk. Changes are kept in memory, marked dirty, and
    /// written out by a background thread when they are saved.
    /// </summary>
    public static class Store
    {
        /// <summary>A world's minds live in a folder beside its db, named the world and this.</summary>
        public const string FolderEnd = ".minds";

        static RumourMill _rumours;
        static bool _rumoursDirty;
        static string _folder;
        /// <summary>
        /// Started by the first Write and started again by a later Write if it is no longer alive.
        /// </summary>
        static Thread _writer;
        /// <summary>
        /// True while the writer saves one file outside the lock. Flush uses it so that it does not
        /// return while a file is only partly written.
        /// </summary>
        static bool _writing;

        static readonly Dictionary<string, NpcRecord> Npcs = new Dictionary<string, NpcRecord>(StringComparer.Ordinal);
        static readonly Dictionary<string, VillageMind> Villages = new Dictionary<string, VillageMind>(StringComparer.Ordinal);
        static readonly HashSet<string> DirtyNpcs = new HashSet<string>(StringComparer.Ordinal);
        static readonly HashSet<string> DirtyVillages = new HashSet<string>(StringComparer.Ordinal);
        static readonly object Gate = new object();
        /// <summary>
        /// The newest text for each path. A later Write to a path that is still waiting replaces
        /// its text without queueing the path again.
        /// </summary>
        static readonly Dictionary<string, string> Pending = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly List<string> Queue = new List<string>();
        /// <summary>
        /// Auto-reset signal that wakes the writer. It is set by Write and repeatedly by Flush.
        /// </summary>
        static readonly AutoResetEvent Wake = new AutoResetEvent(false);

        /// <summary>
        /// Where a world's minds are kept: .minds beside its database, named after the
        /// world. Without a world save, a folder in the BepInEx config folder named after
        /// the world's id. Found once and held until Forget.
        /// </summary>
        public static string Folder()
        {
            if (_folder != null) return _folder;
            string path = null;
            try
            {
                var current = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
                var db = current?.GetDBPath();
                if (!string.IsNullOrEmpty(db))
                    path = Path.Combine(Path.GetDirectoryName(db) ?? "", Path.GetFileNameWithoutExtension(db) + FolderEnd);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Living Minds could not find the world save folder, so it keeps its memory in the BepInEx config folder: " + e.Message); }
            if (string.IsNullOrEmpty(path))
            {
                long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
                // When there is no network instance, the world id is 0.
                path = Path.Combine(Paths.ConfigPath, "midgardplus-minds", world.ToString(CultureInfo.InvariantCulture));
            }
            _folder = path;
            return _folder;
        }

        /// <summary>
        /// Save what is dirty, wait for it to be written, and forget everything held in memory.
        /// </summary>
        public static void Forget()
        {
            // The order matters. Dirty entries are queued first, then writing gets up to five
            // seconds, and only then is memory cleared. Writes still queued after the timeout go
            // to their full paths later.
            SaveAll();
            Flush(5000);
            Npcs.Clear();
            Villages.Clear();
            DirtyNpcs.Clear();
            DirtyVillages.Clear();
            _rumours = null;
            // Clearing the folder makes the next world look up its own folder.
            _folder = null;
        }

        public static NpcRecord Npc(string key)
        {
            if (Npcs.TryGetValue(key, out var npc)) return npc;
            // A missing or unreadable file gives a new record. The key is then set to the
            // requested one whatever the file said. The record is cached but not marked dirty
            // until Touch.
            npc = NpcRecord.FromMap(Json.Map(Json.Parse(Read(NpcPath(key)) ?? ""))) ?? new NpcRecord { Key = key };
            npc.Key = key;
            Npcs[key] = npc;
            return npc;
        }

        public static void Touch(NpcRecord record) { DirtyNpcs.Add(record.Key); }

        public static VillageMind Village(string key)
        {
            if (Villages.TryGetValue(key, out var v)) return v;
            var text = Read(VillagePath(key));
            // A village with no file returns null and is not cached, so each later call tries the
            // disk again.
            v = text != null ? Book.Read(text) : null;
            if (v != null) Villages[key] = v;
            return v;
        }

        public static void Keep(VillageMind mind)
        {
            // Keep also puts the mind in the cache, so a mind created elsewhere becomes loaded
            // here.
            Villages[mind.Key] = mind;
            DirtyVillages.Add(mind.Key);
        }

        /// <summary>
        /// Only villages already in memory, not every file on disk.
        /// </summary>
        public static IEnumerable<VillageMind> LoadedVillages => Villages.Values;

        public static RumourMill Rumours()
        {
            if (_rumours == null)
            {
                var text = Read(Path.Combine(Folder(), "gossip.json"));
                _rumours = text != null ? RumourMill.FromJson(text) : null;
                // A missing or unreadable gossip file gives an empty mill.
                if (_rumours == null) _rumours = new RumourMill();
            }
            return _rumours;
        }

        public static void Rumour(string village, string text, int day)
        {
            Rumours().Add(village, text, day);
            _rumoursDirty = true;
        }

        public static string NpcPath(string key) { return Path.Combine(Folder(), "npcs", Keys.Safe(key) + ".json"); }
        public static string VillagePath(string key) { return Path.Combine(Folder(), "villages", Keys.Safe(key) + ".json"); }

        public static void SaveAll()
        {
            // Returns early only when no folder was ever found and nothing is dirty.
            if (_folder == null && DirtyNpcs.Count == 0 && DirtyVillages.Count == 0 && !_rumoursDirty) return;
            foreach (var key in DirtyNpcs)
                if (Npcs.TryGetValue(key, out var npc)) Write(NpcPath(key), Json.Write(npc.ToMap()));
            DirtyNpcs.Clear();
            foreach (var key in DirtyVillages)
                if (Villages.TryGetValue(key, out var v)) Write(VillagePath(key), Book.Write(v));
            DirtyVillages.Clear();
            if (_rumoursDirty && _rumours != null)
            {
                Write(Path.Combine(Folder(), "gossip.json"), _rumours.ToJson());
                _rumoursDirty = false;
            }
        }

        public static IEnumerable<NpcRecord> AllNpcs()
        {
            // Combines the cached keys with the file names on disk, sorted ordinally. Every record
            // is then loaded through Npc, which caches all of them. If listing fails, only the
            // cached records are returned.
            var keys = new HashSet<string>(Npcs.Keys, StringComparer.Ordinal);
            try
            {
                var dir = Path.Combine(Folder(), "npcs");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.json"))
                        keys.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Living Minds could not list its memories: " + e.Message); }
            return keys.OrderBy(k => k, StringComparer.Ordinal).Select(Npc).ToList();
        }

        // ----------------------------------------------------------------------------- IO

        /// <summary>What is on disk for a path, or what is still on its way there.</summary>
        public static string Read(string path)
        {
            // Pending text is returned as it is, without the JSON check that disk files get.
            lock (Gate) { if (Pending.TryGetValue(path, out var waiting)) return waiting; }
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    var text = File.ReadAllText(candidate, Encoding.UTF8);
                    // A file that does not parse as JSON, or that throws while being read, falls
                    // through to its .bak copy. The result is null when neither works.
                    if (Json.Parse(text) != null) return text;
                    Plugin.Log.LogWarning("Living Minds could not read " + candidate + ", trying its backup.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Living Minds could not read " + candidate + ": " + e.Message); }
            }
            return null;
        }

        /// <summary>Queue one write, for the writer thread to make.</summary>
        public static void Write(string path, string text)
        {
            lock (Gate)
            {
                // Example: Write(A, "1"), Write(B, "x"), Write(A, "2") queues [A, B], and A is
                // written once with "2".
                if (!Queue.Contains(path)) Queue.Add(path);
                Pending[path] = text ?? "";
                // The thread is started inside the lock, so two callers cannot start two writers.
                // It is a background thread and does not keep the program alive, which is why
                // Flush exists.
                if (_writer == null || !_writer.IsAlive)
                {
                    _writer = new Thread(Writer) { IsBackground = true, Name = "MidgardPlus Minds store", Priority = ThreadPriority.BelowNormal };
                    _writer.Start();
                }
            }
            Wake.Set();
        }

        /// <summary>
        /// Wait, a little while, for the queue to empty, so a save that has to finish before
        /// the program leaves does.
        /// </summary>
        public static void Flush(int most)
        {
            // Polls every 5 ms and signals the writer each time. It returns as soon as the queue
            // is empty and nothing is being written, and otherwise gives up silently at the
            // deadline.
            DateTime stop = DateTime.UtcNow.AddMilliseconds(most);
            while (DateTime.UtcNow < stop)
            {
                lock (Gate) { if (Queue.Count == 0 && !_writing) return; }
                Wake.Set();
                Thread.Sleep(5);
            }
        }

        // ----------------------------------------------------------------------- writing

        static void Writer()
        {
            for (; ; )
            {
                // The two-second timeout also drains the queue, so a missed signal delays writing
                // by at most two seconds.
                Wake.WaitOne(2000);
                for (; ; )
                {
                    string path, text;
                    lock (Gate)
                    {
                        // The oldest path and its text are taken together under the lock. The file
                        // is then saved outside it, so Write callers never wait on the disk, and
                        // Read finds the text pending until it is saved or written again.
                        if (Queue.Count == 0) break;
                        path = Queue[0];
                        Queue.RemoveAt(0);
                        text = Pending[path];
                        _writing = true;
                    }
                    Save(path, text);
                    lock (Gate) { _writing = false; if (!Queue.Contains(path)) Pending.Remove(path); }
                }
            }
        }

        static void Save(string path, string text)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                // Creates the npcs or villages folder on first use.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                string temp = path + ".new";
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // Replace swaps the new file into place and keeps the old one as .bak. The first
                // save uses Move, because Replace needs an existing target. A failure is logged
                // and that write is dropped.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Living Minds could not save " + path + ": " + e.Message); }
        }
    }
}
