/*
 * Gives village folk stable names and plans each person's day. Naming derives a name from a seed,
 * stepping through a list until it finds one not yet taken. Planner either builds a RoundPlan from
 * fixed rules or writes a prompt listing the village's state and its open choices. Parse then
 * reads the model's JSON reply back, keeping only known goals, allowed builds, real folk and
 * listed plans. Allowed narrows any single plan to what the village can do today, and Find matches
 * a written name to one of the folk loosely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace MidgardPlus.Minds
{
    // Names, from Iceland and the sagas.
    public static class Naming
    {
        public static readonly string[] Men =
        {
            "Agnar", "Alrik", "Arnbjorn", "Arnulf", "Asbjorn", "Asgeir", "Asmund", "Atli", "Bardi",
            "Bersi", "Bjorn", "Bodvar", "Bragi", "Brandr", "Dag", "Egil", "Eindridi", "Einar", "Eirik",
            "Eystein", "Fastulf", "Finnbogi", "Frodi", "Gardar", "Geirmund", "Gisli", "Glum", "Gorm",
            "Grettir", "Gudmund", "Gunnar", "Haflidi", "Hakon", "Halfdan", "Hallbjorn", "Hallstein",
            "Haraldr", "Hauk", "Helgi", "Hjalti", "Hogni", "Hord", "Hrafnkel", "Hrolleif", "Ingimund",
            "Ivar", "Jokul", "Kalf", "Kari", "Knut", "Kolbein", "Leif", "Ljot", "Magni", "Njal", "Odd",
            "Olaf", "Ormar", "Orvar", "Ragnar", "Ref", "Runolf", "Sigmund", "Sigurd", "Skapti",
            "Snorri", "Solvi", "Starkad", "Steinthor", "Styr", "Svein", "Thjodolf", "Thorbjorn",
            "Thorgeir", "Thorkel", "Thorolf", "Thorstein", "Torfi", "Tryggvi", "Ulf", "Vagn",
            "Valgard", "Vermund", "Vigfus", "Yngvar"
        };

        public static readonly string[] Women =
        {
            "Aldis", "Alfhild", "Arnbjorg", "Asa", "Asgerd", "Aslaug", "Astrid", "Audhild", "Bera",
            "Bergljot", "Bodil", "Borghild", "Dagny", "Eir", "Embla", "Estrid", "Freydis", "Fridgerd",
            "Gerd", "Gjaflaug", "Groa", "Gudrun", "Gyda", "Halla", "Hallgerd", "Helga", "Herdis",
            "Hervor", "Hild", "Hjordis", "Hlif", "Hrefna", "Ingrid", "Jorunn", "Ketilridr", "Kolfrosta",
            "Liv", "Ljufa", "Mardoll", "Oddny", "Olof", "Ragnhild", "Rannveig", "Runa", "Saldis",
            "Signy", "Sigrun", "Solveig", "Steinunn", "Svanhild", "Thorbjorg", "Thordis", "Thorgerd",
            "Thorunn", "Thurid", "Tofa", "Turid", "Una", "Valdis", "Vigdis", "Yngvild", "Yrsa",
            "Alva", "Bryndis", "Dalla", "Eyja", "Fastny", "Geirny", "Hallkatla", "Ingunn", "Jofrid",
            "Ragna", "Sigrid", "Thora", "Unn", "Vilborg"
        };

        /// <summary>
        /// This list is used only by WomanBody, for people who are not dressed.
        /// </summary>
        static readonly string[] BodyWomen = { "Sigrid", "Astrid", "Solveig", "Ingrid", "Runa", "Freydis", "Yrsa", "Dagny" };

        public static readonly string[] SharedNames =
        {
            "Brynjar", "Hallveig", "Ottar", "Thora", "Steinar", "Gunnhild", "Ketil", "Ragna",
            "Ulfar", "Ingibjorg", "Sverre", "Asdis"
        };

        // Whether a person wears the woman model's body.
        public static bool WomanBody(bool dressed, int modelIndex, string villageName)
        {
            // A dressed person's body follows the model index alone, with 1 being the woman's.
            // Otherwise the first word of the village name is checked against BodyWomen ignoring
            // case, so "Astrid II" counts, and a null name does not.
            if (dressed) return modelIndex == 1;
            string name = (villageName ?? "").Split(' ')[0];
            return BodyWomen.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The name is trimmed and compared ignoring case; null is treated as empty, so it is not
        /// shared.
        /// </summary>
        public static bool IsShared(string name) => SharedNames.Contains((name ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

        // A seed from a person's place and id.
        public static uint Seed(float x, float z, uint id)
        {
            // The position is rounded to whole units first, so nearby points with the same id give
            // the same key. It is written with the invariant culture so the key reads the same
            // whatever the machine's locale.
            string key = ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture) + ":"
                + ((int)Math.Round(z)).ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
            return Personas.Seed(key);
        }

        public static string Pick(bool woman, uint seed, ICollection<string> taken)
        {
            string[] pool = woman ? Women : Men;
            // A stride coprime to the pool, then numbered ones after them.
            int start = (int)(seed % (uint)pool.Length);
            // The step lies between 1 and length − 1 and is raised until it shares no factor with
            // the length. That makes start + i * step visit every index exactly once; for a pool
            // of ten, a step of 4 rises past 5 and 6 to 7.
            int step = 1 + (int)((seed >> 9) % (uint)(pool.Length - 1));
            while (Gcd(step, pool.Length) != 1) step++;

            for (int i = 0; i < pool.Length; i++)
            {
                string candidate = pool[(start + i * step) % pool.Length];
                // The first free name along the stride wins; a null taken counts as nothing taken,
                // so the name at start is returned.
                if (taken == null || !taken.Contains(candidate)) return candidate;
            }
            // More people than names.
            for (int n = 2; ; n++)
            {
                // When every plain name is taken, numbering starts at II on the start name, then
                // III and onward until one is free. Past X the numeral gives way to digits, as in
                // "Leif 11".
                string candidate = pool[start] + " " + Roman(n);
                if (taken == null || !taken.Contains(candidate)) return candidate;
            }
        }

        public static bool IsWoman(string name)
        {
            // Only the first word counts, so numbered names such as "Hild III" still read as
            // women; this checks Women, not BodyWomen.
            string first = (name ?? "").Split(' ')[0];
            return Women.Contains(first, StringComparer.OrdinalIgnoreCase);
        }

        static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a; }

        static string Roman(int n)
        {
            // Index 0 is not reached from Pick, whose numbering starts at 2.
            string[] letters = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
            return n < letters.Length ? letters[n] : n.ToString(CultureInfo.InvariantCulture);
        }
    }

    // Tells each person what today is for, and only within what the village has.
    public static class Planner
    {
        // The one post the village votes on.
        public const string Post = "guard captain";

        // What a person does when nothing more is wanted of them.
        public static string WorkOf(string role)
        {
            // Unknown roles, including an empty one, gather.
            switch (role)
            {
                case "farmer": return "farm";
                case "smith": return "craft";
                case "guard": return "guard";
                case "elder": return "council";
                case "trader": case "traveller": return "trade";
                case "child": return "help";
                default: return "gather";
            }
        }

        // A plan only counts if the village could carry it out today; one that cannot
        // becomes one that can.
        public static string Allowed(string plan, NpcMind npc, RoundInput input)
        {
            // Each step sees the previous step's result, so a plan can fall twice: a smith told to
            // craft without crafting gets repair, and with nothing placed that becomes gather. A
            // plan that is "work", empty or unlisted first becomes the role's usual work, which
            // then passes the same checks, so a farmer who cannot farm gathers.
            if (plan == "work" || string.IsNullOrEmpty(plan) || Array.IndexOf(Plans.All, plan) < 0) plan = WorkOf(npc.Role);
            // Children are kept from build, craft, trade, council and guard; their usual work,
            // help, passes through untouched.
            if (npc.Role == "child" && (plan == "build" || plan == "craft" || plan == "trade" || plan == "council" || plan == "guard")) plan = "help";
            if (plan == "farm" && !input.Farm) plan = "gather";
            if (plan == "craft" && !input.Craft) plan = "repair";
            if (plan == "build" && !input.Build) plan = "repair";
            // This comes after the craft and build checks, so repair given as their fallback is
            // checked as well; repair needs at least one placed piece.
            if (plan == "repair" && !input.Village.Built.Any(p => p.Placed)) plan = "gather";
            // Trade needs at least one other village.
            if (plan == "trade" && input.Others.Count == 0) plan = "gather";
            return plan;
        }

        // What the village should build next. The workbench before anything else, then
        // a field, then storage, fence and house.
        public static string RuleBuild(RoundInput input)
        {
            VillageMind v = input.Village;
            // The workbench comes first, offered only when building is open and none exists or has
            // been raised; the field comes next, offered only when farming is open. With farming
            // but no building, nothing past the field is offered. Once all five are raised, the
            // answer is empty.
            if (!input.Build && !input.Farm) return "";
            if (input.Build && !v.HasWorkbench && !v.Raised.Contains("workbench")) return "workbench";
            if (input.Farm && !v.Raised.Contains("field")) return "field";
            if (!input.Build) return "";
            string[] want = { "storage", "fence", "house" };
            foreach (string d in want)
            {
                if (!v.Raised.Contains(d)) return d;
            }
            return "";
        }

        // The rules on their own, for when no model answers.
        public static RoundPlan Rules(RoundInput input)
        {
            VillageMind v = input.Village;
            RoundPlan plan = new RoundPlan();
            // At least one person is counted, and food is short below three portions a head: for
            // example, 4 folk with 11 portions are short.
            int people = Math.Max(1, v.Folk.Count);
            bool food = v.FoodCount() < people * 3;
            // A threat seen directly or reported from the round.
            bool threat = input.ThreatNear || v.Threats.Count > 0;

            if (food) plan.Goals.Add("food");
            if (threat) plan.Goals.Add("safety");
            plan.Build = RuleBuild(input);
            if (plan.Build.Length > 0) plan.Goals.Add(plan.Build);

            // Folk are taken in ordinal name order, so the same village gives the same plan list.
            foreach (NpcMind npc in v.Folk.Values.OrderBy(n => n.Name, StringComparer.Ordinal))
            {
                string p;
                // The first match wins. Folk with rest under 25 rest even under threat, and under
                // threat guards and smiths guard. When food is short, farmers and children farm.
                // Elders hold council on every third round; on other rounds they ask the player
                // when threat or hunger is present. Smiths, and guards when there is no threat,
                // build anything but a field. The rest get "work", which Allowed maps to the
                // role's usual work.
                if (npc.Needs.Rest < 25) p = "rest";
                else if (threat && (npc.Role == "guard" || npc.Role == "smith")) p = "guard";
                else if (food && (npc.Role == "farmer" || npc.Role == "child")) p = "farm";
                else if (npc.Role == "elder") p = v.Round % 3 == 0 ? "council" : (threat || food ? "ask_player" : "council");
                else if (plan.Build.Length > 0 && plan.Build != "field" && (npc.Role == "smith" || (npc.Role == "guard" && !threat))) p = "build";
                else p = "work";
                plan.Plans.Add(new NpcPlan { Npc = npc.Name, Do = p });
            }
            return plan;
        }

        // What the village knows, and the plans it may choose between.
        public static string Prompt(RoundInput input, Func<Minds.News, string> render)
        {
            VillageMind v = input.Village;
            StringBuilder p = new StringBuilder();
            p.Append("You are the shared mind of the Norse village ").Append(v.Name)
                .Append(" in Valheim. The folk want one thing: a village that works, fed, safe and growing.\n");
            p.Append("Day ").Append(input.Day.ToString(CultureInfo.InvariantCulture)).Append(". Stores: ")
                .Append(v.StoreWords(12)).Append(". Food portions: ")
                .Append(v.FoodCount().ToString(CultureInfo.InvariantCulture)).Append(".\n");
            // A threat seen now is named on its own; otherwise the village's recorded threats are
            // listed.
            p.Append("Threats: ").Append(input.ThreatNear ? input.ThreatName : (v.Threats.Count > 0 ? string.Join(", ", v.Threats) : "none")).Append(".\n");
            p.Append("Goals so far: ").Append(v.Goals.Count > 0 ? string.Join(", ", v.Goals) : "none")
                .Append(". Built: ").Append(v.Raised.Count > 0 ? string.Join(", ", v.Raised) : "nothing yet")
                .Append(". Workbench: ").Append(v.HasWorkbench ? "yes" : "no").Append(".\n");
            p.Append("Guard captain: ").Append(v.Captain.Length > 0 ? v.Captain : "none").Append(".\n");
            if (input.Others.Count > 0)
            {
                p.Append("Other villages: ").Append(string.Join(", ", input.Others.Select(o => o.Name + " (" + RelationWord(v.Relation(o.Key)) + ")"))).Append(".\n");
            }
            // Only the last four chronicle entries are shown, rendered by the caller's function;
            // with no function given, news is left out.
            List<News> recent = v.Chronicle.Skip(Math.Max(0, v.Chronicle.Count - 4)).ToList();
            if (recent.Count > 0 && render != null) p.Append("Recent news: ").Append(string.Join(" ", recent.Select(render))).Append('\n');

            p.Append("The folk:\n");
            foreach (NpcMind npc in v.Folk.Values.OrderBy(n => n.Name, StringComparer.Ordinal))
            {
                p.Append("- ").Append(npc.Name).Append(", ").Append(npc.Role)
                    .Append(": food ").Append(npc.Needs.Food).Append(", safety ").Append(npc.Needs.Safety)
                    .Append(", rest ").Append(npc.Needs.Rest).Append(", standing ").Append(npc.Needs.Standing);
                List<string> bond = npc.BondWords();
                if (bond.Count > 0) p.Append("; ").Append(string.Join(", ", bond));
                // Only each person's latest note is shown.
                if (npc.Notes.Count > 0) p.Append("; remembers: ").Append(npc.Notes[npc.Notes.Count - 1]);
                p.Append('\n');
            }

            p.Append("Choose today's plan for every one of the folk from this list only:\n");
            foreach (string plan in Plans.All)
            {
                // Plans closed today are left off the list; plans that Open does not gate are
                // always offered.
                if (Open(plan, input)) p.Append("- ").Append(plan).Append(": ").Append(Plans.Describe(plan)).Append('\n');
            }
            p.Append("Goals may only be: ").Append(string.Join(", ", Goals.All)).Append(".\n");
            // This uses the same gate as Parse: field is offered only with farming, and every
            // other blueprint only with building.
            List<string> builds = Blueprint.All.Keys.Where(b => b == "field" ? input.Farm : input.Build).ToList();
            p.Append("What to build next may only be: ").Append(builds.Count > 0 ? string.Join(", ", builds) + " or none" : "none").Append(".\n");
            // The example has the shape Parse reads: goals, build, vote.pick, and plans rows with
            // npc, do, with and why.
            p.Append("Reply with JSON only: {\"goals\": [\"food\"], \"build\": \"none\", \"vote\": {\"post\": \"guard captain\", \"pick\": \"Name\"}, \"plans\": [{\"npc\": \"Name\", \"do\": \"farm\", \"with\": \"\", \"why\": \"a few words\"}]}");
            p.Append("\nGive each person exactly one plan, write the name only, keep every why under six words.");
            return p.ToString();
        }

        // Whether a plan is open to the village today.
        static bool Open(string plan, RoundInput input)
        {
            switch (plan)
            {
                case "farm": return input.Farm;
                case "craft": return input.Craft;
                case "build": return input.Build;
                case "trade": return input.Others.Count > 0;
                default: return true;
            }
        }

        public static string RelationWord(int value)
        {
            // The thresholds are inclusive: 30 reads friends, 29 and -29 read neutral, and -30
            // reads rivals.
            if (value >= 30) return "friends";
            return value <= -30 ? "rivals" : "neutral";
        }

        // A model's reply, with anything unknown dropped.
        public static RoundPlan Parse(string text, RoundInput input)
        {
            Dictionary<string, object> obj = Json.FirstObject(text);
            // Returns null when no JSON object can be read, and again at the end when no row names
            // one of the folk, so a reply with goals but no usable plans is dropped whole.
            if (obj == null) return null;
            VillageMind v = input.Village;
            RoundPlan plan = new RoundPlan { FromModel = true };

            foreach (string goal in Json.Texts(obj, "goals"))
            {
                string g = goal.Trim().ToLowerInvariant();
                // Goals are lowercased, must be known, are kept once each, and are capped at three
                // in the order given.
                if (Goals.Known(g) && !plan.Goals.Contains(g) && plan.Goals.Count < 3) plan.Goals.Add(g);
            }

            string build = Json.Text(obj, "build", "").Trim().ToLowerInvariant();
            // A build must be a known blueprint and pass the same farm or build gate the prompt
            // used; "none" or anything else is not set.
            if (Blueprint.Known(build) && (build == "field" ? input.Farm : input.Build)) plan.Build = build;

            // The captain, if the pick is one of the folk and not a child.
            Dictionary<string, object> vote = Json.Map(obj, "vote");
            // Only pick is read, so the post is always Planner.Post. Find's loose matching
            // applies, so "Gunnar (guard)" elects Gunnar.
            string elected = Json.Text(vote, "pick", "").Trim();
            NpcMind captain = Find(v, elected);
            if (captain != null && captain.Role != "child") { plan.Post = Post; plan.Pick = captain.Name; }

            var chosen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object row in Json.Rows(obj, "plans"))
            {
                Dictionary<string, object> m = Json.Map(row);
                NpcMind npc = Find(v, Json.Text(m, "npc", ""));
                // Rows that name no one, or someone already planned, are skipped, so the first row
                // for each person wins. An unknown plan becomes "work", which Allowed maps to the
                // role's usual work.
                if (npc == null || !chosen.Add(npc.Name)) continue;
                string p = Json.Text(m, "do", "").Trim().ToLowerInvariant();
                if (Array.IndexOf(Plans.All, p) < 0) p = "work";
                // The with text goes through Filter.Clean with limit 40; the why goes through
                // Filter.Mask first, then Filter.Clean with limit 80.
                plan.Plans.Add(new NpcPlan
                {
                    Npc = npc.Name,
                    Do = p,
                    With = Filter.Clean(Json.Text(m, "with", ""), 40),
                    Why = Filter.Clean(Filter.Mask(Json.Text(m, "why", "")), 80)
                });
            }
            return plan.Plans.Count > 0 ? plan : null;
        }

        // The person it names, whatever else it wrote around the name.
        public static NpcMind Find(VillageMind v, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            // Cut what follows a comma or a bracket.
            int cut = name.IndexOfAny(new[] { ',', '(' });
            // The name is trimmed, then cut at the first comma or opening bracket, so "Gunnar, the
            // smith" and "Gunnar (guard)" both become Gunnar. A cut at position 0 is ignored,
            // leaving the text whole.
            if (cut > 0) name = name.Substring(0, cut).Trim();
            foreach (NpcMind npc in v.Folk.Values)
            {
                // The whole name must match, ignoring case, so "Hild" alone does not find someone
                // named "Hild III".
                if (string.Equals(npc.Name, name, StringComparison.OrdinalIgnoreCase)) return npc;
            }
            return null;
        }
    }
}
