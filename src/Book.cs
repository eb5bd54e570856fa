/*
 * Turns a VillageMind into one text and back. Write copies each part of the village into nested
 * string-keyed dictionaries and lists and hands the root to Json.Write. Read walks the map that
 * Json.Parse yields and rebuilds the same parts, filling in defaults for missing entries. The two
 * methods must agree on every key, so a key renamed in one needs the same change in the other.
 * Read treats numbers inside lists and count maps as doubles and casts them back to int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>A village in its own words.</summary>
    /// <example>
    /// <code language="csharp">
    /// <![CDATA[
    /// string text = Book.Write(village);
    /// File.WriteAllText(path, text);
    /// VillageMind back = Book.Read(File.ReadAllText(path));
    /// ]]>
    /// </code>
    /// </example>
    public static class Book
    {
        public static string Write(VillageMind v)
        {
            // Ordinal keys, so player ids that differ only in case stay separate entries.
            var deeds = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in v.Players)
            {
                deeds[pair.Key] = new Dictionary<string, object>
                {
                    ["name"] = pair.Value.Name, ["help"] = pair.Value.Help,
                    ["kills"] = pair.Value.Kills, ["theft"] = pair.Value.Theft
                };
            }
            // Each News becomes a row with its day, key and argument list, and Read rebuilds them
            // in the same list order.
            var chronicle = new List<object>();
            foreach (News n in v.Chronicle)
                chronicle.Add(new Dictionary<string, object> { ["day"] = n.Day, ["key"] = n.Key, ["args"] = n.Args });
            var built = new List<object>();
            foreach (PiecePlan p in v.Built)
            {
                // The plan's Day is stored under "site" and its blueprint under "bp", and Read
                // uses the same short keys.
                built.Add(new Dictionary<string, object>
                {
                    ["prefab"] = p.Prefab, ["bp"] = p.Blueprint, ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z,
                    ["yaw"] = p.Yaw, ["site"] = p.Day, ["placed"] = p.Placed
                });
            }
            var fields = new List<object>();
            foreach (CropSlot s in v.Fields)
                fields.Add(new Dictionary<string, object>
                    { ["x"] = s.X, ["z"] = s.Z, ["crop"] = s.Crop, ["day"] = s.Day, ["planted"] = s.Planted });
            var folk = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in v.Folk)
            {
                NpcMind m = pair.Value;
                // The NPC id is the map key and is not repeated inside the row, so Read restores
                // Id from that key.
                folk[pair.Key] = new Dictionary<string, object>
                {
                    ["name"] = m.Name, ["role"] = m.Role, ["food"] = m.Needs.Food, ["safety"] = m.Needs.Safety,
                    ["rest"] = m.Needs.Rest, ["standing"] = m.Needs.Standing, ["plan"] = m.Plan,
                    ["with"] = m.With, ["why"] = m.Why, ["notes"] = m.Notes, ["bonds"] = m.Bonds
                };
            }
            var bad = new List<object>();
            // Bad sites are copied one by one into a plain object list of boxed ints.
            foreach (int b in v.BadSites) bad.Add(b);
            // Stores, threats, jobs, relations, goals and raised go in as their own collections.
            // Players, chronicle, built, fields, folk and bad sites go in as the rebuilt forms
            // above.
            var root = new Dictionary<string, object>
            {
                ["v"] = 1, ["key"] = v.Key, ["name"] = v.Name, ["clan"] = v.Clan, ["x"] = v.X, ["z"] = v.Z,
                ["round"] = v.Round, ["lastDay"] = v.LastDay,
                ["stores"] = v.Stores, ["threats"] = v.Threats, ["jobs"] = v.Jobs, ["relations"] = v.Relations,
                ["players"] = deeds, ["goals"] = v.Goals, ["nextBuild"] = v.NextBuild, ["captain"] = v.Captain,
                ["chronicle"] = chronicle, ["built"] = built, ["fields"] = fields, ["raised"] = v.Raised,
                ["badSites"] = bad, ["workbench"] = v.HasWorkbench, ["folk"] = folk
            };
            return Json.Write(root);
        }

        public static VillageMind Read(string text)
        {
            // Anything that does not give a map, or a map without a non-empty "key", returns null
            // rather than a half-filled village.
            Dictionary<string, object> root = Json.Map(Json.Parse(text));
            if (root == null || Json.Text(root, "key", "").Length == 0) return null;
            // LastDay falls back to -1 when missing, while the position and round fall back to 0.
            var v = new VillageMind
            {
                Key = Json.Text(root, "key", ""), Name = Json.Text(root, "name", ""), Clan = Json.Text(root, "clan", ""),
                X = (float)Json.Number(root, "x", 0), Z = (float)Json.Number(root, "z", 0),
                Round = Json.Whole(root, "round", 0), LastDay = Json.Whole(root, "lastDay", -1),
                NextBuild = Json.Text(root, "nextBuild", ""), Captain = Json.Text(root, "captain", ""),
                HasWorkbench = Json.Flag(root, "workbench", false)
            };
            // Entries are written into v.Stores and v.Relations key by key.
            Counts(Json.Map(root, "stores"), v.Stores);
            Counts(Json.Map(root, "relations"), v.Relations);
            v.Threats.AddRange(Json.Texts(root, "threats"));
            v.Jobs.AddRange(Json.Texts(root, "jobs"));
            v.Goals.AddRange(Json.Texts(root, "goals"));
            v.Raised.AddRange(Json.Texts(root, "raised"));
            // Only numeric entries become bad sites, each truncated to int, so 4.0 gives 4; an
            // entry of any other kind is skipped.
            foreach (object b in Json.Rows(root, "badSites"))
                if (b is double d) v.BadSites.Add((int)d);
            Dictionary<string, object> players = Json.Map(root, "players");
            if (players != null)
                foreach (var pair in players)
                {
                    Dictionary<string, object> row = Json.Map(pair.Value);
                    // DeedsOf supplies the Deeds record for this player id and name, and the three
                    // counts are then set on it. A missing count reads as 0.
                    Deeds deeds = v.DeedsOf(pair.Key, Json.Text(row, "name", ""));
                    deeds.Help = Json.Whole(row, "help", 0);
                    deeds.Kills = Json.Whole(row, "kills", 0);
                    deeds.Theft = Json.Whole(row, "theft", 0);
                }
            // Rows that are not maps are skipped here and in the built, fields and folk loops, so
            // one bad row does not stop the rest from loading.
            foreach (object item in Json.Rows(root, "chronicle"))
            {
                Dictionary<string, object> row = Json.Map(item);
                if (row == null) continue;
                var note = new News { Day = Json.Whole(row, "day", 0), Key = Json.Text(row, "key", "") };
                note.Args.AddRange(Json.Texts(row, "args"));
                v.Chronicle.Add(note);
            }
            foreach (object item in Json.Rows(root, "built"))
            {
                Dictionary<string, object> row = Json.Map(item);
                if (row == null) continue;
                v.Built.Add(new PiecePlan
                {
                    Prefab = Json.Text(row, "prefab", ""), Blueprint = Json.Text(row, "bp", ""),
                    X = (float)Json.Number(row, "x", 0), Y = (float)Json.Number(row, "y", 0),
                    Z = (float)Json.Number(row, "z", 0), Yaw = (float)Json.Number(row, "yaw", 0),
                    Day = Json.Whole(row, "site", 0), Placed = Json.Flag(row, "placed", false)
                });
            }
            foreach (object item in Json.Rows(root, "fields"))
            {
                Dictionary<string, object> row = Json.Map(item);
                if (row == null) continue;
                // A crop slot's day defaults to -1, while a building's site day defaults to 0.
                v.Fields.Add(new CropSlot
                {
                    X = (float)Json.Number(row, "x", 0), Z = (float)Json.Number(row, "z", 0),
                    Crop = Json.Text(row, "crop", ""), Day = Json.Whole(row, "day", -1),
                    Planted = Json.Flag(row, "planted", false)
                });
            }
            Dictionary<string, object> folk = Json.Map(root, "folk");
            if (folk != null)
                foreach (var pair in folk)
                {
                    Dictionary<string, object> row = Json.Map(pair.Value);
                    if (row == null) continue;
                    // A missing role reads as "farmer" and a missing plan as "work".
                    var mind = new NpcMind
                    {
                        Id = pair.Key, Name = Json.Text(row, "name", ""), Role = Json.Text(row, "role", "farmer"),
                        Plan = Json.Text(row, "plan", "work"), With = Json.Text(row, "with", ""),
                        Why = Json.Text(row, "why", "")
                    };
                    // Needs left out of the text start at 70, and standing at 50.
                    mind.Needs.Food = Json.Whole(row, "food", 70);
                    mind.Needs.Safety = Json.Whole(row, "safety", 70);
                    mind.Needs.Rest = Json.Whole(row, "rest", 70);
                    mind.Needs.Standing = Json.Whole(row, "standing", 50);
                    mind.Notes.AddRange(Json.Texts(row, "notes"));
                    Counts(Json.Map(row, "bonds"), mind.Bonds);
                    v.Folk[pair.Key] = mind;
                }
            return v;
        }

        /// <summary>
        /// Copies each numeric value into the target under the same key, truncated toward zero, so
        /// 3.9 becomes 3 and -2.5 becomes -2. Non-numeric values are skipped, and a null source
        /// leaves the target untouched.
        /// </summary>
        private static void Counts(Dictionary<string, object> from, Dictionary<string, int> into)
        {
            if (from == null) return;
            foreach (var pair in from)
                if (pair.Value is double d) into[pair.Key] = (int)d;
        }
    }
}
