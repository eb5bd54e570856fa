/*
 * Keeps generated speech in line with the known state of named enemies. Line and Lines turn each
 * rival into a plain fact sentence, followed by a summary of the living chief of each land, for
 * the model to read. Spoken, Drop and Fine cut a reply into sentences with Split and run each one
 * through Wrong. Wrong looks for a rival named through Named and Names, alongside death, life and
 * leadership cues. A rival named alone in one sentence is carried into the next, so a following
 * sentence that only uses a pronoun is still judged against that rival. Sift is blunter and drops
 * any line that names a rival at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// What is true about the named enemies, written where the villagers can read it.
    /// </summary>
    public static class RivalFacts
    {
        /// <summary>One enemy of the realm, set out for a villager: dead or alive, which side, and who.</summary>
        public static string Line(Rival rival)
        {
            var line = new System.Text.StringBuilder();
            line.Append(rival.FullName);
            if (rival.Kind.Length > 0) line.Append(", a ").Append(rival.Kind);
            if (rival.Biome.Length > 0) line.Append(" of the ").Append(Warband.Land(rival.Biome));
            // A dead rival ends the line here, so nothing about chiefdom, a return or hunting is
            // added for it. For example, one slain on day 12 ends with ": DEAD, slain by ... on
            // day 12. It leads nothing and hunts no one now."
            if (rival.Dead)
            {
                line.Append(": DEAD");
                if (rival.FellBy.Length > 0) line.Append(", slain by ").Append(rival.FellBy);
                if (rival.FellDay > 0) line.Append(" on day ").Append(rival.FellDay.ToString(CultureInfo.InvariantCulture));
                line.Append(". It leads nothing and hunts no one now.");
                return line.ToString();
            }
            line.Append(": ALIVE");
            if (rival.Chief)
            {
                line.Append(", war chief of the ").Append(Warband.Land(rival.Biome));
                if (rival.ChiefDay > 0)
                    line.Append(" since day ").Append(rival.ChiefDay.ToString(CultureInfo.InvariantCulture));
            }
            else line.Append(", not a chief");
            // Only one of the return day and the known-since day is written, and a return wins
            // when its day is set.
            if (rival.Returned && rival.ReturnDay > 0)
            {
                line.Append(", came back from the grave on day ")
                    .Append(rival.ReturnDay.ToString(CultureInfo.InvariantCulture));
            }
            else if (rival.RoseDay > 0)
            {
                line.Append(", known since day ").Append(rival.RoseDay.ToString(CultureInfo.InvariantCulture));
            }
            // Whatever MostHated gives is written through NameOf, and an empty value adds nothing.
            string hunts = rival.MostHated();
            if (hunts.Length > 0) line.Append(", hunts ").Append(rival.NameOf(hunts));
            line.Append('.');
            return line.ToString();
        }

        /// <summary>
        /// One line for each of the latest rivals, then who leads the warband of each land.
        /// </summary>
        /// <remarks>
        /// Rivals are ordered by their latest day, then by id, so equal days always give the same order.
        /// </remarks>
        public static System.Collections.Generic.List<string> Lines(IEnumerable<Rival> all, int most)
        {
            var lines = new System.Collections.Generic.List<string>();
            // Nameless rivals are dropped, and so are living rivals marked Gone. Dead rivals stay
            // even when gone, so their deaths are still reported. The order is newest first by
            // Latest, with ordinal id order breaking ties.
            List<Rival> known = (all ?? Enumerable.Empty<Rival>()).Where((Rival r) =>
                r != null && r.Name.Length > 0 && (r.Dead || !(r.Gone))).OrderByDescending(Latest)
                .ThenBy((Rival r) => r.Id, StringComparer.Ordinal).ToList();
            // A negative most counts as zero, which leaves only the chief lines.
            foreach (Rival rival in known.Take(Math.Max(0, most)))
                lines.Add(Line(rival));
            // Chief lines cover the land of every known rival, not only the ones kept by most, in
            // ordinal order of the biome text.
            foreach (string biome in known.Select((Rival r) => r.Biome).Where(
                (string b) => b.Length > 0).Distinct().OrderBy((string b) => b, StringComparer.Ordinal))
            {
                // Because known is sorted newest first, the most recent living chief of a land is
                // the one named.
                Rival chief = known.FirstOrDefault(
                    (Rival r) => r.Biome == biome && r.Chief && !r.Dead && !r.Gone);
                lines.Add("Who leads the warband of the " + Warband.Land(biome) + " now: "
                    + (chief != null ? chief.FullName : "nobody, it has no living chief") + ".");
            }
            return lines;
        }

        private static int Latest(Rival rival)
        {
            // Takes the latest of the four days. For example, fell 0, rose 5, chief 9 and returned
            // 0 gives 9, so an unset day of 0 never beats a positive one.
            return Math.Max(Math.Max(rival.FellDay, rival.RoseDay),
                Math.Max(rival.ChiefDay, rival.ReturnDay));
        }

        /// <summary>
        /// The lines that came back from the model, with every one that names a rival cut out.
        /// </summary>
        public static System.Collections.Generic.List<string> Sift(
            IEnumerable<string> gossip, IEnumerable<Rival> all)
        {
            var known = (all ?? Enumerable.Empty<Rival>()).Where((Rival r) => r != null && r.Name.Length > 0).ToList();
            var kept = new System.Collections.Generic.List<string>();
            foreach (string line in gossip ?? Enumerable.Empty<string>())
            {
                // Any whole-word mention of any named rival drops the line, whatever the line says
                // about them.
                if (known.Any((Rival r) => Names(line, r.Name))) continue;
                kept.Add(line);
            }
            return kept;
        }

        /// <summary>The full name of the first rival a speech gets wrong, or nothing.</summary>
        public static string Spoken(string say, IEnumerable<Rival> all)
        {
            List<Rival> known = Known(all);
            // With no known rivals or a blank reply, nothing can be wrong.
            if (known.Count == 0 || string.IsNullOrWhiteSpace(say)) return "";
            // carried holds the rival named alone in the previous sentence, so a pronoun sentence
            // is checked against that rival.
            Rival carried = null;
            foreach (string sentence in Split(say))
            {
                // Only the first wrong sentence is reported, and the sentences after it are not
                // checked.
                string truth = Wrong(sentence, known, ref carried);
                if (truth.Length > 0) return truth;
            }
            return "";
        }

        /// <summary>The words that were spoken, one sentence at a time, with every wrong one left out.</summary>
        public static string Drop(string say, IEnumerable<Rival> all)
        {
            List<Rival> known = Known(all);
            var kept = new System.Collections.Generic.List<string>();
            Rival carried = null;
            // Every sentence passes through Wrong, dropped ones included, so the pronoun context
            // follows the whole reply and not just the kept part.
            foreach (string sentence in Split(say))
                if (Wrong(sentence, known, ref carried).Length == 0) kept.Add(sentence);
            // Kept sentences are rejoined with one space, so a reply in which every sentence is
            // wrong gives an empty string.
            return string.Join(" ", kept).Trim();
        }

        private static List<Rival> Known(IEnumerable<Rival> all)
        {
            return (all ?? Enumerable.Empty<Rival>()).Where((Rival r) => r != null && r.Name.Length > 0).ToList();
        }

        /// <summary>
        /// Cue matches these only at the start of a word, so "kill" also hits "killed" and
        /// "killer". Entries that end in a space also need a space after them.
        /// </summary>
        private static readonly string[] DeathCues = { "dead", "died", "dies", "slain", "slew", "fell", "fallen",
            "killed", "kill", "grave", "perish", "no more", "bones", "corpse", "gone", "defeated", "felled",
            "rot", "buried", "мёртв", "мертв", "убит", "убил", "пал ", "пала ", "павш", "погиб", "сгинул",
            "умер", "могил", "сразил", "повержен", "muert", "cayó", "caído", "caida", "caída", "abatid",
            "matado", "mató", "tumba", "pereci", "mort", "caiu", "matou", "túmulo", "sepult", "cadut",
            "uccis", "abbattut", "tomba", "perit" };
        /// <summary>
        /// A life cue flags a dead rival spoken of as acting. The lead cues below overlap these
        /// heavily and flag a living non-chief spoken of as leading.
        /// </summary>
        private static readonly string[] AliveCues = { "lead", "chief", "rules", "commands", "hunts", "hunting",
            "roams", "prowls", "stalks", "alive", "lives", "waits", "gathers", "grows", "ведёт", "ведет",
            "вожак", "вожд", "главар", "правит", "командует", "охотится", "бродит", "рыщет", "жив",
            "lidera", "jefe", "caudillo", "manda", "caza", "acecha", "vaga", "vivo", "viva", "chefe",
            "comanda", "caça", "ronda", "espreita", "guida", "capo", "caccia", "vivo" };
        private static readonly string[] LeadCues = { "lead", "chief", "rules", "commands", "ведёт", "ведет",
            "вожак", "вожд", "главар", "правит", "командует", "lidera", "jefe", "caudillo", "manda", "chefe",
            "comanda", "guida", "capo", "comandante" };
        /// <summary>
        /// Pronouns are matched as whole words by Word, unlike cues, so "he" does not hit "help" or
        /// "the".
        /// </summary>
        private static readonly string[] Pronouns = { "he", "she", "it", "his", "her", "him", "он", "она", "оно",
            "его", "её", "él", "ella", "ele", "ela", "lui", "lei", "egli" };

        /// <summary>Whether a sentence is allowed to be spoken, checked the way the game speaks.</summary>
        /// <remarks>
        /// The sentences said before are read first, so that a sentence which only says
        /// what happened to "him" or "her" is still judged against the rival last named alone.
        /// </remarks>
        public static bool Fine(string sentence, string before, IEnumerable<Rival> all)
        {
            List<Rival> known = Known(all);
            Rival carried = null;
            // Earlier sentences are replayed only to set carried, and their own verdicts are
            // thrown away.
            foreach (string said in Split(before)) Wrong(said, known, ref carried);
            return Wrong(sentence, known, ref carried).Length == 0;
        }

        /// <summary>A caution for the model about a rival it spoke of wrongly.</summary>
        public static string Warning(string fullName)
        {
            return "Careful: " + fullName + " is dead or does not lead. Never speak of " + fullName
                + " as alive, hunting or leading. Use only the facts you were given.";
        }

        private static string Wrong(string sentence, List<Rival> known, ref Rival carried)
        {
            // Cues are matched against a lowercased copy, while names are matched
            // case-insensitively on the original text. Any death cue in the sentence excuses every
            // rival named in it.
            string low = sentence.ToLowerInvariant();
            bool dying = Cue(low, DeathCues);
            Rival named = null;
            int naming = 0;
            foreach (Rival rival in known)
            {
                Rival match = Named(sentence, rival, known);
                if (match == null) continue;
                // naming ends up as the number of distinct rivals named in the sentence, while
                // named keeps the first of them.
                if (named == null || !ReferenceEquals(named, match)) naming++;
                named = named ?? match;
                // A dead rival named with a life cue and no death cue is wrong. "Skarn leads the
                // trolls." flags a dead Skarn, but "Skarn fell, no longer leading." does not,
                // because "fell" is a death cue.
                if (match.Dead && !dying && Cue(low, AliveCues)) { carried = null; return match.FullName; }
                // A living rival who is not chief is wrong only when a lead cue appears from the
                // name onward. Dead rivals and chiefs are never caught by this rule.
                if (!(match.Dead || match.Chief) && !dying && Cue(low, LeadCues)
                    && Leader(low, match)) { carried = null; return match.FullName; }
            }
            // With no rival named, the carried rival is used once and then cleared. In "Skarn was
            // slain. He still hunts." the first sentence carries Skarn, and the second flags a
            // dead Skarn through "he" and "hunts".
            if (named == null)
            {
                Rival said = carried;
                carried = null;
                if (said != null && said.Dead && !dying && Word(low, Pronouns) && Cue(low, AliveCues))
                    return said.FullName;
                return "";
            }
            // Only a sentence naming exactly one rival passes that rival on; naming two or more
            // leaves the next pronoun unresolved.
            carried = naming == 1 ? named : null;
            return "";
        }

        private static bool Word(string low, string[] words)
        {
            foreach (string word in words)
            {
                for (int at = low.IndexOf(word, StringComparison.Ordinal); at >= 0;
                     at = low.IndexOf(word, at + 1, StringComparison.Ordinal))
                {
                    int end = at + word.Length;
                    // A hit inside a longer word is skipped, and the search goes on from the next
                    // position.
                    if (at != 0 && char.IsLetter(low[at - 1])) continue;
                    if (end < low.Length && char.IsLetter(low[end])) continue;
                    return true;
                }
            }
            return false;
        }

        private static bool Leader(string low, Rival rival)
        {
            // Lead cues are looked for only from the name onward, so "The chief fears Skarn, who
            // hunts." does not make Skarn a leader. If the lowercased name is not found at all,
            // the sentence counts as leading.
            int at = low.IndexOf(rival.Name.ToLowerInvariant(), StringComparison.Ordinal);
            if (at < 0) return true;
            return Cue(low.Substring(at), LeadCues);
        }

        /// <summary>
        /// Who is named here, and whether the name was spelled as that being means it.
        /// </summary>
        /// <remarks>
        /// A name shared by several rivals is pinned on one by its epithet, or on the first
        /// of them when all of them stand alike on being dead and being chief.
        /// </remarks>
        private static Rival Named(string sentence, Rival rival, List<Rival> known)
        {
            if (!Names(sentence, rival.Name)) return null;
            var sharing = known.Where((Rival r) => string.Equals(
                r.Name, rival.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (sharing.Count <= 1) return rival;
            if (rival.Epithet.Length > 0 && sentence.IndexOf(rival.Epithet,
                StringComparison.OrdinalIgnoreCase) >= 0) return rival;
            // When the sharers differ on Dead or Chief and no epithet settles it, the mention is
            // left unassigned, so no rule fires on a guess. When they agree, the dead and chief
            // checks give the same verdict whichever rival was meant.
            if (!sharing.All((Rival r) => r.Dead == rival.Dead && r.Chief == rival.Chief)
                || !ReferenceEquals(sharing[0], rival)) return null;
            return rival;
        }

        /// <summary>Whether a name stands as a word on its own, not inside a longer one.</summary>
        public static bool Names(string text, string name)
        {
            // A letter on either side disqualifies a hit, but digits and punctuation do not.
            // "Skarnson" does not name Skarn, while "Skarn's" and "Skarn2" do.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name)) return false;
            for (int at = text.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                 at >= 0; at = text.IndexOf(name, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                bool before = at == 0 || !char.IsLetter(text[at - 1]);
                int end = at + name.Length;
                bool after = end >= text.Length || !char.IsLetter(text[end]);
                if (before && after) return true;
            }
            return false;
        }

        private static bool Cue(string low, string[] cues)
        {
            foreach (string cue in cues)
            {
                // Unlike Word, only the left edge is checked, so a cue also matches as the start
                // of a longer word.
                for (int at = low.IndexOf(cue, StringComparison.Ordinal); at >= 0;
                     at = low.IndexOf(cue, at + 1, StringComparison.Ordinal))
                    if (at == 0 || !char.IsLetter(low[at - 1])) return true;
            }
            return false;
        }

        /// <summary>A text cut into its sentences, each ending at '.', '!' or '?' before a space or the end.</summary>
        public static System.Collections.Generic.List<string> Split(string text)
        {
            var sentences = new System.Collections.Generic.List<string>();
            var current = new System.Text.StringBuilder();
            string said = (text ?? "").Trim();
            for (int i = 0; i < said.Length; i++)
            {
                char c = said[i];
                current.Append(c);
                // A mark ends a sentence only before whitespace or the end of the text. So "3.5"
                // stays whole, and "Wait... now" splits once, after the last dot.
                if ((c == '.' || c == '!' || c == '?') && (i + 1 >= said.Length || char.IsWhiteSpace(said[i + 1])))
                {
                    string done = current.ToString().Trim();
                    if (done.Length > 0) sentences.Add(done);
                    current.Length = 0;
                }
            }
            string rest = current.ToString().Trim();
            // Trailing text with no closing mark is kept as its own sentence, and null or blank
            // input gives an empty list.
            if (rest.Length > 0) sentences.Add(rest);
            return sentences;
        }
    }
}
