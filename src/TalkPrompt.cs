/*
 * Builds the text pages sent to the model. System assembles the full instruction page from a
 * Persona and an Awareness record. SummaryPrompt asks the model to rewrite what the speaker
 * remembers of a traveller, and RuleSummary produces that memory without the model. System writes
 * its sections in a fixed order: speaker, what is seen, facts, memory, rules, actions. It ends
 * with a JSON template whose say key comes first, which Replies.PartialSay depends on while a
 * reply streams. Tail, StandingWord and LanguageName turn raw values into bounded text or plain
 * words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Minds
{
    // WHAT IS SENT TO THE MODEL. Everything here is a PURE function: no file, no model, no game
    // call, so the whole of it is checked without the game running. The game layer only fills
    // the SEEN record and spends the answer.
    public static class TalkPrompt
    {
        /// <summary>
        /// The page only asks for this limit. Replies.Tidy cuts sentences only by its own
        /// mostSentences argument.
        /// </summary>
        public const int MostSentences = 3;

        /// <summary>
        /// maxWords appears only as text in the rules and is not checked here. Village, Clan and
        /// Habit are read with Length, so they must be non-null, as Personas.Make guarantees.
        /// </summary>
        public static string System(Persona persona, Awareness seen, string memory,
            string language, int maxWords)
        {
            StringBuilder s = new StringBuilder();
            string lang = LanguageName(language);

            // Who is speaking.
            s.Append("You are ").Append(persona.Name).Append(", ").Append(Article(persona.Role))
             .Append(' ').Append(persona.Role);
            if (persona.Village.Length > 0) s.Append(" of the village ").Append(persona.Village);
            if (persona.Clan.Length > 0) s.Append(", sworn to the ").Append(persona.Clan);
            s.Append(", in Valheim, the tenth world, where Odin sends fallen warriors to defeat the Forsaken.\n");
            s.Append(persona.Background).Append('\n');
            s.Append("Your voice is ").Append(persona.Voice).Append(". ");
            if (persona.Habit.Length > 0) s.Append("Your habit: ").Append(persona.Habit).Append(". ");
            s.Append("Keep this same voice in every reply.\n");
            // The test is on the role key, so a trader whose role resolved to haldor gets this
            // line, while a plain trader does not.
            if (Array.IndexOf(Personas.Vanilla, persona.Role) >= 0)
            {
                s.Append("Stay true to who you are in the old tales of this world. Do not invent a new past for yourself, new kin or new deeds of the Forsaken. You never change your prices or your wares.\n");
            }

            // What is on hand now, one piece per line; a line is added only when there is
            // something in it.
            s.Append("What you see now:\n");
            // Line writes nothing for a blank value. List fields are joined first, so an empty
            // list gives an empty string and its line is left out.
            Line(s, "the traveller you talk to", seen.PlayerName);
            Line(s, "land", seen.Biome);
            // The day is appended only when positive.
            Line(s, "time", seen.TimeOfDay + (seen.Day > 0
                ? ", day " + seen.Day.ToString(CultureInfo.InvariantCulture)
                : ""));
            Line(s, "season", seen.Season);
            Line(s, "weather", seen.Weather);
            Line(s, "danger near", seen.Raid);
            Line(s, "they hold", seen.Held);
            Line(s, "they wear", string.Join(", ", seen.Gear));
            Line(s, "great foes they helped fell", string.Join(", ", seen.Bosses));
            Line(s, "what they did to your village", string.Join("; ", seen.Deeds));
            // Only a chief learns the standing, and only as a word from StandingWord, never the
            // number.
            if (persona.Kind == NpcKind.Chief)
            {
                Line(s, "how your village sees them", StandingWord(seen.Standing));
            }
            Line(s, "your plan today", seen.Plan);
            Line(s, "people you love or hate", string.Join("; ", seen.Bonds));
            Line(s, "what your village has in store", seen.Stores);
            Line(s, "work your village offers", seen.Work);
            Line(s, "what you sell", seen.Sells);
            Line(s, "what they bought from you or sold you", string.Join("; ", seen.Ledger));
            Line(s, "their quests", string.Join("; ", seen.Quests));

            // The facts, for TODAY, newest first, one short line each.
            if (seen.Facts.Count > 0 || seen.Chronicle.Count > 0 || seen.Gossip.Count > 0)
            {
                // The header appears only when at least one of the three lists has entries, with
                // the day added when positive.
                s.Append("Facts you know, newest first. Each is true today");
                if (seen.Day > 0) s.Append(", day ").Append(seen.Day.ToString(CultureInfo.InvariantCulture));
                s.Append(":\n");
                foreach (string fact in seen.Facts) s.Append("- ").Append(fact.Trim()).Append('\n');
                // Chronicle lines read as in your village for a chief and as nearby for anyone
                // else, and gossip lines are marked as gossip.
                foreach (string fact in seen.Chronicle) s.Append("- ").Append(persona.Kind == NpcKind.Chief ? "in your village, " : "nearby, ").Append(fact.Trim()).Append('\n');
                foreach (string fact in seen.Gossip) s.Append("- gossip ").Append(fact.Trim()).Append('\n');
            }

            // What you remember of THIS traveller.
            if (!string.IsNullOrWhiteSpace(memory))
            {
                s.Append("What you remember of this traveller: ").Append(memory.Trim()).Append('\n');
            }

            s.Append("Rules:\n");
            s.Append("- Answer in ").Append(lang).Append(" only, in 1 to ")
             .Append(MostSentences.ToString(CultureInfo.InvariantCulture))
             .Append(" short sentences, at most ").Append(maxWords.ToString(CultureInfo.InvariantCulture))
             .Append(" words, like spoken words by a fire.\n");
            s.Append("- Speak only your own words as ").Append(persona.Name).Append(". No asterisks, no actions, no emotes, no stage directions, no quotes, no lists, no names before your words.\n");
            s.Append("- Sound like a Norse folk of the old days: plain, earthy, a little proud. Never use modern words like okay, cool, guys, money, game, quest, level, player or internet.\n");
            s.Append("- Only state facts from the lists above. If a thing is not listed, say you have not heard of it. Never make up who lives, who died, who leads or what happened. A rival marked DEAD is dead. Keep names as they are written.\n");
            s.Append("- You know nothing of other worlds, machines or games. Never say you are a program. Never use long dashes.\n");
            s.Append("- Bring up your news, plan or gossip only when it fits the talk.\n");

            // The actions this kind may choose, each with its meaning.
            s.Append("You may also choose one action:\n");
            // The list comes from TalkAction.For for this kind, the same list Replies.Check tests
            // a returned action against, so the page and the check agree.
            foreach (string action in TalkAction.For(persona.Kind))
            {
                s.Append("- ").Append(action).Append(": ").Append(TalkAction.Meaning(action)).Append('\n');
            }

            s.Append("Reply with JSON only, nothing else, with \"say\" first: {\"say\": \"your words in ")
             .Append(lang).Append("\", \"action\": \"none\", \"about\": \"\"}");
            return s.ToString();
        }

        // The shorter page that writes what will be remembered: the earlier memory, the
        // traveller's name and the talk.
        public static string SummaryPrompt(Persona persona, string playerName, string before,
            IList<Turn> lines)
        {
            StringBuilder s = new StringBuilder();
            s.Append("You are ").Append(persona.Name).Append(", ").Append(persona.Role)
             .Append(" in the tenth world. Write what you will remember about ").Append(playerName)
             .Append(" after this talk, in English, in at most 3 short sentences. Keep facts, promises, feelings and names. No dashes.\n");
            if (!string.IsNullOrWhiteSpace(before))
            {
                s.Append("What you remembered before: ").Append(before.Trim()).Append('\n');
            }

            s.Append("The talk:\n");
            foreach (Turn line in lines)
            {
                // Any turn whose Role is not exactly assistant is labelled with the player's name,
                // so every non-model turn counts as the traveller.
                s.Append(line.Role == "assistant" ? persona.Name : playerName)
                 .Append(": ").Append(line.Text).Append('\n');
            }

            return s.ToString();
        }

        // What is kept when the model writes none: the last thing the traveller said is
        // noted instead of leaving the slot as it was.
        public static string RuleSummary(string before, string playerName, IList<Turn> lines)
        {
            string last = "";
            // Walks back from the end and keeps the newest turn not from the assistant. With no
            // such turn nothing is added, and the earlier memory returns trimmed, or empty if
            // there was none.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (lines[i].Role != "assistant") { last = lines[i].Text; break; }
            }

            string added = last.Length > 0
                ? playerName + " last said: " + Service.Cut(last, 120)
                : "";
            // Tail holds the joined memory to 400 characters, so the oldest part falls away first
            // as lines accumulate.
            return Tail(string.IsNullOrWhiteSpace(before) ? added : before.Trim() + " " + added, 400);
        }

        // The end of the text, at most `most` characters, starting on a sentence where one
        // begins early enough, so the oldest part is what is lost.
        public static string Tail(string text, int most)
        {
            text = (text ?? "").Trim();
            if (text.Length <= most) return text;
            string end = text.Substring(text.Length - most);
            int beat = end.IndexOf(". ", StringComparison.Ordinal);
            // Worked example: with most 400 and a 500-character text, end is the last 400
            // characters. If its first ". " is at index 30, the result starts at 32 and holds 368
            // characters. If it is at 200 or later, the cut stays mid-sentence.
            return beat >= 0 && beat < most / 2 ? end.Substring(beat + 2) : end;
        }

        // How a village reads a traveller: the seen record carries the number, the page the
        // word, so the number is never read at the player.
        public static string StandingWord(int standing)
        {
            // Bands: -50 or less barred, -49 to -1 wary, 0 to 24 stranger, 25 to 59 welcome, 60
            // and up kin. The -50 edge matches Replies.Check for hostile and offer_work.
            if (standing <= -50) return "barred, an enemy";
            if (standing < 0) return "wary of them";
            if (standing < 25) return "a stranger";
            if (standing < 60) return "welcome";
            return "kin";
        }

        // The game's language names as they read in a sentence.
        public static string LanguageName(string language)
        {
            // Input is trimmed first, so null, blank and English all give English. An unlisted
            // name comes back with underscores as spaces, as Portuguese_European gives Portuguese
            // European.
            switch ((language ?? "").Trim())
            {
                case "Russian": return "Russian";
                case "Spanish": return "Spanish";
                case "Portuguese_Brazilian": return "Brazilian Portuguese";
                case "Italian": return "Italian";
                case "English":
                case "": return "English";
                default: return language.Replace('_', ' ');
            }
        }

        private static string Article(string word)
        {
            // Only the first letter counts: elder gives an, hugin gives a, and an empty word gives
            // a.
            return !string.IsNullOrEmpty(word) && "aeiou".IndexOf(char.ToLowerInvariant(word[0])) >= 0
                ? "an" : "a";
        }

        private static void Line(StringBuilder s, string what, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) s.Append("- ").Append(what).Append(": ").Append(value.Trim()).Append('\n');
        }
    }
}
