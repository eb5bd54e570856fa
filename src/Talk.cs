/*
 * Talk.cs: the plain records one talk is made of. Persona is who speaks, Awareness what they see
 * now, Grounds what backs a chosen action, Reply what the model answered, and TalkAction the
 * words each kind of person may choose as an action, with what each one means.
 */
using System.Collections.Generic;

namespace MidgardPlus.Minds
{
    // Who speaks: made by Personas.Make, read by TalkPrompt.
    public class Persona
    {
        public string Name = "";
        public NpcKind Kind;
        public string Role = "";
        public string Village = "";
        public string Clan = "";
        public string Background = "";
        public string Voice = "";
        public string Habit = "";
    }

    // One answer of the model: its speech, the action it chose and what the action is about.
    public class Reply
    {
        public string Say = "";
        public string Action = "none";
        public string About = "";
        public bool Parsed;
    }

    // The facts Replies.Check reads to accept or refuse a chosen action.
    public class Grounds
    {
        public bool Harmed;
        public bool Insulted;
        public int Standing;
        public bool OwnsCompanion;
        public bool WorkOn;
    }

    // What the speaker sees now; every text is non-null and every list is ready for TalkPrompt.
    public class Awareness
    {
        public string PlayerName = "";
        public string Biome = "";
        public string TimeOfDay = "";
        public int Day;
        public string Season = "";
        public string Weather = "";
        public string Raid = "";
        public string Held = "";
        public List<string> Gear = new List<string>();
        public List<string> Bosses = new List<string>();
        public List<string> Deeds = new List<string>();
        public int Standing;
        public string Plan = "";
        public List<string> Bonds = new List<string>();
        public string Stores = "";
        public string Work = "";
        public string Sells = "";
        public List<string> Ledger = new List<string>();
        public List<string> Quests = new List<string>();
        public List<string> Facts = new List<string>();
        public List<string> Chronicle = new List<string>();
        public List<string> Gossip = new List<string>();
    }

    // The actions a kind of person may choose. The prompt lists them and Replies.Check tests a
    // returned action against the same list.
    public static class TalkAction
    {
        // The lands point_biome may name; the client shows them through minds_biome_<lowered>.
        public static readonly IList<string> Biomes = new[]
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean"
        };

        public static string[] For(NpcKind kind)
        {
            switch (kind)
            {
                case NpcKind.Villager: return new[] { "none", "end_talk", "share_stock", "offer_work", "point_biome", "hostile" };
                case NpcKind.Chief: return new[] { "none", "end_talk", "share_stock", "offer_work", "point_biome", "hint", "hostile" };
                case NpcKind.Companion: return new[] { "none", "end_talk", "follow", "point_biome" };
                case NpcKind.Trader: return new[] { "none", "end_talk", "hint_item", "point_biome", "refuse_trade" };
                case NpcKind.Raven: return new[] { "none", "end_talk", "hint", "point_biome" };
                case NpcKind.Dvergr: return new[] { "none", "end_talk", "point_biome", "hostile" };
                default: return new[] { "none", "end_talk", "hostile" };
            }
        }

        public static string Meaning(string action)
        {
            switch (action)
            {
                case "none": return "just talk";
                case "end_talk": return "you want the talk to end";
                case "hostile": return "you drive them away; only if they harmed or insulted you";
                case "share_stock": return "you tell what your village has in store";
                case "offer_work": return "you offer them the work your village has";
                case "point_biome": return "you point them to a land; put its name in about, one of " + string.Join(", ", Biomes);
                case "hint": return "you hint at the next great foe to fell";
                case "follow": return "you agree to follow them";
                case "refuse_trade": return "you will not trade with them";
                case "hint_item": return "you point at one of your wares; put its name in about";
                default: return action;
            }
        }
    }
}
