/*
 * Gives named rival monsters a deterministic identity and a growing record. RivalNames turns a
 * seed into a sex, name and epithet, and RivalTraits picks which trait a rival gains from a hit, a
 * scar or a win. Traits are stored as bit positions inside the Rival's Traits int. A Rival keeps
 * its win, kill and escape tallies, per-hunter hate, names and languages, and its latest memories,
 * and derives its level and power from them. Fight holds one encounter's damage totals per key,
 * and Worst reports the heaviest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlus.Minds
{
    public static class RivalNames
    {
        public static readonly string[] Men =
        {
            "Grimr", "Hrafn", "Ulfr", "Bjarki", "Kolr", "Svartr", "Hjalmr", "Eyvindr",
            "Thorgrimr", "Skeggi", "Hrolfr", "Asgautr", "Bolverkr", "Geirr", "Hildibrandr", "Ormr"
        };

        public static readonly string[] Women =
        {
            "Hrafna", "Grima", "Ulfhildr", "Svala", "Kolfinna", "Hlokk", "Skuld", "Thorgerdr",
            "Geira", "Ragna", "Sigrid", "Ylfa"
        };

        public static readonly string[] Epithets =
        {
            "Skull-Splitter", "Bone-Grinder", "the Grim", "Blood-Tooth", "the Hungry", "Stone-Hide",
            "the Night-Walker", "Oath-Breaker", "the Howler", "Shield-Biter", "Moss-Beard", "the Cruel",
            "Gut-Ripper", "the Silent", "Grave-Born", "Ash-Eyed"
        };

        /// <summary>
        /// The remainder picks the entry, so the same seed always gives the same entry; for
        /// example, seed 35 on the sixteen epithets gives index 3.
        /// </summary>
        public static string Pick(string[] from, uint seed) => from[(int)(seed % (uint)from.Length)];

        public static void Name(Rival rival, uint seed)
        {
            // One seed decides everything: a woman when (seed >> 7) % 3 is 0, about one seed in
            // three. The name takes the whole seed modulo its list, and the epithet takes the seed
            // shifted right by 11.
            bool woman = (seed >> 7) % 3 == 0;
            rival.Name = Pick(woman ? Women : Men, seed);
            rival.Epithet = Pick(Epithets, seed >> 11);
        }

        // The epithet he returns with after a kind that leaves a mark.
        public static string ScarEpithet(string scar, bool second)
        {
            // Only fire tells a first scar from a second; every other kind returns the same
            // epithet either way, and an unknown kind falls to the Scarred.
            switch (scar)
            {
                case "fire": return second ? "the Twice-Burned" : "the Burned";
                case "frost": return "Frost-Bitten";
                case "fled": return "the Limping";
                case "returned": return "the Twice-Slain";
                default: return "the Scarred";
            }
        }
    }

    // What a rival may carry, as bits of a mask.
    public static class RivalTraits
    {
        /// <summary>
        /// Each value is a bit position, not a bit: Bit turns it into the mask bit, so Hardy (4) is
        /// stored as 1 &lt;&lt; 4 = 16.
        /// </summary>
        public const int Shielded = 1, Enraged = 2, Hardy = 4, Swift = 5, Regenerating = 6, Burning = 7,
            Vampiric = 9, Thorned = 10, Frostbound = 11, Ironhide = 12, Most = 4;

        /// <summary>
        /// Positions outside 1 to 30 give 0, so a 0 returned by the choosing methods below adds
        /// nothing when OR-ed into a mask.
        /// </summary>
        public static int Bit(int trait) => trait <= 0 || trait >= 31 ? 0 : 1 << trait;

        public static int Count(int mask)
        {
            int count = 0;
            // Counts only bits 1 to 30, the same range Bit can set; bit 0 and the sign bit are not
            // counted.
            for (int i = 1; i < 31; i++)
            {
                if ((mask & (1 << i)) != 0) count++;
            }
            return count;
        }

        // The gift he takes from a hunter who hurt him.
        public static int ResistFor(string damage, int mask)
        {
            // Picks in order: Ironhide against a slash or pierce hit if he lacks it, then
            // Shielded, then Hardy. It returns 0 once those are held. For example, a fire hit on a
            // mask with only Shielded returns Hardy.
            if ((damage == "slash" || damage == "pierce") && (mask & Bit(Ironhide)) == 0) return Ironhide;
            if ((mask & Bit(Shielded)) == 0) return Shielded;
            if ((mask & Bit(Hardy)) != 0) return 0;
            return Hardy;
        }

        // The mark a fire or a frost hit leaves in him.
        public static int ScarFor(string damage, int mask)
        {
            // Returns the matching scar trait only while he does not carry it yet, otherwise 0;
            // other damage kinds leave no scar.
            if (damage == "fire") return (mask & Bit(Burning)) != 0 ? 0 : Burning;
            if (damage == "frost") return (mask & Bit(Frostbound)) != 0 ? 0 : Frostbound;
            return 0;
        }

        public static readonly int[] ForWins = { Enraged, Hardy, Regenerating, Thorned, Vampiric };

        // The gift he takes for a win, by his seed and not at random.
        public static int ForWin(int mask, uint seed)
        {
            // ForWins order is kept, so the seed indexes the gifts he still lacks. Holding Enraged
            // and Hardy leaves Regenerating, Thorned and Vampiric, and seed 7 picks 7 % 3 = 1,
            // Thorned. The result is 0 when he has all five.
            List<int> wanting = ForWins.Where(t => (mask & Bit(t)) == 0).ToList();
            return wanting.Count == 0 ? 0 : wanting[(int)(seed % (uint)wanting.Count)];
        }
    }

    public sealed class Rival
    {
        public string Id = "";
        public string Prefab = "";
        public string Kind = "";
        public string Biome = "";
        public string Name = "";
        public string Epithet = "";
        public int Born = 1;
        public int Wins;
        // The part of Wins won from other rivals for rank, not from hunters.
        public int DuelWins;
        public int PlayerKills;
        public int Escapes;
        public int Traits;
        public bool Returned;
        public string Taunt = "";
        public string TauntLanguage = "";
        public string TauntFacts = "";
        public string LastWeapon = "";
        public bool Fallen;
        public string FellBy = "";
        public bool Gone;
        public bool Chief;

        public readonly Dictionary<string, int> Hate = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Languages = new Dictionary<string, string>(StringComparer.Ordinal);

        public long ZdoUser;
        public uint ZdoId;
        public int RoseDay;
        public int ChiefDay;
        public int FellDay;
        public int ReturnDay;

        // He grows by how he has done, never below the level he arrived at, and never past the given most.
        public int LevelUpTo(int most)
        {
            // A Born below 1 counts as 1, and each two deeds (wins plus hunter kills) add a level:
            // Born 1 with 3 wins and 2 kills gives 1 + 5 / 2 = 3. The cap limits earned levels
            // only, and the outer Max keeps Born even above most, so Born 4 with most 3 stays 4.
            int born = Math.Max(1, Born);
            int earned = born + (Wins + PlayerKills) / 2;
            return Math.Max(born, Math.Min(Math.Max(1, most), earned));
        }

        public int Level => LevelUpTo(3);

        // The power that steps the traits up.
        public int Power => Wins * 3 + PlayerKills * 5 + Escapes + RivalTraits.Count(Traits) * 2 + (Returned ? 3 : 0);

        // What his name reads as once he has done something worth a bard.
        public string FullName => Epithet.Length > 0 ? Name + " " + Epithet : Name;

        // What he remembers, the latest lines only.
        public readonly List<string> Memory = new List<string>();

        // The marks he carries.
        public readonly List<string> Scars = new List<string>();

        /// <summary>
        /// Remember drops lines from the front past this count, so index 0 is the oldest line kept.
        /// </summary>
        public const int MemoryMost = 8;

        public void Remember(string line)
        {
            // Blank lines are skipped, and the rest are stored trimmed.
            if (string.IsNullOrWhiteSpace(line)) return;
            Memory.Add(line.Trim());
            while (Memory.Count > MemoryMost) Memory.RemoveAt(0);
        }

        // Grows his hate of a hunter, and keeps the hunter's name and language.
        public void Hates(string playerKey, string playerName, string language, int amount)
        {
            if (string.IsNullOrEmpty(playerKey)) return;
            int has;
            // A hunter not yet hated starts from 0, and the sum is capped at 100. An empty name or
            // language keeps whatever was stored before.
            Hate.TryGetValue(playerKey, out has);
            Hate[playerKey] = Math.Min(100, has + amount);
            if (!string.IsNullOrEmpty(playerName)) Names[playerKey] = playerName;
            if (!string.IsNullOrEmpty(language)) Languages[playerKey] = language;
        }

        public string MostHated()
        {
            if (Hate.Count == 0) return "";
            // The highest hate comes first, and ties go to the key that sorts first ordinally, so
            // the result does not depend on dictionary order. The result is an empty string when
            // he hates no one.
            return Hate.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;
        }

        public string NameOf(string playerKey)
        {
            string name;
            // A null key is looked up as the empty string, and an unknown one reads as "the
            // hunter".
            return Names.TryGetValue(playerKey ?? "", out name) ? name : "the hunter";
        }

        public bool Alive => !Gone && !Fallen;
        public bool Dead => Fallen || (Gone && (FellDay > 0 || Memory.Any(m => m.StartsWith("I fell to ", StringComparison.Ordinal))));
    }

    // A piece of news about a rival, as a key and its arguments.
    public sealed class RivalNews
    {
        public string Key = "";
        public readonly List<string> Args = new List<string>();
        /// <summary>
        /// The params are added to Args in order, and a call with no arguments leaves Args empty.
        /// </summary>
        public RivalNews(string key, params string[] args)
        {
            Key = key;
            Args.AddRange(args);
        }
    }

    // What one fight was.
    public sealed class Fight
    {
        public string PlayerKey = "", PlayerName = "";
        public string Language = "English";
        public readonly Dictionary<string, float> Damage = new Dictionary<string, float>(StringComparer.Ordinal);
        public readonly List<string> Weapons = new List<string>();
        public float HealthLeft = 1f;
        public string Place = "";
        public int Day;

        public string Worst()
        {
            string weapon = "";
            float most = 0f;
            foreach (var hit in Damage)
            {
                // Only a strictly greater total replaces the pick, so on a tie the key met first
                // wins. The result is empty when there are no hits or none above 0.
                if (hit.Value > most) { most = hit.Value; weapon = hit.Key; }
            }
            return weapon;
        }
    }
}
