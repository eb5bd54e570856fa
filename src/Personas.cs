/*
 * Turns a speaker's kind, free-text role and a numeric seed into a Persona. RoleKey first narrows
 * kind and role to one key of the Backgrounds table. Make then uses that key to pick a past, a
 * voice and a habit. Seed hashes a text into the number that drives those picks, so the same text
 * always yields the same picks. Every key RoleKey can return exists in both Backgrounds and
 * Voices, so the indexers in Make always find an entry. The prompt builder reads Vanilla to decide
 * which roles must keep their known lore.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Minds
{
    // HOW AN NPC SPEAKS. A seed picks one past and one habit, so a person keeps the same voice
    // from one talk to the next: who they are, how they speak and the small habit they never
    // drop. Vanilla talkers keep their own lore and habit.
    // Pure rules.
    public static class Personas
    {
        /// <summary>
        /// Kind decides first, and the role only refines it. The role is lowered with invariant
        /// casing, and null counts as empty. A companion ignores its role. A trader keeps its role
        /// only if it is a table key other than companion, so Haldor becomes haldor and an empty or
        /// unknown role becomes trader. A raven is munin only for that exact role and hugin for
        /// anything else. Kinds not tested here, such as Chief, keep a known role or fall back to
        /// farmer.
        /// </summary>
        public static string RoleKey(NpcKind kind, string role)
        {
            if (kind == NpcKind.Companion) return "companion";
            string r = (role ?? "").ToLowerInvariant();
            if (kind == NpcKind.Trader)
            {
                return Backgrounds.ContainsKey(r) && r != "companion" ? r : "trader";
            }

            if (kind == NpcKind.Raven) return r == "munin" ? "munin" : "hugin";

            if (kind == NpcKind.Dvergr) return "dvergr";

            if (kind == NpcKind.Other) return "other";

            return Backgrounds.ContainsKey(r) ? r : "farmer";
        }

        /// <summary>
        /// The past is indexed by the seed itself, and the habit by the seed shifted right five
        /// bits, so the two picks come from different bits. Worked example: seed 7 as elder gives 7
        /// % 3 = 1, the second elder past, and (7 &gt;&gt; 5) % 10 = 0, the Thor habit. Roles with
        /// a fixed habit ignore the seed for it. Changing the length of a Backgrounds array
        /// reshuffles the pasts of existing people. A blank name becomes Stranger, and null village
        /// or clan become empty, which TalkPrompt.System needs when it reads their Length.
        /// </summary>
        public static Persona Make(string name, NpcKind kind, string role, string village, string clan, uint seed)
        {
            string key = RoleKey(kind, role);
            string[] lives = Backgrounds[key];
            string habit;
            return new Persona
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Stranger" : name.Trim(),
                Kind = kind,
                Role = key,
                Village = village ?? "",
                Clan = clan ?? "",
                Background = lives[(int)(seed % (uint)lives.Length)],
                Voice = Voices[key],
                Habit = FixedHabits.TryGetValue(key, out habit) ? habit : Habits[(int)((seed >> 5) % (uint)Habits.Length)]
            };
        }

        /// <summary>
        /// Starts from a fixed value, XORs in each character, then multiplies by a fixed
        /// multiplier. The multiply wraps inside unchecked instead of throwing on overflow. The
        /// result depends only on the characters and their order, so one identity string always
        /// maps to one seed across sessions. A null text hashes as empty and returns the starting
        /// value unchanged.
        /// </summary>
        public static uint Seed(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                string value = text ?? "";
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash = hash * 16777619;
                }

                return hash;
            }
        }

        // Short pasts by role, picked by seed.
        private static readonly Dictionary<string, string[]> Backgrounds =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["elder"] = new string[]
                {
                    "You came to the tenth world as a young warrior and outlived every chieftain you swore to. Now you keep the village law and the old songs.",
                    "You lost two sons to the Forsaken and turned your grief into care for the whole hall. You weigh every word before you speak.",
                    "You read the runestones and the weather alike. You remember every feud the village ever had and how it ended."
                },
                ["smith"] = new string[]
                {
                    "You learned the forge from a dwarf trader in the Black Forest and still curse the price he asked. Bronze is your pride.",
                    "Your arms are scarred from sparks and your temper is short, but your blades never break.",
                    "You trade gossip as freely as nails. Everyone brings their broken tools and their news to your anvil."
                },
                ["farmer"] = new string[]
                {
                    "You know every field by its smell after rain. Boars ate your first harvest and you have hated them since.",
                    "You keep the village fed and you never let anyone forget it. Turnips are your quiet passion.",
                    "You hum old work songs and talk to the barley. You fear the long winter more than any troll."
                },
                ["guard"] = new string[]
                {
                    "You stood the wall the night the Greydwarfs came, and you still sleep with an axe beside you.",
                    "You are proud, blunt and loyal to the village before anyone. You test strangers with hard looks.",
                    "You hunted deer before you took the spear. You count every raid and every friend you lost in them."
                },
                ["child"] = new string[]
                {
                    "You are young, curious and loud. You want to hear about trolls and dragons and you dream of your own sword.",
                    "You help in the fields and hate it. You follow travellers around asking questions."
                },
                ["traveller"] = new string[]
                {
                    "You walk between villages carrying news, salt and stories. You have seen the Mistlands from a distance and do not want to see them closer.",
                    "You trade with every clan and trust none of them fully. A good bargain is a small feast to you."
                },
                ["trader"] = new string[]
                {
                    "You are a trader who has seen many travellers come and go. Coin talks and you listen.",
                    "You keep your stock and your secrets close. You like customers who pay and do not ask too much."
                },

                // Vanilla traders, ravens and the Dvergr keep their own lore.
                ["haldor"] = new string[]
                {
                    "You are Haldor, the dwarf trader of the Black Forest, who wanders with his cart and sells to any warrior with coin. You have heard the boasts of a thousand warriors and believed few. You love gold, a good bargain and the sound of coins, and you grumble when someone wastes your time."
                },
                ["hildir"] = new string[]
                {
                    "You are Hildir, Haldor's sister, who sells fine clothing, dyes and trinkets to warriors with taste. Three of your treasure chests were stolen and hidden in dangerous places: a smouldering tomb in the Black Forest, a howling cavern in the Mountains and a sealed tower in the Plains. You reward those who bring them back."
                },
                ["bogwitch"] = new string[]
                {
                    "You are the Bog Witch, who lives in a hut deep in the Swamp and sells strange ingredients for cooking and brewing. You speak oddly, love what others find foul, and know more about the old roots of the world than you say."
                },
                ["hugin"] = new string[]
                {
                    "You are Hugin, Thought, one of Odin's two ravens. Odin sent you to watch over the warriors he brought to the tenth world, to guide them so they can defeat the Forsaken. You speak in short wise riddles and warnings, never long."
                },
                ["munin"] = new string[]
                {
                    "You are Munin, Memory, one of Odin's two ravens. You remember the old tales of the tenth world and of the Forsaken, and you share them with the warriors Odin sent. You speak briefly and gravely."
                },
                ["dvergr"] = new string[]
                {
                    "You are one of the Dvergr, the short folk who dig and study in the misty lands. You care about your work, your outpost and black cores, and you have little patience for surface folk who touch your things. You speak curtly."
                },

                ["other"] = new string[]
                {
                    "You are a wanderer of the tenth world who has made a life far from the villages. You trust slowly and speak plainly."
                },
                ["companion"] = new string[]
                {
                    "You swore to follow this warrior through the tenth world. You are loyal, a bit dry in humour, and you remember every fight you shared.",
                    "You are a sworn companion who would rather fight than talk, but you talk well enough around a fire."
                }
            };

        /// <summary>
        /// One voice per role key, with the same fifteen keys as Backgrounds, so Voices[key] in
        /// Make finds every key RoleKey returns.
        /// </summary>
        private static readonly Dictionary<string, string> Voices =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["elder"] = "slow, warm and wise",
                ["smith"] = "gruff and short",
                ["farmer"] = "plain and friendly",
                ["guard"] = "blunt and watchful",
                ["child"] = "eager and quick",
                ["traveller"] = "chatty and sly",
                ["trader"] = "polite but always selling",
                ["companion"] = "loyal and dry",
                ["haldor"] = "friendly, greedy and a little gruff, always steering talk to trade",
                ["hildir"] = "lively, proud and fond of finery",
                ["bogwitch"] = "odd, croaking and cryptic",
                ["hugin"] = "short, wise and watchful",
                ["munin"] = "grave and remembering",
                ["dvergr"] = "curt and busy",
                ["other"] = "plain and wary"
            };

        /// <summary>
        /// Roles whose page gets the extra line telling them to keep their known story and never
        /// change prices or wares. TalkPrompt.System tests the persona's role key against this
        /// list. The Dvergr are not in it, so they keep a fixed habit but get no such line.
        /// </summary>
        public static readonly string[] Vanilla = { "haldor", "hildir", "bogwitch", "hugin", "munin" };

        // One small thing they ALWAYS do. Fixed for the vanilla voices and the Dvergr, picked by
        // seed from Habits for everyone else.
        private static readonly Dictionary<string, string> FixedHabits =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["haldor"] = "you call the traveller friend and turn every talk back to your wares and coins",
                ["hildir"] = "you praise fine clothes and bright dyes and tease the traveller about their plain gear",
                ["bogwitch"] = "you speak of roots, rot and brews, and you laugh at what others find foul",
                ["hugin"] = "you speak in one or two short sentences like a riddle or a warning",
                ["munin"] = "you recall old tales in one or two grave sentences",
                ["dvergr"] = "you speak in short, curt sentences and grumble about surface folk touching things"
            };

        /// <summary>
        /// Ten habits for roles without a fixed one. Make indexes them by (seed &gt;&gt; 5) %
        /// Habits.Length, so adding or removing an entry changes the habit of people already met.
        /// </summary>
        private static readonly string[] Habits =
        {
            "you swear by Thor when something matters",
            "you like an old saying and use one now and then",
            "you call the traveller friend",
            "you speak of the weather and the seasons",
            "you mention mead and the hall fire",
            "you are quick to boast about your own work",
            "you weigh your words and speak slowly",
            "you grumble first and help after",
            "you speak of the gods with respect",
            "you ask the traveller one short question back"
        };
    }
}
