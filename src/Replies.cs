/*
 * Handles the model's raw reply on its way back to the game. Parse reads a finished reply from the
 * first JSON object in the text, or else keeps the raw text. PartialSay and Ready read the say
 * value of a reply still streaming and release only completed sentences. Tidy and Visible strip
 * what should not be spoken. Check narrows the chosen action to this kind's words and to what the
 * Grounds record backs. Pick maps the reply's about value onto one entry of a caller's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Minds
{
    // WHAT THE MODEL SENT BACK, in one place, checked apart from the game. One reply is the
    // whole of what a model sent back: what it says, and the action it is choosing. Parsing
    // covers a final reply whole and a reply still being written, and tidying only removes
    // the wrapping around the speech: names before the words, quotes, stage directions and
    // sentences past the limit.
    public static class Replies
    {
        // One reply, checked whole as it stands. The model is asked for a JSON object; its
        // speech, action and subject are read from it.
        public static Reply Parse(string text)
        {
            Reply reply = new Reply();
            Dictionary<string, object> result = Json.FirstObject(text);
            if (result != null)
            {
                // Speech comes from say, then reply, then text, the first non-empty one winning.
                // The action defaults to none and is lowered for Check. Parsed is set only when
                // JSON carried non-empty speech; the non-JSON path below leaves it untouched.
                reply.Say = Json.Text(result, "say", "");
                if (reply.Say.Length == 0) reply.Say = Json.Text(result, "reply", Json.Text(result, "text", ""));
                reply.Action = Json.Text(result, "action", "none").Trim().ToLowerInvariant();
                reply.About = Json.Text(result, "about", "").Trim();
                reply.Parsed = reply.Say.Length > 0;
                return reply;
            }

            // A reply that was not JSON keeps its speech, so a model that forgot the format
            // still gets heard instead of going silent.
            reply.Say = (text ?? "").Trim();
            return reply;
        }

        // THE SPEECH, TIDIED. Stage directions, quotes and a name in front of the words are
        // removed, modern words are made plain and the reply is cut to at most mostSentences
        // sentences. What the person said is kept.
        public static string Tidy(string say, string speaker, int mostSentences)
        {
            // Visible runs with closed true, so an unclosed asterisk or bracket loses only its
            // opening mark. Quotes, backticks, tabs and line breaks become spaces, and the loop
            // below folds runs of spaces to one.
            string line = Visible(say ?? "", true).Replace('“', ' ').Replace('”', ' ')
                .Replace('„', ' ').Replace('«', ' ').Replace('»', ' ').Replace('"', ' ')
                .Replace('`', ' ').Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            while (line.Contains("  "))
            {
                line = line.Replace("  ", " ");
            }

            line = line.Trim().Trim('\'', '-', ':', ' ');
            if (!string.IsNullOrEmpty(speaker))
            {
                // Each prefix is tried in turn with case ignored, and each can strip a leading
                // name once, so Haldor: Welcome becomes Welcome.
                foreach (string lead in new[] { speaker + ":", speaker + " :", speaker.ToUpperInvariant() + ":" })
                {
                    if (line.StartsWith(lead, StringComparison.OrdinalIgnoreCase))
                    {
                        line = line.Substring(lead.Length).Trim();
                    }
                }
            }

            line = Plainer(line);
            // A limit of zero or less cuts nothing. Otherwise sentences past the limit are
            // dropped, and the rest is joined with single spaces.
            if (mostSentences > 0)
            {
                List<string> sentences = RivalFacts.Split(line);
                if (sentences.Count > mostSentences)
                {
                    line = string.Join(" ", sentences.GetRange(0, mostSentences));
                }
            }

            return line.Trim();
        }

        // Modern words this mind does not say, replaced where they stand as whole words.
        private static readonly string[] Modern = { "okay", "ok", "cool", "guys" };

        private static string Plainer(string text)
        {
            foreach (string word in Modern)
            {
                int walk = 0;
                while (walk < text.Length)
                {
                    int at = text.IndexOf(word, walk, StringComparison.OrdinalIgnoreCase);
                    if (at < 0)
                    {
                        break;
                    }

                    // A match is replaced only when no letter touches either side, so cooler and
                    // book stay intact, while digits and punctuation count as boundaries. Okay,
                    // guys. becomes Aye, folk. Only the first letter's case carries over, so OK
                    // becomes Aye. The scan resumes after the inserted word.
                    int past = at + word.Length;
                    // On the word, not on the characters around it.
                    if ((at != 0 && char.IsLetter(text[at - 1])) || (past < text.Length && char.IsLetter(text[past])))
                    {
                        walk = past;
                        continue;
                    }

                    string plain = word == "guys" ? "folk" : "aye";
                    if (char.IsUpper(text[at]))
                    {
                        plain = char.ToUpperInvariant(plain[0]) + plain.Substring(1);
                    }

                    text = text.Substring(0, at) + plain + text.Substring(past);
                    walk = at + plain.Length;
                }
            }

            return text;
        }

        // What is SHOWN of a reply: nothing in brackets (a parenthetical, a square) and
        // nothing in asterisks (*sword to your side* *glances at you*). A pair with no close
        // is held back only while the reply is still arriving - a final one shows it, because
        // it is speech after all.
        public static string Visible(string text, bool closed)
        {
            StringBuilder kept = new StringBuilder(text.Length);
            int walk = 0;
            while (walk < text.Length)
            {
                // An asterisk pairs with the next asterisk, [ with ], ( with ), and an underscore
                // only at the start or after a space with the next underscore. A closed pair is
                // skipped whole, marks included, so Hello *waves* friend leaves two spaces between
                // the words.
                char mark = text[walk] == '*' ? '*' : text[walk] == '[' ? ']' : text[walk] == '(' ? ')'
                    : text[walk] == '_' && (walk == 0 || text[walk - 1] == ' ') ? '_' : '\0';
                if (mark == 0)
                {
                    kept.Append(text[walk++]);
                    continue;
                }

                int stop = text.IndexOf(mark, walk + 1);
                if (stop < 0)
                {
                    // While streaming, output stops at an unclosed opening, since its close may
                    // still arrive. On a final reply only that mark is dropped.
                    if (!closed) break;
                    walk++;
                    continue;
                }

                walk = stop + 1;
            }

            return kept.ToString();
        }

        // While the reply is still arriving there is no closing brace and nothing to parse:
        // "say" is written first, so whatever follows that opening quote is speech as it is
        // written. Stops before an escape that has not arrived, so no half-written sequence is
        // ever shown.
        public static string PartialSay(string raw, out bool closed)
        {
            closed = false;
            raw = raw ?? "";
            // If the say key, its colon or the opening quote has not arrived yet, this returns
            // empty with closed false.
            int key = raw.IndexOf("\"say\"", StringComparison.Ordinal);
            if (key < 0)
            {
                return "";
            }

            int colon = raw.IndexOf(':', key + 5);
            if (colon < 0)
            {
                return "";
            }

            int open = colon + 1;
            while (open < raw.Length && char.IsWhiteSpace(raw[open]))
            {
                open++;
            }

            if (open >= raw.Length || raw[open] != '"')
            {
                return "";
            }

            StringBuilder text = new StringBuilder();
            for (int walk = open + 1; walk < raw.Length; walk++)
            {
                char cut = raw[walk];
                if (cut == '"')
                {
                    // Only an unescaped quote ends the speech and sets closed. Running out of
                    // input first leaves it false.
                    closed = true;
                    break;
                }

                if (cut != '\\')
                {
                    text.Append(cut);
                    continue;
                }

                // A trailing backslash stops the read, so the escape completes on a later call
                // instead of showing half.
                if (walk + 1 >= raw.Length)
                {
                    break;
                }

                char escape = raw[++walk];
                switch (escape)
                {
                    // Line breaks and tabs are spaces.
                    case 'n':
                    case 't': text.Append(' '); continue;
                    case 'u':
                        if (walk + 4 >= raw.Length)
                        {
                            return text.ToString();
                        }

                        int code;
                        if (int.TryParse(raw.Substring(walk + 1, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code))
                        {
                            text.Append((char)code);
                        }

                        walk += 4;
                        continue;
                    // Any other escape appends the character after the backslash, so an escaped
                    // quote or backslash shows as itself.
                    default:
                        text.Append(escape);
                        continue;
                }
            }

            return text.ToString();
        }

        // The sentences complete enough to show. On a closed string every sentence is shown;
        // on an open one the last is shown only once it ends with a stop and a space follows.
        // Wording is never changed, only where the pauses are.
        public static List<string> Ready(string partialSay, bool closed)
        {
            string visible = Visible(partialSay ?? "", closed);
            List<string> lines = RivalFacts.Split(visible);
            // Only an open reply holds back its last piece. That piece is kept once it ends in a
            // full stop, exclamation or question mark and the visible text ends in whitespace,
            // showing the model has moved on. For example, an open text ending in Sit holds that
            // last sentence back.
            if (!closed && lines.Count > 0)
            {
                string last = lines[lines.Count - 1];
                char end = last[last.Length - 1];
                bool sentence = end == '.' || end == '!' || end == '?';
                if (!sentence || visible.Length == 0 || !char.IsWhiteSpace(visible[visible.Length - 1]))
                {
                    lines.RemoveAt(lines.Count - 1);
                }
            }

            return lines;
        }

        // THE ACTION, CHECKED AGAINST THE GROUND before anything is done with it. First it
        // must be one of this kind's words at all: a word that is not returns "none". Then a
        // word the ground does not back is refused. A context that says nothing keeps every
        // word it does not gate, so this only ever takes words away.
        public static string Check(string action, NpcKind kind, Grounds grounds)
        {
            action = (action ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(TalkAction.For(kind), action) < 0)
            {
                return "none";
            }

            // A null grounds becomes a fresh Grounds, so the gates read its default values.
            grounds = grounds ?? new Grounds();
            switch (action)
            {
                case "hostile":
                    // Hostile stands only on harm, an insult or standing of -50 or lower. Standing
                    // -20 with neither gives none here, yet refuse_trade below allows it, since it
                    // needs only standing under 0.
                    if (!grounds.Harmed && !grounds.Insulted && grounds.Standing > -50)
                    {
                        return "none";
                    }

                    break;
                case "refuse_trade":
                    // Trade is refusable only toward someone they have reason to close off to.
                    if (grounds.Harmed || grounds.Insulted || grounds.Standing < 0)
                    {
                        return action;
                    }

                    return "none";
                case "follow":
                    // Any action this kind may choose that is not named in the switch passes
                    // through unchanged.
                    return grounds.OwnsCompanion ? action : "none";
                case "offer_work":
                    // Work is offered only when there is work and the traveller is not barred.
                    return grounds.WorkOn && grounds.Standing > -50 ? action : "none";
            }

            return action;
        }

        // WHICH OF WHAT THE PAGE LISTED THE REPLY NAMED. Only a listed line ever comes back,
        // so nothing invented follows from a reply.
        public static string Pick(string about, IList<string> allowed, Func<string, string> shown)
        {
            // Both sides go through Squash, which lowercases and keeps only letters and digits, so
            // The Bronze Sword and bronze-sword compare equal. An about with no letters or digits,
            // or a null list, gives empty.
            string wanted = Squash(about);
            if (wanted.Length == 0 || allowed == null)
            {
                return "";
            }

            // The whole line, or the word of it that is shown.
            foreach (string one in allowed)
            {
                // The exact pass covers the whole list before any partial test, so a later exact
                // match beats an earlier partial one.
                string word = shown != null ? Squash(shown(one)) : "";
                if (Squash(one) == wanted || word == wanted)
                {
                    return one;
                }
            }

            // Then by containment, either way: a part rather than the whole name, or the
            // name with what came after it. Only on longer words, so a short one cannot
            // claim a reply that merely mentions it.
            foreach (string one in allowed)
            {
                string word = shown != null ? Squash(shown(one)) : "";
                string whole = Squash(one);
                // The first entry in list order wins. With Bronze Sword listed, sword matches
                // because bronzesword contains it. The bronze sword please matches because its
                // squashed form contains bronzesword, which passes the longer-than-3 test.
                if (whole.Contains(wanted)
                    || whole.Length > 3 && wanted.Contains(whole)
                    || word.Length > 2 && (word.Contains(wanted) || wanted.Contains(word)))
                {
                    return one;
                }
            }

            return "";
        }

        private static string Squash(string text)
        {
            StringBuilder word = new StringBuilder();
            string low = (text ?? "").ToLowerInvariant();
            for (int inner = 0; inner < low.Length; inner++)
            {
                char cut = low[inner];
                if (char.IsLetterOrDigit(cut))
                {
                    word.Append(cut);
                }
            }

            return word.ToString();
        }

    }
}
