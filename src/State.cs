/*
 * Holds the plain data a village mind keeps between sessions: the plan and goal words a thinker
 * may choose, one person's needs, bonds and notes, news items, deeds, and build or planting
 * orders. Plans and Goals are fixed word lists. The other types are mutable records whose few
 * methods keep their own limits, such as needs within 0 to 100, bonds within -100 to 100 and at
 * most eight notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// What one of these people wants from their day, one at a time, and
    /// what the village does to carry it out.
    /// </summary>
    public static class Plans
    {
        /// <summary>
        /// Describe matches these names exactly, case included.
        /// </summary>
        public const string Work = "work";
        public const string Gather = "gather";
        public const string Farm = "farm";
        public const string Craft = "craft";
        public const string Build = "build";
        public const string Repair = "repair";
        public const string Trade = "trade";
        public const string Guard = "guard";
        public const string Help = "help";
        public const string Council = "council";
        public const string AskPlayer = "ask_player";
        public const string Rest = "rest";

        public static readonly string[] All =
        {
            Work, Gather, Farm, Craft, Build, Repair, Trade, Guard, Help, Council, AskPlayer, Rest
        };

        /// <summary>The village's own doing that carries this plan out.</summary>
        public static string Describe(string plan)
        {
            // Work has no case of its own, so like any unknown or null plan it falls to the
            // default text. Rest returns just the word "rest".
            switch (plan)
            {
                case Gather:
                    return "gather wood, stone and berries";
                case Farm:
                    return "till, plant and harvest the fields";
                case Craft:
                    return "make tools at the workbench from village stores";
                case Build:
                    return "raise or mend a village piece the thing chose";
                case Repair:
                    return "mend worn village pieces";
                case Trade:
                    return "trade surplus with another village";
                case Guard:
                    return "keep watch for raiders";
                case Help:
                    return "help a neighbour who needs it";
                case Council:
                    return "call the thing to vote and set village goals";
                case AskPlayer:
                    return "ask travellers for help with an existing bounty";
                case Rest:
                    return Rest;
                default:
                    return "do your own job";
            }
        }
    }

    /// <summary>
    /// The standing goals a village works toward between sittings.
    /// </summary>
    public static class Goals
    {
        public static readonly string[] All =
        {
            "food",
            "safety",
            "workbench",
            "storage",
            "fence",
            "house",
            "field",
            "trade",
            "repair"
        };

        public static bool Known(string goal)
        {
            // This is an exact, case-sensitive match against the list, so "Food" is not known.
            return Array.IndexOf(All, goal) >= 0;
        }
    }

    /// <summary>
    /// How one person is doing: food, safety, rest and standing, each
    /// kept between 0 and 100.
    /// </summary>
    public sealed class Needs
    {
        /// <summary>
        /// A new person starts at 70 for the first three needs and 50 for standing.
        /// </summary>
        public int Food = 70;
        public int Safety = 70;
        public int Rest = 70;
        public int Standing = 50;

        public static int Clamp(int value)
        {
            // For example, 120 becomes 100 and -5 becomes 0.
            return Math.Max(0, Math.Min(100, value));
        }

        public void Fix()
        {
            // The fields are public and unchecked, so call this after changing them to bring each
            // back within 0 to 100.
            Food = Clamp(Food);
            Safety = Clamp(Safety);
            Rest = Clamp(Rest);
            Standing = Clamp(Standing);
        }
    }

    /// <summary>
    /// One person's mind: their needs, their plan and why, what they
    /// remember, and how warmly they stand toward each neighbour.
    /// </summary>
    public sealed class NpcMind
    {
        public int Bond(string other)
        {
            int score;
            // Unknown names and null both give 0, with null looked up as the empty string.
            return Bonds.TryGetValue(other ?? "", out score) ? score : 0;
        }

        /// <summary>An event between two: warmth or wariness either way.</summary>
        public void Shift(string other, int by)
        {
            // There is no bond with oneself or with a nameless other.
            if (string.IsNullOrEmpty(other) || other == Name)
            {
                return;
            }

            // The result is clamped, so a bond of 95 shifted by 10 ends at 100, and a new name
            // starts from 0.
            Bonds[other] = Math.Max(-100, Math.Min(100, Bond(other) + by));
        }

        /// <summary>The strongest feelings toward others, for their head.</summary>
        public List<string> BondWords()
        {
            var words = new List<string>();
            // Takes the three strongest bonds by size first and only then drops the mild ones, so
            // fewer than three lines can come back. With A 40, B -20, C 10 and D 5, the result is
            // "friends with A" and "a grudge against B".
            foreach (KeyValuePair<string, int> pair in Bonds.OrderByDescending(p => Math.Abs(p.Value)).Take(3))
            {
                if (pair.Value >= 15)
                {
                    words.Add("friends with " + pair.Key);
                }
                else if (pair.Value <= -15)
                {
                    words.Add("a grudge against " + pair.Key);
                }
            }

            return words;
        }

        public const int NotesMost = 8;

        public void Note(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Notes.Add(text);
            // The oldest notes drop first, which keeps the newest eight.
            while (Notes.Count > NotesMost)
            {
                Notes.RemoveAt(0);
            }
        }

        public string Id = "";
        public string Name = "";
        public string Role = "farmer";
        public readonly Needs Needs = new Needs();
        public string Plan = "work";
        public string With = "";
        /// <summary>The reason given for <see cref="Plan"/>.</summary>
        public string Why = "";
        public readonly List<string> Notes = new List<string>();
        /// <remarks>
        /// Ordinal, like every other key this mod puts in a dictionary: a
        /// neighbour's feeling of a thing must not shift with which language
        /// the server happens to run under.
        /// </remarks>
        public readonly Dictionary<string, int> Bonds = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Something that happened and how it reads.
    /// </summary>
    public sealed class News
    {
        public News()
        {
        }

        public News(int day, string key, params string[] args)
        {
            Day = day;
            Key = key;
            // The args are kept in the order given.
            Args.AddRange(args);
        }

        public int Day;
        public string Key = "";
        public readonly List<string> Args = new List<string>();
    }

    /// <summary>
    /// What one person is known to have done: kills, theft and help.
    /// </summary>
    public sealed class Deeds
    {
        public string Name = "";
        public int Kills;
        public int Theft;
        public int Help;

        public bool Harmed
        {
            // Help does not offset harm: one kill or one theft makes this true whatever Help
            // holds.
            get { return Kills > 0 || Theft > 0; }
        }
    }

    /// <summary>Where a village's next piece goes, and whether it is placed yet.</summary>
    public sealed class PiecePlan
    {
        public float X;
        public float Z;
        public float Y;
        public float Yaw;
        public int Day;
        public bool Placed;
        public string Prefab = "";
        public string Blueprint = "";
    }

    /// <summary>One slot in a field: where a plant goes and what became of it.</summary>
    public sealed class CropSlot
    {
        public float X;
        public float Z;
        public bool Planted;
        public string Crop = "";
        /// <summary>
        /// Starts at -1 while Planted is false.
        /// </summary>
        public int Day = -1;
    }

    /// <summary>
    /// A build or plant order for one of the village's people, with the
    /// pieces and field slots it covers.
    /// </summary>
    public sealed class WorkOrder
    {
        /// <summary>
        /// This is free text; nothing here checks it against a fixed set.
        /// </summary>
        public string Kind = "";
        public string Npc = "";
        public string Item = "";
        public string Blueprint = "";
        public readonly List<PiecePlan> Pieces = new List<PiecePlan>();
        public readonly List<CropSlot> Fields = new List<CropSlot>();
    }
}
