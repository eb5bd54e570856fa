/*
 * The village mind and its planning round. VillageMind holds what one village keeps: stores,
 * folk, deeds, news, pieces and field slots. RoundInput is what a round knows going in, RoundPlan
 * what the thing chose, and RoundResult the work orders and news that came out. Round.Apply turns
 * a plan into needs, bonds, stores and work orders; Hands later reports back through Placed,
 * Refused, Harvested and Unplanted. Blueprint lists the few pieces a village can raise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MidgardPlus.Minds
{
    /// <summary>What one village remembers between rounds.</summary>
    public sealed class VillageMind
    {
        public string Key = "";
        public string Name = "";
        public string Clan = "";
        public float X;
        public float Z;
        public int Round;
        public int LastDay = -1;
        public string NextBuild = "";
        public string Captain = "";
        public bool HasWorkbench;
        public readonly Dictionary<string, int> Stores = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<string> Threats = new List<string>();
        public readonly List<string> Jobs = new List<string>();
        public readonly Dictionary<string, int> Relations = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, Deeds> Players = new Dictionary<string, Deeds>(StringComparer.Ordinal);
        public readonly List<string> Goals = new List<string>();
        public readonly List<News> Chronicle = new List<News>();
        public readonly List<PiecePlan> Built = new List<PiecePlan>();
        public readonly List<CropSlot> Fields = new List<CropSlot>();
        public readonly List<string> Raised = new List<string>();
        public readonly List<int> BadSites = new List<int>();
        public readonly Dictionary<string, NpcMind> Folk = new Dictionary<string, NpcMind>(StringComparer.Ordinal);

        /// <summary>The most chronicle entries kept; the oldest go first.</summary>
        public const int ChronicleMost = 40;

        /// <summary>What a village eats, counted as one portion per item.</summary>
        public static readonly string[] Food =
            { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "Carrot", "Turnip", "Onion", "Honey", "CookedMeat", "CookedDeerMeat", "Bread" };

        /// <summary>A new village with a little to start from.</summary>
        public static VillageMind Fresh(string key, string name, string clan, float x, float z)
        {
            var v = new VillageMind { Key = key ?? "", Name = name ?? "", Clan = clan ?? "", X = x, Z = z };
            v.Stores["Wood"] = 20;
            v.Stores["Stone"] = 10;
            v.Stores["Raspberry"] = 6;
            v.Stores["CarrotSeeds"] = 6;
            return v;
        }

        public int Count(string item)
        {
            return Stores.TryGetValue(item ?? "", out int n) ? n : 0;
        }

        public int FoodCount()
        {
            int food = 0;
            foreach (string item in Food) food += Count(item);
            return food;
        }

        /// <summary>Adds every amount of a cost back to the stores; null adds nothing.</summary>
        public void Give(Dictionary<string, int> cost)
        {
            if (cost == null) return;
            foreach (var pair in cost) Add(pair.Key, pair.Value);
        }

        public void Add(string item, int amount)
        {
            if (string.IsNullOrEmpty(item) || amount == 0) return;
            int left = Count(item) + amount;
            if (left > 0) Stores[item] = left;
            else Stores.Remove(item);
        }

        /// <summary>Pays a whole cost from the stores, or nothing when any part is short.</summary>
        public bool Take(Dictionary<string, int> cost)
        {
            if (cost == null) return false;
            if (cost.Any(pair => Count(pair.Key) < pair.Value)) return false;
            foreach (var pair in cost) Add(pair.Key, -pair.Value);
            return true;
        }

        /// <summary>The largest stores first, as "20 Wood, 10 Stone".</summary>
        public string StoreWords(int most)
        {
            var words = Stores.Where(p => p.Value > 0).OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(Math.Max(0, most)).Select(p => p.Value.ToString(CultureInfo.InvariantCulture) + " " + p.Key).ToList();
            return words.Count > 0 ? string.Join(", ", words) : "nothing";
        }

        public int Relation(string village)
        {
            return Relations.TryGetValue(village ?? "", out int n) ? n : 0;
        }

        public Deeds DeedsOf(string player, string name)
        {
            if (!Players.TryGetValue(player ?? "", out Deeds deeds))
            {
                deeds = new Deeds();
                Players[player ?? ""] = deeds;
            }
            if (!string.IsNullOrEmpty(name)) deeds.Name = name;
            return deeds;
        }

        public void Tell(News news)
        {
            if (news == null) return;
            Chronicle.Add(news);
            while (Chronicle.Count > ChronicleMost) Chronicle.RemoveAt(0);
        }

        /// <summary>
        /// Gives one of the folk the name they carry now, and carries the old name over in the
        /// captaincy, the plans and everyone's bonds. False when nothing changed.
        /// </summary>
        public bool Rename(string key, string name)
        {
            if (string.IsNullOrEmpty(name) || !Folk.TryGetValue(key ?? "", out NpcMind one) || one.Name == name) return false;
            string old = one.Name;
            one.Name = name;
            if (old.Length > 0 && Captain == old) Captain = name;
            foreach (NpcMind other in Folk.Values)
            {
                if (old.Length == 0 || !other.Bonds.TryGetValue(old, out int bond)) continue;
                other.Bonds.Remove(old);
                if (other != one) other.Bonds[name] = bond;
            }
            return true;
        }
    }

    /// <summary>What a planning round knows going in.</summary>
    public sealed class RoundInput
    {
        public VillageMind Village;
        public int Day;
        public bool Farm;
        public bool Craft;
        public bool Build;
        public int MaxSize = 32;
        public int PiecesPerRound = 3;
        public int PiecesTotal = 40;
        public bool ThreatNear;
        public string ThreatName = "";
        /// <summary>What a farmer may plant, first choice first.</summary>
        public readonly List<string> Seeds = new List<string> { "CarrotSeeds", "TurnipSeeds", "OnionSeeds" };
        public readonly List<VillageMind> Others = new List<VillageMind>();
        public Func<string, Dictionary<string, int>> PieceCost;
        public Func<string, Craftable> Recipe;
        public Func<string, string> ItemName;
    }

    /// <summary>One person's plan for the day.</summary>
    public sealed class NpcPlan
    {
        public string Npc = "";
        public string Do = "work";
        public string With = "";
        public string Why = "";
    }

    /// <summary>What the thing chose: goals, the next build, a vote and everyone's plan.</summary>
    public sealed class RoundPlan
    {
        public bool FromModel;
        public readonly List<string> Goals = new List<string>();
        public string Build = "";
        public string Post = "";
        public string Pick = "";
        public readonly List<NpcPlan> Plans = new List<NpcPlan>();
    }

    /// <summary>What a round left for the hands to do, and what it was told.</summary>
    public sealed class RoundResult
    {
        public readonly List<WorkOrder> Orders = new List<WorkOrder>();
        public readonly List<News> News = new List<News>();
    }

    /// <summary>What an item costs to make and where.</summary>
    public sealed class Craftable
    {
        public string Item = "";
        public int Amount = 1;
        public string Station = "";
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>A small thing a village can raise: its pieces, placed around a site.</summary>
    public sealed class Blueprint
    {
        public string Name = "";
        public readonly List<PiecePlan> Pieces = new List<PiecePlan>();

        /// <summary>In the order a village wants them; a field has no pieces, only crop slots.</summary>
        public static readonly Dictionary<string, Blueprint> All = new Dictionary<string, Blueprint>(StringComparer.Ordinal)
        {
            ["workbench"] = Make("workbench", "piece_workbench", 0f, 0f, 0f),
            ["field"] = Make("field"),
            ["storage"] = Make("storage", "piece_chest_wood", 0f, 0f, 0f),
            ["fence"] = Make("fence", "wood_fence", -2f, 0f, 0f, "wood_fence", 0f, 0f, 0f, "wood_fence", 2f, 0f, 0f),
            ["house"] = Make("house", "wood_floor", 0f, 0f, 0f, "wood_floor", 2f, 0f, 0f, "wood_wall_half", 0f, 1f, 1f, "wood_wall_half", 2f, 1f, 1f)
        };

        public static bool Known(string name)
        {
            return name != null && All.ContainsKey(name);
        }

        /// <summary>Prefab, x, y and z offsets, four values a piece.</summary>
        static Blueprint Make(string name, params object[] pieces)
        {
            var plan = new Blueprint { Name = name };
            for (int i = 0; i + 3 < pieces.Length; i += 4)
                plan.Pieces.Add(new PiecePlan { Prefab = (string)pieces[i], X = (float)pieces[i + 1], Y = (float)pieces[i + 2], Z = (float)pieces[i + 3], Blueprint = name });
            return plan;
        }
    }

    /// <summary>How a plan changes a village, and what the hands report back.</summary>
    public static class Round
    {
        /// <summary>Field slots a new field gets, in a row of pairs.</summary>
        const int FieldSlots = 6;
        static readonly string[] Crafted = { "Club", "AxeStone", "Torch", "Hammer", "Hoe" };

        public static RoundResult Apply(RoundInput input, RoundPlan plan)
        {
            VillageMind v = input.Village;
            var result = new RoundResult();
            plan = plan ?? new RoundPlan();
            v.Round++;
            v.LastDay = input.Day;
            if (plan.Goals.Count > 0)
            {
                v.Goals.Clear();
                v.Goals.AddRange(plan.Goals);
            }
            if (input.ThreatNear && !v.Threats.Contains(input.ThreatName)) v.Threats.Add(input.ThreatName);
            if (!input.ThreatNear) v.Threats.Clear();
            if (plan.Post == Planner.Post && plan.Pick.Length > 0 && plan.Pick != v.Captain)
            {
                v.Captain = plan.Pick;
                Say(v, result, new News(input.Day, "minds_chr_captain", v.Name, plan.Pick));
            }

            var doing = new Dictionary<string, List<NpcMind>>(StringComparer.Ordinal);
            foreach (NpcMind npc in v.Folk.Values.OrderBy(n => n.Name, StringComparer.Ordinal))
            {
                NpcPlan mine = plan.Plans.FirstOrDefault(p => p.Npc == npc.Name);
                npc.Plan = Planner.Allowed(mine != null ? mine.Do : "work", npc, input);
                npc.With = mine != null ? mine.With : "";
                npc.Why = mine != null ? mine.Why : "";
                if (!doing.TryGetValue(npc.Plan, out var list)) doing[npc.Plan] = list = new List<NpcMind>();
                list.Add(npc);
            }

            Needs(v, input, result);
            Bonds(doing);
            if (Has(doing, Plans.Gather)) Gather(v, doing[Plans.Gather].Count);
            if (Has(doing, Plans.Build) || plan.Build == "field") BuildOrders(v, input, plan, result);
            if (Has(doing, Plans.Farm)) FarmOrder(v, input, doing[Plans.Farm][0], result);
            if (Has(doing, Plans.Craft)) foreach (NpcMind smith in doing[Plans.Craft]) Craft(v, input, smith, result);
            if (Has(doing, Plans.Repair)) result.Orders.Add(new WorkOrder { Kind = "repair", Npc = doing[Plans.Repair][0].Name });
            if (Has(doing, Plans.Trade) && input.Others.Count > 0) Trade(v, input, doing[Plans.Trade][0], result);
            if (Has(doing, Plans.AskPlayer) && !v.Jobs.Contains("minds_job_help")) v.Jobs.Add("minds_job_help");
            return result;
        }

        static bool Has(Dictionary<string, List<NpcMind>> doing, string plan)
        {
            return doing.ContainsKey(plan);
        }

        static void Say(VillageMind v, RoundResult result, News news)
        {
            v.Tell(news);
            result.News.Add(news);
        }

        /// <summary>Everyone eats a portion if there is one; rest, watch and danger move the rest.</summary>
        static void Needs(VillageMind v, RoundInput input, RoundResult result)
        {
            int hungry = 0;
            bool threat = input.ThreatNear || v.Threats.Count > 0;
            bool guarded = v.Folk.Values.Any(n => n.Plan == Plans.Guard);
            foreach (NpcMind npc in v.Folk.Values)
            {
                string food = VillageMind.Food.FirstOrDefault(f => v.Count(f) > 0);
                if (food != null) { v.Add(food, -1); npc.Needs.Food += 15; }
                else { npc.Needs.Food -= 20; hungry++; }
                npc.Needs.Rest += npc.Plan == Plans.Rest ? 30 : -10;
                npc.Needs.Safety += threat ? (guarded ? -5 : -20) : 5;
                npc.Needs.Fix();
            }
            if (hungry > 0) Say(v, result, new News(input.Day, "minds_chr_hunger", v.Name, hungry.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Those who spend the day at the same work grow a little closer.</summary>
        static void Bonds(Dictionary<string, List<NpcMind>> doing)
        {
            foreach (var group in doing.Values)
                foreach (NpcMind one in group)
                    foreach (NpcMind other in group)
                        if (one != other) one.Shift(other.Name, 2);
        }

        static void Gather(VillageMind v, int hands)
        {
            v.Add("Wood", 2 * hands);
            v.Add("Stone", hands);
            v.Add("Raspberry", hands);
        }

        /// <summary>Orders the next pieces of the chosen blueprint, each paid for before it goes up.</summary>
        static void BuildOrders(VillageMind v, RoundInput input, RoundPlan plan, RoundResult result)
        {
            string chosen = plan.Build.Length > 0 ? plan.Build : Planner.RuleBuild(input);
            if (!Blueprint.Known(chosen)) return;
            v.NextBuild = chosen;
            if (chosen == "field")
            {
                if (!input.Farm || v.Raised.Contains("field")) return;
                for (int i = 0; i < FieldSlots; i++)
                    v.Fields.Add(new CropSlot { X = v.X - input.MaxSize / 2f + (i % 2) * 1.5f, Z = v.Z - input.MaxSize / 2f + (i / 2) * 1.5f });
                v.Raised.Add("field");
                Say(v, result, new News(input.Day, "minds_chr_raised", v.Name, "field"));
                return;
            }
            if (!input.Build) return;
            int room = Math.Min(input.PiecesPerRound, input.PiecesTotal - v.Built.Count);
            Blueprint blueprint = Blueprint.All[chosen];
            int site = Site(v, chosen, input.MaxSize);
            var order = new WorkOrder { Kind = "build", Blueprint = chosen, Npc = v.Folk.Values.FirstOrDefault(n => n.Plan == Plans.Build)?.Name ?? "" };
            foreach (PiecePlan piece in blueprint.Pieces)
            {
                if (room <= 0) break;
                if (v.Built.Any(b => b.Blueprint == chosen && b.Prefab == piece.Prefab && b.Day == site && Near(b, v, site, piece))) continue;
                Dictionary<string, int> cost = input.PieceCost != null ? input.PieceCost(piece.Prefab) : null;
                if (cost != null && !v.Take(cost)) break;
                var at = Place(v, site, piece, input.MaxSize);
                v.Built.Add(at);
                order.Pieces.Add(at);
                room--;
            }
            if (order.Pieces.Count > 0) result.Orders.Add(order);
        }

        static bool Near(PiecePlan built, VillageMind v, int site, PiecePlan piece)
        {
            return Math.Abs(built.Y - piece.Y) < 0.01f;
        }

        /// <summary>The first free spot on a ring around the centre that no refusal has marked.</summary>
        static int Site(VillageMind v, string blueprint, int size)
        {
            var open = v.Built.FirstOrDefault(b => b.Blueprint == blueprint && !b.Placed);
            if (open != null) return open.Day;
            for (int site = 0; site < 8; site++)
                if (!v.BadSites.Contains(site) && !v.Built.Any(b => b.Day == site && b.Blueprint != blueprint)) return site;
            return 0;
        }

        static PiecePlan Place(VillageMind v, int site, PiecePlan piece, int size)
        {
            double angle = site * Math.PI / 4;
            float radius = size / 2f;
            return new PiecePlan
            {
                Prefab = piece.Prefab, Blueprint = piece.Blueprint, Day = site, Y = piece.Y, Yaw = site * 45f,
                X = v.X + (float)(Math.Cos(angle) * radius) + piece.X, Z = v.Z + (float)(Math.Sin(angle) * radius) + piece.Z
            };
        }

        /// <summary>Free slots get the first seed the stores hold, one seed a slot.</summary>
        static void FarmOrder(VillageMind v, RoundInput input, NpcMind farmer, RoundResult result)
        {
            var order = new WorkOrder { Kind = "farm", Npc = farmer.Name };
            foreach (CropSlot slot in v.Fields)
            {
                if (!slot.Planted)
                {
                    string seed = input.Seeds.FirstOrDefault(s => v.Count(s) > 0);
                    if (seed == null) continue;
                    v.Add(seed, -1);
                    slot.Crop = seed;
                    slot.Day = input.Day;
                    slot.Planted = true;
                }
                order.Fields.Add(slot);
            }
            if (order.Fields.Count > 0) result.Orders.Add(order);
        }

        /// <summary>A smith makes what was asked for, or the first tool the stores can pay for.</summary>
        static void Craft(VillageMind v, RoundInput input, NpcMind smith, RoundResult result)
        {
            if (input.Recipe == null) return;
            var wanted = new List<string>();
            if (smith.With.Length > 0) wanted.Add(smith.With);
            wanted.AddRange(Crafted);
            foreach (string item in wanted)
            {
                Craftable recipe = input.Recipe(item);
                if (recipe == null || (recipe.Station.Length > 0 && !v.HasWorkbench)) continue;
                if (!v.Take(recipe.Cost)) continue;
                v.Add(recipe.Item, recipe.Amount);
                string token = input.ItemName != null ? input.ItemName(recipe.Item) : recipe.Item;
                Say(v, result, new News(input.Day, "minds_chr_craft", smith.Name, token));
                return;
            }
        }

        /// <summary>The largest store goes in part to the neighbour who has least of it, for goodwill.</summary>
        static void Trade(VillageMind v, RoundInput input, NpcMind trader, RoundResult result)
        {
            var most = v.Stores.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).FirstOrDefault();
            if (most.Value < 4) return;
            VillageMind other = input.Others.OrderBy(o => o.Count(most.Key)).ThenBy(o => o.Key, StringComparer.Ordinal).First();
            int amount = most.Value / 4;
            v.Add(most.Key, -amount);
            other.Add(most.Key, amount);
            v.Relations[other.Key] = Math.Min(100, v.Relation(other.Key) + 5);
            other.Relations[v.Key] = Math.Min(100, other.Relation(v.Key) + 5);
            Say(v, result, new News(input.Day, "minds_chr_trade", trader.Name, other.Name, amount.ToString(CultureInfo.InvariantCulture), most.Key));
        }

        /// <summary>A piece stands: when its blueprint is whole, the village has raised it.</summary>
        public static News Placed(VillageMind v, PiecePlan piece, int day)
        {
            piece.Placed = true;
            if (piece.Blueprint == "workbench") v.HasWorkbench = true;
            bool whole = v.Built.Count(b => b.Blueprint == piece.Blueprint && b.Day == piece.Day && b.Placed)
                >= (Blueprint.Known(piece.Blueprint) ? Blueprint.All[piece.Blueprint].Pieces.Count : 1);
            if (!whole || v.Raised.Contains(piece.Blueprint)) return null;
            v.Raised.Add(piece.Blueprint);
            var news = new News(day, "minds_chr_raised", v.Name, piece.Blueprint);
            v.Tell(news);
            return news;
        }

        /// <summary>A piece that could not go up: its cost goes back and its site is marked.</summary>
        public static void Refused(VillageMind v, PiecePlan piece, Dictionary<string, int> cost)
        {
            v.Built.Remove(piece);
            v.Give(cost);
            if (!v.BadSites.Contains(piece.Day)) v.BadSites.Add(piece.Day);
        }

        /// <summary>A ripe crop brought in: the harvest, and anything else it gave, go to the stores.</summary>
        public static void Harvested(VillageMind v, CropSlot slot, string item, string token, int amount,
            string extra, int extraAmount, string npc, int day)
        {
            v.Add(item, amount);
            v.Add(extra, extraAmount);
            slot.Planted = false;
            slot.Crop = "";
            slot.Day = -1;
            v.Tell(new News(day, "minds_chr_harvest", string.IsNullOrEmpty(npc) ? v.Name : npc, amount.ToString(CultureInfo.InvariantCulture), token));
        }

        /// <summary>A seed that could not be sown goes back to the stores.</summary>
        public static void Unplanted(VillageMind v, CropSlot slot)
        {
            if (slot.Planted && slot.Crop.Length > 0) v.Add(slot.Crop, 1);
            slot.Planted = false;
            slot.Crop = "";
            slot.Day = -1;
        }
    }
}
