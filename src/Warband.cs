/*
 * Turns fight outcomes into rival state changes and news, and builds the facts and prompt behind a
 * rival's taunt. Beat, Escaped, Slain and Return update one Rival's counters, memory, scars,
 * epithet and traits, and hand back RivalNews items keyed by the News constants. Settle and Duel
 * work on every rival of one biome and rank them through Order. Taunt picks a key and stores a
 * fingerprint of the rival's facts, and TauntStillTrue compares against it so a stored taunt is
 * reused only while those facts hold. All randomness comes from the seed passed in, so the same
 * seed gives the same result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MidgardPlus.Minds
{
    public static class Warband
    {
        /// <summary>
        /// The taunt keys TauntChoices can return across its two branches.
        /// </summary>
        public static readonly string[] TauntKeys = new[]
        {
            "minds_taunt_1", "minds_taunt_2", "minds_taunt_3", "minds_taunt_4", "minds_taunt_5",
            "minds_taunt_6", "minds_taunt_7", "minds_taunt_8", "minds_taunt_9", "minds_taunt_10",
            "minds_taunt_11"
        };

        /// <summary>
        /// Offered alone while Fought is false, so a rival never claims a past fight it has not
        /// had.
        /// </summary>
        public static readonly string[] FirstMeeting = new[] { "minds_taunt_8", "minds_taunt_9", "minds_taunt_10" };

        /// <summary>
        /// Keys of the RivalNews items; each item's argument array carries the names the message
        /// fills in.
        /// </summary>
        public const string NewsRise = "minds_rv_rise";
        public const string NewsChief = "minds_rv_chief";
        public const string NewsDuel = "minds_rv_duel";
        public const string NewsSlain = "minds_rv_slain";
        public const string NewsReturn = "minds_rv_return";
        public const string NewsWin = "minds_rv_win";

        /// <summary>"Deep North" from DeepNorth.</summary>
        public static string Land(string biome)
        {
            // Null or empty gives an empty string.
            if (string.IsNullOrEmpty(biome)) return "";
            var text = new StringBuilder();
            for (var index = 0; index < biome.Length; index++)
            {
                // A space goes in only where a capital follows a non-capital, so "BlackForest"
                // gives "Black Forest" while a run of capitals such as "AB" stays together.
                if (index > 0 && char.IsUpper(biome[index]) && !char.IsUpper(biome[index - 1])) text.Append(' ');
                text.Append(biome[index]);
            }
            return text.ToString();
        }

        /// <summary>True once a rival has beaten a hunter, killed, escaped, fallen or returned.</summary>
        public static bool Fought(Rival rival)
        {
            // Any one of these counts, and wins for rank do not. Return clears FellDay and FellBy
            // but sets Returned, so a rival that came back still counts as fought.
            return rival.Wins - rival.DuelWins + rival.PlayerKills + rival.Escapes > 0 || rival.FellDay > 0 || rival.Returned || (rival.FellBy ?? "").Length > 0;
        }

        /// <summary>True when this exact player killed this rival in their world, not when the sentence says it and nothing happened.</summary>
        public static bool KilledBy(Rival rival, string playerKey)
        {
            var who = rival.NameOf(playerKey);
            return rival.Returned && rival.Memory.Any(m => m == "I fell to " + who || m.StartsWith("I fell to " + who + ",", StringComparison.Ordinal));
        }

        /// <summary>What a rival can say about this player, as taunt keys.</summary>
        public static List<string> TauntChoices(Rival rival, string playerKey)
        {
            var keys = new List<string>();
            if (!Fought(rival))
            {
                keys.AddRange(FirstMeeting);
                return keys;
            }
            // Once fought, these three are always offered, so the list is never empty. Each
            // conditional key below is offered under the same test that adds a matching line in
            // TauntFactLines.
            keys.Add("minds_taunt_1");
            keys.Add("minds_taunt_3");
            keys.Add("minds_taunt_4");
            if ((rival.LastWeapon ?? "").Length > 0) keys.Add("minds_taunt_2");
            if (rival.Escapes > 0) keys.Add("minds_taunt_5");
            if (rival.Scars.Count > 0) keys.Add("minds_taunt_6");
            if (rival.PlayerKills > 0) keys.Add("minds_taunt_7");
            if (KilledBy(rival, playerKey)) keys.Add("minds_taunt_11");
            return keys;
        }

        /// <summary>The facts a taunt was written from, starting with the player it was written for.</summary>
        public static string FactsOf(Rival rival, string playerKey)
        {
            // A fingerprint of the facts a taunt may use. For player "p1" with 2 wins, 1 kill, 0
            // escapes, 1 scar, FellDay 0, not returned, not chief and weapon "Axe" it gives
            // "p1|w2k1e0s1f0r0c0|Axe". Only the number of scars is part of it, not their names.
            return playerKey + "|w" + rival.Wins + "k" + rival.PlayerKills + "e" + rival.Escapes +
                   "s" + rival.Scars.Count + "f" + rival.FellDay + "r" + (rival.Returned ? 1 : 0) + "c" + (rival.Chief ? 1 : 0) + "|" + rival.LastWeapon;
        }

        /// <summary>
        /// Plain sentences for the prompt. A zero count still produces an explicit "never" line, so
        /// the model is told what did not happen. Counts of 1 read "time." and anything else reads
        /// "times.".
        /// </summary>
        public static List<string> TauntFactLines(Rival rival, string playerKey)
        {
            var who = rival.NameOf(playerKey);
            var lines = new List<string>();
            if (!Fought(rival)) lines.Add("You have never fought " + who + ". You only heard of them. This is your first meeting.");
            lines.Add(rival.PlayerKills > 0 ? "You have killed a hunter " + rival.PlayerKills + (rival.PlayerKills == 1 ? " time." : " times.") : "You have never killed anyone.");
            lines.Add(rival.Escapes > 0 ? "You got away from a fight with a hunter " + rival.Escapes + (rival.Escapes == 1 ? " time." : " times.") : "You have never fled a fight.");
            lines.Add(rival.Scars.Count > 0 ? "Your scars: " + string.Join(", ", rival.Scars) + "." : "You have no scars.");
            if ((rival.LastWeapon ?? "").Length > 0) lines.Add("The last hunter you fought used " + rival.LastWeapon + ".");
            if (KilledBy(rival, playerKey)) lines.Add(who + " killed you once, and the grave did not keep you.");
            if (rival.Chief) lines.Add("You lead the warband of your land.");
            return lines;
        }

        public static string BiomeKey(string biome)
        {
            // A null biome falls back to meadows. "DeepNorth" gives "minds_biome_deepnorth".
            return "minds_biome_" + (biome ?? "meadows").ToLowerInvariant();
        }

        /// <summary>Whether this creature becomes somebody. Bosses do not; the chance doubles for a creature that killed the player.</summary>
        public static bool Rises(bool killedPlayer, bool isBoss, int chancePercent, uint seed)
        {
            if (isBoss || chancePercent <= 0) return false;
            // Example: base 30 with a kill gives 60, and seed 1234 leaves 34, which is below 60,
            // so the creature rises. A base of 70 with a kill caps at 100, and since seed % 100 is
            // always below 100 it always rises.
            var chance = Math.Min(100, killedPlayer ? chancePercent * 2 : chancePercent);
            return (seed % 100u) < (uint)chance;
        }

        /// <summary>The odds climb with every loss, up to ten times the base and never above 100.</summary>
        public static int ChanceAfter(int chancePercent, int losses)
        {
            if (chancePercent <= 0) return 0;
            // Losses are clamped to 0 through 9, so the multiplier runs from 1 to 10. Base 5 with
            // 3 losses gives 20, and with 20 losses gives 50. Base 15 with 9 losses would be 150
            // and is capped at 100. Negative losses count as none.
            return Math.Min(100, chancePercent * (1 + Math.Max(0, Math.Min(losses, 9))));
        }

        /// <summary>
        /// Sets only the identity fields and lets RivalNames name the rival from the seed. Every
        /// other field keeps its Rival default.
        /// </summary>
        public static Rival Make(string id, string prefab, string kind, string biome, uint seed)
        {
            var rival = new Rival { Id = id, Prefab = prefab, Kind = kind, Biome = biome };
            RivalNames.Name(rival, seed);
            return rival;
        }

        public static string Line(Fight fight, string how)
        {
            var text = new StringBuilder();
            text.Append("day ").Append(fight.Day.ToString(CultureInfo.InvariantCulture)).Append(": ").Append(fight.PlayerName);
            var worst = fight.Worst();
            if (fight.Weapons.Count > 0) text.Append(" fought me with ").Append(string.Join(" and ", fight.Weapons.Take(2)));
            else text.Append(" fought me");
            if (worst.Length > 0) text.Append(", hurting me most with ").Append(worst);
            if (fight.Place.Length > 0) text.Append(" in the ").Append(Land(fight.Place));
            text.Append(", and ").Append(how);
            return text.ToString();
        }

        public static List<RivalNews> Beat(Rival rival, Fight fight, bool killed, uint seed)
        {
            var news = new List<RivalNews>();
            rival.Wins++;
            if (killed) rival.PlayerKills++;
            // A kill adds 30 to the grudge and a win without a kill adds 15.
            rival.Hates(fight.PlayerKey, fight.PlayerName, fight.Language, killed ? 30 : 15);
            rival.Remember(Line(fight, killed ? "I killed them" : "they ran from me"));
            // A fight with no weapons keeps the previous LastWeapon.
            rival.LastWeapon = fight.Weapons.Count > 0 ? fight.Weapons[0] : rival.LastWeapon;
            // The win trait is added before any scar trait, and AddTrait stops adding at four
            // traits, so a full rival gains neither.
            AddTrait(rival, RivalTraits.ForWin(rival.Traits, seed));
            Scar(rival, fight);
            news.Add(new RivalNews(NewsWin, new[] { rival.FullName, fight.PlayerName }));
            return news;
        }

        public static List<RivalNews> Escaped(Rival rival, Fight fight)
        {
            var news = new List<RivalNews>();
            rival.Escapes++;
            rival.Hates(fight.PlayerKey, fight.PlayerName, fight.Language, 20);
            // Below 35 percent health left, the escape counts as a narrow one.
            var hurt = fight.HealthLeft < 0.35f;
            rival.Remember(Line(fight, hurt ? "I fled with little blood left" : "I got away"));
            rival.LastWeapon = fight.Weapons.Count > 0 ? fight.Weapons[0] : rival.LastWeapon;
            if (hurt)
            {
                AddTrait(rival, RivalTraits.ResistFor(fight.Worst(), rival.Traits));
                // A "fled" scar is added at most once. It is skipped when the worst damage is fire
                // or frost, because Scar below gives those their own scar and epithet.
                if (!rival.Scars.Contains("fled") && fight.Worst() != "fire" && fight.Worst() != "frost")
                {
                    rival.Scars.Add("fled");
                    rival.Epithet = RivalNames.ScarEpithet("fled", false);
                }
            }
            Scar(rival, fight);
            // No news is added, so an escape always returns an empty list.
            return news;
        }

        static void Scar(Rival rival, Fight fight)
        {
            var worst = fight.Worst();
            // Only fire and frost leave scars. A repeat is added to the list again, and the again
            // flag lets ScarEpithet tell a second burn from the first.
            if (worst != "fire" && worst != "frost") return;
            var again = rival.Scars.Contains(worst);
            rival.Scars.Add(worst);
            rival.Epithet = RivalNames.ScarEpithet(worst, again);
            AddTrait(rival, RivalTraits.ScarFor(worst, rival.Traits));
        }

        public static void AddTrait(Rival rival, int trait)
        {
            // Ignores non-positive trait numbers and stops once four traits are set. ORing in a
            // bit that is already set leaves Traits unchanged.
            if (trait <= 0 || RivalTraits.Count(rival.Traits) >= 4) return;
            rival.Traits |= RivalTraits.Bit(trait);
        }

        public static List<RivalNews> Slain(Rival rival, string byName, bool revenge, int day = 0)
        {
            var news = new List<RivalNews>();
            news.Add(new RivalNews(NewsSlain, new[] { rival.FullName, byName }));
            // Zeroing ZdoUser and ZdoId drops the rival's link to the creature it was tied to.
            rival.ZdoUser = 0;
            rival.ZdoId = 0;
            // Clamped to at least 1, so Fought still sees the fall when day is 0.
            rival.FellDay = Math.Max(1, day);
            rival.FellBy = byName ?? "";
            rival.Chief = false;
            // Only a revenge kill of a rival that has never returned leaves it Fallen and able to
            // Return. Any other death marks it Gone, so a rival can return at most once.
            if (revenge && !rival.Returned) rival.Fallen = true;
            else rival.Gone = true;
            // Written after the flags are set, so the grave suffix appears only for a Fallen
            // rival. KilledBy accepts both forms.
            rival.Remember("I fell to " + byName + (rival.Fallen ? ", but the grave did not keep me" : ""));
            return news;
        }

        public static RivalNews Return(Rival rival, uint seed, int day = 0)
        {
            // Clearing FellDay and FellBy while setting Returned keeps Fought true and makes
            // KilledBy look at the memory Slain wrote.
            rival.Fallen = false;
            rival.Returned = true;
            rival.FellDay = 0;
            rival.FellBy = "";
            rival.ReturnDay = Math.Max(1, day);
            rival.Scars.Add("returned");
            rival.Epithet = RivalNames.ScarEpithet("returned", false);
            AddTrait(rival, RivalTraits.ForWin(rival.Traits, seed));
            return new RivalNews(NewsReturn, new[] { rival.FullName });
        }

        /// <summary>Who leads out of a band, by its own standing - power first, then by id.</summary>
        public static List<Rival> Order(IEnumerable<Rival> band)
        {
            // Gone rivals are left out and Fallen ones stay in. Equal Power is broken by ordinal
            // Id, so the order does not depend on the input order.
            return band.Where(r => !r.Gone).OrderByDescending(r => r.Power).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>The strongest who still stand keep their place in the land, the rest are gone, and the first of them who has not fallen is chief.</summary>
        public static List<RivalNews> Settle(List<Rival> all, string biome, int most, int day = 0)
        {
            var news = new List<RivalNews>();
            var band = Order(all.Where(r => r.Biome == biome));
            // A cap below 1 counts as 1. Everyone ranked past the cap is marked Gone. Example:
            // with most 3 and a band ranked A, B, C, D, E, rivals D and E are gone.
            for (var index = Math.Max(1, most); index < band.Count; index++) band[index].Gone = true;
            band = band.Take(Math.Max(1, most)).ToList();
            // If A in that example is Fallen, B leads. If every kept rival is Fallen, leader is
            // null and no one in the land stays chief.
            var leader = band.FirstOrDefault(r => !r.Fallen);
            foreach (var rival in all.Where(r => r.Biome == biome))
            {
                var before = rival.Chief;
                rival.Chief = ReferenceEquals(rival, leader);
                // News is made only when a rival becomes chief, not when a chief loses the place.
                if (rival.Chief && !before)
                {
                    rival.ChiefDay = Math.Max(1, day);
                    news.Add(new RivalNews(NewsChief, new[] { rival.FullName, BiomeKey(biome) }));
                }
            }
            return news;
        }

        /// <summary>Two of the same land fight for rank now and then; the winner says so.</summary>
        public static RivalNews Duel(List<Rival> all, string biome, uint seed)
        {
            // Fallen and Gone rivals are left out, and with fewer than two rivals there is no duel
            // and null is returned.
            var band = Order(all.Where(r => r.Biome == biome && !r.Fallen));
            if (band.Count < 2) return null;
            // Picks two neighbours in rank. Example: with four rivals and seed 10, 10 % 3 is 1, so
            // first is 2 and band[1] fights band[2].
            var first = 1 + (int)(seed % (uint)(band.Count - 1));
            var high = band[first - 1];
            var low = band[first];
            // The bonus is 0 to 5. The lower rival wins only if its Power plus the bonus beats the
            // higher one's Power by more than 3, so at equal Power it needs a bonus of 4 or 5.
            var bonus = (int)((seed >> 8) % 6u);
            var upset = low.Power + bonus > high.Power + 3;
            var winner = upset ? low : high;
            var loser = upset ? high : low;
            winner.Wins++;
            winner.DuelWins++;
            winner.Remember("I beat " + loser.FullName + " for rank");
            loser.Remember("I lost to " + winner.FullName + " for rank");
            return new RivalNews(NewsDuel, new[] { winner.FullName, loser.FullName });
        }

        /// <summary>A taunt key with its arguments. LastWeapon and Biome are baked in so news keeps nothing but keys.</summary>
        public static RivalNews Taunt(Rival rival, string playerKey, uint seed)
        {
            var who = rival.NameOf(playerKey);
            var choices = TauntChoices(rival, playerKey);
            // Choices always has at least three keys, so the modulo never divides by zero.
            var key = choices[(int)(seed % (uint)choices.Count)];
            // The fingerprint is stored when the key is chosen, so TauntStillTrue can later tell
            // whether any fact behind it has changed.
            rival.TauntFacts = FactsOf(rival, playerKey);
            return new RivalNews(key, new[] { who, rival.FullName, rival.LastWeapon ?? "", BiomeKey(rival.Biome) });
        }

        /// <summary>A stored taunt is spoken again only if nothing it was written from has changed.</summary>
        public static bool TauntStillTrue(Rival rival, string playerKey, string language)
        {
            // Needs a stored taunt, the same language, and a fingerprint equal to the current one.
            return rival.Taunt.Length > 0 && rival.TauntLanguage == language && rival.TauntFacts == FactsOf(rival, playerKey);
        }

        /// <summary>The prompt for a rival's taunt. Everything it may claim is listed; the rest is forbidden, and the taunt is written in the player's own language.</summary>
        public static string TauntPrompt(Rival rival, string creature, string playerName, string language, string playerKey = "")
        {
            var text = new StringBuilder();
            text.Append("You are ").Append(rival.FullName).Append(", a ").Append(creature).Append(" of the ").Append(Land(rival.Biome)).Append(" in Valheim, the tenth world. You are a monster with a grudge, not a person of any village.\n");
            text.Append("What you remember of your fights:\n");
            // Memories are listed as background, but the next section names the fact lines as the
            // only claims allowed.
            foreach (var memory in rival.Memory) text.Append("- ").Append(memory).Append('\n');
            text.Append("The facts, and the only things you may claim:\n");
            foreach (var fact in TauntFactLines(rival, playerKey)) text.Append("- ").Append(fact).Append('\n');
            text.Append("Use only the listed facts. Never say ").Append(playerName).Append(" ran, that you killed them, that they scarred you or that you met before unless a fact above says so.\n");
            text.Append("Write one short taunt you shout at ").Append(playerName).Append(" before you fight again, in ").Append(TalkPrompt.LanguageName(language)).Append(", at most 18 words, grim and fitting for a beast of the tenth world. Mention one thing you remember. No dashes, no quotes, words only.");
            return text.ToString();
        }

        /// <summary>One line about a rival: who it hunts, or where it roams.</summary>
        public static string Gossip(Rival rival, string creature)
        {
            var hater = rival.MostHated();
            if (hater.Length == 0) return "a " + creature + " called " + rival.FullName + " roams the " + Land(rival.Biome);
            // With no grudge the line tells where the rival roams. Otherwise the wording depends
            // on whether the rival has ever escaped, not on fights with this one player.
            return "a " + creature + " called " + rival.FullName + " hunts " + rival.NameOf(hater) + (rival.Escapes > 0 ? ", who wounded it" : ", who it beat before");
        }
    }
}
