/*
 * Holds what each talking character remembers and the gossip shared between villages, and converts
 * both to and from the map shapes that Json reads and writes. NpcRecord keeps one PlayerNote per
 * player key, created on demand by Of; each note caps its recent turns and its ledger at eight
 * entries, dropping the oldest first. RumourMill keeps a pool of at most forty lines and serves
 * other villages' fresh lines newest first. Keys turns arbitrary labels into bounded file-name
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// What is known of one player.
    /// <para>
    /// A rolling summary, and the last turns verbatim.  Every field is read with a fallback, so a
    /// record written by an older build keeps loading in the next one.
    /// </para>
    /// </summary>
    public sealed class PlayerNote
    {
        public string Name = "";

        /// <summary>What is remembered of this player, in one paragraph.</summary>
        public string Summary = "";

        public readonly List<Turn> Recent = new List<Turn>();

        /// <summary>
        /// What this player has done to the world, newest last, as short plain lines.</summary>
        public readonly List<string> Ledger = new List<string>();

        public int Talks;

        /// <summary>Recent turns not yet carried into <see cref="Summary"/>.</summary>
        public int Unsummed;
        public double LastAt;

        /// <summary>
        /// Caps for Recent and Ledger; Add and Deal trim by removing from the front, so the newest
        /// entries survive.
        /// </summary>
        public const int RecentMost = 8;
        public const int LedgerMost = 8;

        public void Deal(string line)
        {
            // Blank lines are dropped rather than stored, and kept lines are trimmed.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Ledger.Add(line.Trim());

            // E.g. a ninth line removes the first, leaving the newest eight.
            while (Ledger.Count > LedgerMost)
            {
                Ledger.RemoveAt(0);
            }
        }

        public void Add(string role, string text)
        {
            Recent.Add(new Turn(role, text));

            while (Recent.Count > RecentMost)
            {
                Recent.RemoveAt(0);
            }

            // Unsummed has no cap of its own and can grow past RecentMost; a count above it means
            // some counted turns have already left Recent.
            if (role != "assistant")
            {
                Unsummed++; // only what the player said counts, never what the voice answered
            }
        }
    }

    /// <summary>Everything one NPC remembers.</summary>
    public sealed class NpcRecord
    {
        public string Key = "";
        public string Name = "";
        public NpcKind Kind;
        public string Role = "";

        public string Village = "";
        public readonly Dictionary<string, PlayerNote> Players = new Dictionary<string, PlayerNote>(StringComparer.Ordinal);

        public PlayerNote Of(string player, string name)
        {
            // A null player is filed under the empty key, so it shares one note with the empty
            // string.
            if (!Players.TryGetValue(player ?? "", out PlayerNote note))
            {
                note = new PlayerNote();
                Players[player ?? ""] = note;
            }

            // An empty name keeps the stored one, so callers can fetch a note without knowing the
            // display name.
            if (!string.IsNullOrEmpty(name))
            {
                note.Name = name;
            }

            return note;
        }

        public Dictionary<string, object> ToMap()
        {
            Dictionary<string, object> players = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (KeyValuePair<string, PlayerNote> pair in Players)
            {
                List<object> recent = new List<object>();

                foreach (Turn turn in pair.Value.Recent)
                {
                    recent.Add(new Dictionary<string, object> { { "role", turn.Role }, { "text", turn.Text } });
                }

                // The ledger is copied so the map doesn't share the note's list; numeric fields go
                // out as JSON numbers.
                players[pair.Key] = new Dictionary<string, object>
                {
                    { "name", pair.Value.Name },
                    { "summary", pair.Value.Summary },
                    { "talks", pair.Value.Talks },
                    { "unsummed", pair.Value.Unsummed },
                    { "last", pair.Value.LastAt },
                    { "recent", recent },
                    { "ledger", new List<string>(pair.Value.Ledger) }
                };
            }

            // "v" marks the record layout, and "kind" is written as the enum member's name.
            return new Dictionary<string, object>
            {
                { "v", 1 },
                { "key", Key },
                { "name", Name },
                { "kind", Kind.ToString() },
                { "role", Role },
                { "village", Village },
                { "players", players }
            };
        }

        public static NpcRecord FromMap(Dictionary<string, object> map)
        {
            if (map == null)
            {
                return null;
            }

            NpcRecord record = new NpcRecord
            {
                Key = Json.Text(map, "key", ""),
                Name = Json.Text(map, "name", ""),
                Role = Json.Text(map, "role", ""),
                Village = Json.Text(map, "village", "")
            };

            // A missing kind is read as "Villager"; text that Enum.TryParse, case-sensitive here,
            // can't parse leaves Kind at its default value.
            if (Enum.TryParse(Json.Text(map, "kind", "Villager"), out NpcKind parsed))
            {
                record.Kind = parsed;
            }

            Dictionary<string, object> players = Json.Map(map, "players");

            if (players != null)
            {
                foreach (KeyValuePair<string, object> pair in players)
                {
                    Dictionary<string, object> one = Json.Map(pair.Value);

                    if (one == null)
                    {
                        continue;
                    }

                    // Of both creates the note and sets its name, ignoring an empty name.
                    PlayerNote note = record.Of(pair.Key, Json.Text(one, "name", ""));
                    note.Summary = Json.Text(one, "summary", "");
                    // Whole rounds, so a talks value stored as 3.0 or as "3" reads back as 3.
                    note.Talks = Json.Whole(one, "talks", 0);
                    note.Unsummed = Json.Whole(one, "unsummed", 0);
                    note.LastAt = Json.Number(one, "last", 0.0);

                    // Loaded through Deal, so blank lines are dropped and only the last eight
                    // survive even if the file holds more.
                    foreach (string deal in Json.Texts(one, "ledger"))
                    {
                        note.Deal(deal);
                    }

                    foreach (object item in Json.Rows(one, "recent"))
                    {
                        Dictionary<string, object> turn = Json.Map(item);

                        if (turn != null)
                        {
                            // Turns go into Recent directly, not through Add, so loading neither
                            // counts them into Unsummed again nor trims them to RecentMost; a
                            // missing role reads as user.
                            note.Recent.Add(new Turn(Json.Text(turn, "role", "user"), Json.Text(turn, "text", "")));
                        }
                    }
                }
            }

            return record;
        }
    }

    /// <summary>One line of gossip with the day it was said.</summary>
    public sealed class Rumour
    {
        public int Day;
        public string Village = "";
        public string Text = "";
    }

    /// <summary>
    /// The fixed-size gossip pool shared by every village.
    /// <para>
    /// Lines are donated with <see cref="Add"/>, and <see cref="For"/> draws the recent lines of
    /// other villages - rumour passing between NPCs without the NPCs talking to each other.
    /// </para>
    /// </summary>
    public sealed class RumourMill
    {
        public const int Most = 40;
        public readonly List<Rumour> Items = new List<Rumour>();

        public void Add(string village, string text, int day)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // The same line said again is a fresh rumour, not two.
            foreach (Rumour one in Items)
            {
                // An exact, case-sensitive match on both village and text.
                if (one.Village == village && one.Text == text)
                {
                    // The repeat refreshes the day but keeps the rumour's place in the list, so
                    // eviction and the newest-first order in For still follow when it was first
                    // added.
                    one.Day = day;
                    return;
                }
            }

            Items.Add(new Rumour { Village = village ?? "", Text = text, Day = day });

            // Past 40 entries the oldest-added lines fall off the front.
            while (Items.Count > Most)
            {
                Items.RemoveAt(0);
            }
        }

        public List<string> For(string village, int day, int most, int maxAge)
        {
            List<string> lines = new List<string>();

            // Walks from the newest end and stops as soon as most lines are found.
            for (int at = Items.Count - 1; at >= 0 && lines.Count < most; at--)
            {
                Rumour one = Items[at];

                // Lines from the asking village are skipped, as are lines older than maxAge days:
                // on day 10 with maxAge 3, a day-7 rumour (age 3) is kept and a day-6 one (age 4)
                // is not.
                if (one.Village == village || day - one.Day > maxAge)
                {
                    continue;
                }

                // E.g. "from Riverford, day 7: text"; a rumour with no village has no "from" part.
                lines.Add((one.Village.Length > 0 ? "from " + one.Village + ", " : "") + "day " + one.Day.ToString(CultureInfo.InvariantCulture) + ": " + one.Text);
            }

            return lines;
        }

        public string ToJson()
        {
            List<object> items = new List<object>();

            foreach (Rumour one in Items)
            {
                items.Add(new Dictionary<string, object> { { "village", one.Village }, { "text", one.Text }, { "day", one.Day } });
            }

            return Json.Write(new Dictionary<string, object> { { "v", 1 }, { "items", items } });
        }

        public static RumourMill FromJson(string text)
        {
            Dictionary<string, object> map = Json.Map(Json.Parse(text));

            if (map == null)
            {
                // Unreadable text gives null, so a caller can tell a broken file from an empty
                // pool.
                return null;
            }

            RumourMill mill = new RumourMill();

            // Items load in file order with no merging of repeats and no cap; the cap applies on
            // the next Add.
            foreach (object item in Json.Rows(map, "items"))
            {
                Dictionary<string, object> one = Json.Map(item);

                if (one != null)
                {
                    mill.Items.Add(new Rumour { Village = Json.Text(one, "village", ""), Text = Json.Text(one, "text", ""), Day = Json.Whole(one, "day", 0) });
                }
            }

            return mill;
        }
    }

    /// <summary>Bounded file names from unbounded game labels.</summary>
    public static class Keys
    {
        public static string Safe(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty labels map to "none" so a file name is never empty.
                return "none";
            }

            char[] letters = text.ToCharArray();

            for (int i = 0; i < letters.Length; i++)
            {
                char c = letters[i];

                // Anything but ASCII letters, digits, '_' and '-' becomes '_', dots, slashes and
                // non-ASCII letters included: "Old Mill" gives "Old_Mill". Different labels can
                // collide, as "a b" and "a.b" both give "a_b".
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_' && c != '-')
                {
                    letters[i] = '_';
                }
            }

            string mapped = new string(letters);

            // Longer results are cut to their first 64 characters.
            return mapped.Length <= 64 ? mapped : mapped.Substring(0, 64);
        }

        public static string Number(long value)
        {
            // The invariant culture keeps the digits and the minus sign plain, e.g. -42 gives
            // "-42".
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
