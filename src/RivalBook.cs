/*
 * Saves every rival as a JSON object with a version number and a "rivals" array, and reads that
 * text back into Rival objects through the Json helpers. Write and Read use the same field keys,
 * so a key renamed in one must be renamed in the other. Read skips what it cannot use: a root that
 * is not an object gives an empty list, entries that are not objects are passed over, missing
 * fields take defaults, and rivals without an id are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlus.Minds
{
    public static class RivalBook
    {
        public static string Write(IEnumerable<Rival> all)
        {
            var list = new List<object>();
            // Hate, Names and Languages are written as new dictionaries, and Memory and Scars as
            // new lists. ZdoId is widened to long.
            foreach (var r in all)
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = r.Id, ["prefab"] = r.Prefab, ["kind"] = r.Kind, ["biome"] = r.Biome,
                    ["name"] = r.Name, ["epithet"] = r.Epithet, ["wins"] = r.Wins, ["duel_wins"] = r.DuelWins, ["kills"] = r.PlayerKills,
                    ["escapes"] = r.Escapes, ["traits"] = r.Traits, ["returned"] = r.Returned,
                    ["fallen"] = r.Fallen, ["gone"] = r.Gone, ["chief"] = r.Chief, ["zuser"] = r.ZdoUser,
                    ["zid"] = (long)r.ZdoId, ["taunt"] = r.Taunt, ["taunt_language"] = r.TauntLanguage,
                    ["taunt_facts"] = r.TauntFacts, ["weapon"] = r.LastWeapon, ["born"] = r.Born,
                    ["rose_day"] = r.RoseDay, ["chief_day"] = r.ChiefDay, ["fell_day"] = r.FellDay,
                    ["fell_by"] = r.FellBy, ["return_day"] = r.ReturnDay,
                    ["hate"] = r.Hate.ToDictionary(p => p.Key, p => (object)p.Value),
                    ["names"] = r.Names.ToDictionary(p => p.Key, p => (object)p.Value),
                    ["languages"] = r.Languages.ToDictionary(p => p.Key, p => (object)p.Value),
                    ["memory"] = new List<string>(r.Memory),
                    ["scars"] = new List<string>(r.Scars)
                });
            // Read does not look at "v".
            return Json.Write(new Dictionary<string, object> { ["v"] = 1, ["rivals"] = list });
        }

        public static List<Rival> Read(string text)
        {
            var result = new List<Rival>();
            // Null text is parsed as an empty string. If the root does not come out as an object,
            // the empty list is returned.
            var root = Json.Map(Json.Parse(text ?? ""));
            if (root == null) return result;
            foreach (var item in Json.Rows(root, "rivals"))
            {
                var data = Json.Map(item);
                if (data == null) continue;
                // Born is clamped to at least 1. "zid" is read as a long and narrowed back to
                // uint.
                var rival = new Rival
                {
                    Id = Json.Text(data, "id", ""), Prefab = Json.Text(data, "prefab", ""), Kind = Json.Text(data, "kind", ""), Biome = Json.Text(data, "biome", ""),
                    Name = Json.Text(data, "name", ""), Epithet = Json.Text(data, "epithet", ""), Wins = Json.Whole(data, "wins", 0), DuelWins = Json.Whole(data, "duel_wins", 0), PlayerKills = Json.Whole(data, "kills", 0), Escapes = Json.Whole(data, "escapes", 0), Traits = Json.Whole(data, "traits", 0),
                    Returned = Json.Flag(data, "returned", false), Fallen = Json.Flag(data, "fallen", false), Gone = Json.Flag(data, "gone", false), Chief = Json.Flag(data, "chief", false),
                    ZdoUser = Json.Long(data, "zuser", 0), ZdoId = (uint)Json.Long(data, "zid", 0), Taunt = Json.Text(data, "taunt", ""), TauntLanguage = Json.Text(data, "taunt_language", ""),
                    TauntFacts = Json.Text(data, "taunt_facts", ""), LastWeapon = Json.Text(data, "weapon", ""), Born = Math.Max(1, Json.Whole(data, "born", 0)), RoseDay = Json.Whole(data, "rose_day", 0), ChiefDay = Json.Whole(data, "chief_day", 0), FellDay = Json.Whole(data, "fell_day", 0), FellBy = Json.Text(data, "fell_by", ""), ReturnDay = Json.Whole(data, "return_day", 0)
                };
                var hate = Json.Map(data, "hate");
                // Grudge values are read as numbers and truncated to int.
                if (hate != null) foreach (var pair in hate) rival.Hate[pair.Key] = (int)Json.Number(hate, pair.Key, 0);
                var names = Json.Map(data, "names");
                if (names != null) foreach (var pair in names) rival.Names[pair.Key] = Json.Text(names, pair.Key, "");
                var langs = Json.Map(data, "languages");
                if (langs != null) foreach (var pair in langs) rival.Languages[pair.Key] = Json.Text(langs, pair.Key, "");
                // Loaded memories go through Remember rather than straight into the list, so
                // Remember treats saved lines the same way as lines from live fights. Scars are
                // added as they are.
                foreach (var memory in Json.Texts(data, "memory")) rival.Remember(memory);
                rival.Scars.AddRange(Json.Texts(data, "scars"));
                // A rival with no id is dropped.
                if (rival.Id.Length > 0) result.Add(rival);
            }
            return result;
        }
    }
}
