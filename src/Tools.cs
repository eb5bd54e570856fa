/*
 * Turns three console commands into questions for the authority and prints whatever answer comes
 * back. Register builds the commands, and each one goes through Run. Run handles help, the local
 * admin gate and the target pick, then Ask packs a ZPackage for Brain.ToServer. On the authority,
 * OnAsk unpacks it and Answer dispatches to MemoryOf, ForgetPlayer or ChronicleFor; the lines go
 * back by Brain.ToPeer to OnText, which hands them to Print. Made and _helpLanguage let Refresh
 * rewrite the help text when the language changes, and the field order written in Ask must match
 * the reads in OnAsk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Minds;

// Three commands that drive the Minds from the console or an admin console
// window: `minds_memory` (read a person's memory sheet), `minds_forget`
// (drop one player from every memory, admin for anyone else) and
// `minds_chronicle` (a settlement's and the rivals' recent news).
//
// They all ask the authority the same way: a routed RPC carrying the command,
// whatever followed it, the language and the raven the player was looking at.
// The raven is worth sending because Hugin and Munin share one id - the
// console has no other way to name the one the player meant. The answer comes
// back to the asking peer only and is printed to their screen as well as the
// log.
public static class Tools
{
    /// <summary>
    /// The two RPC names pair with OnAsk for the question and OnText for the reply, while the
    /// command names are both the keys of Made and the values that Answer switches on.
    /// </summary>
    public const string RpcAsk = "MPM_Tool";
    public const string RpcText = "MPM_ToolText";
    public const string Memory = "minds_memory";
    public const string Forget = "minds_forget";
    public const string Chronicle = "minds_chronicle";
    /// <summary>
    /// Passed as the reach to ChatLine.Pick, and used only when `minds_memory` is typed with
    /// nothing after it.
    /// </summary>
    private const float Reach = 8f;

    // The commands we registered, by name, so their help can follow the
    // language while the game is running.
    private static readonly Dictionary<string, Terminal.ConsoleCommand>
        Made = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty, so the first Refresh under any non-empty language rewrites every description.
    /// </summary>
    private static string _helpLanguage = "";

    public static void Register()
    {
        // Each lambda carries its own command constant, which is how Run and the authority know
        // which command fired.
        Add(Memory, "minds_cmd_memory_help", a => Run(Memory, a));
        Add(Forget, "minds_cmd_forget_help", a => Run(Forget, a));
        Add(Chronicle, "minds_cmd_chronicle_help", a => Run(Chronicle, a));
    }

    private static void Add(string name, string help, Terminal.ConsoleEvent action)
    {
        // Assigning through the indexer means a repeated Register replaces the stored entry
        // instead of throwing on a duplicate key.
        Made[name] = new Terminal.ConsoleCommand(name, Help(help), action);
    }

    // A command's own description, falling back to English when the text
    // has no translation.
    public static string Help(string key)
    {
        // An untranslated key tends to come back unchanged, so a result equal to the key counts as
        // missing, just like null or empty.
        var said = Api.TextApi.T(key);
        return (string.IsNullOrEmpty(said) || said == key) ? Words.In("English", key) : said;
    }

    // Re-reads the help under the game's own language. Cheap when nothing
    // changed.
    public static void Refresh()
    {
        var lang = Api.TextApi.Current() ?? "English";
        if (lang == _helpLanguage)
            return;
        // Stored before the loop, so a description that fails to update is not retried until the
        // language changes again.
        _helpLanguage = lang;
        foreach (var kv in Made)
        {
            // Each command has its own try, so one failing description leaves the others updated.
            try { kv.Value.Description = Words.In(lang, HelpKey(kv.Key)); }
            catch (Exception) { }
        }
    }

    // `minds_memory` and its kin -> `minds_cmd_memory_help`.
    private static string HelpKey(string command)
        => "minds_cmd_" + command.Substring("minds_".Length) + "_help";

    private static void Run(string command, Terminal.ConsoleEventArgs args)
    {
        // Args[0] is the command word itself, so only the words after it are joined; for example
        // {"minds_chronicle", "12"} gives "12".
        var rest = args != null && args.Args != null && args.Args.Length > 1
            ? string.Join(" ", args.Args.Skip(1)).Trim()
            : "";
        var lang = Api.TextApi.Current() ?? "English";

        // Help is printed locally and nothing is sent when it is asked for, or when there is no
        // network or RPC instance to carry the question.
        if (rest == "?" || rest.Equals("help", StringComparison.OrdinalIgnoreCase)
            || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            Print(Words.In(lang, HelpKey(command)));
            return;
        }

        // This check only saves a round trip for non-admin clients, because Answer checks admin
        // rights again on the authority using the sender id.
        if (command == Memory && !Brain.IsServer && !Api.SettingsApi.LocalIsAdmin)
        {
            Print(Words.In(lang, "minds_cmd_admin_only"));
            return;
        }

        // With nothing after `minds_memory`, the question is about the raven
        // or the person the local player is looking at.
        var target = ZDOID.None;
        var raven = "";
        var player = Player.m_localPlayer;
        // If nothing is picked, target and raven stay empty, and MemoryOf then finds nobody
        // because rest is empty too.
        if (command == Memory && rest.Length == 0 && player
            && ChatLine.Pick(player, Reach, out var mind, out _, out _))
        {
            var bird = mind.GetComponent<Raven>();
            if (bird)
                raven = bird.m_isMunin ? "munin" : "hugin";
            else
            {
                var view = mind.GetComponent<ZNetView>();
                // An object without a valid view sends ZDOID.None, which MemoryOf treats as no
                // target.
                target = view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
            }
        }

        Ask(command, rest, lang, target, raven);
    }

    // The same question put to the authority, whichever way it arrived.
    public static void Ask(string command, string rest, string language,
        ZDOID target, string raven)
    {
        // Nulls become "" or "English" so every field is written and OnAsk can read them back in
        // the same order.
        var package = new ZPackage();
        package.Write(command);
        package.Write(rest ?? "");
        package.Write(language ?? "English");
        package.Write(target);
        package.Write(raven ?? "");
        Brain.ToServer(RpcAsk, package);
    }

    // What came back, the last 200 lines of it.
    public static readonly List<string> Heard = new();

    private static void Print(string line)
    {
        // Heard keeps only the newest 200 lines by dropping from the front.
        Heard.Add(line);
        while (Heard.Count > 200)
            Heard.RemoveAt(0);
        Plugin.Log.LogInfo("MINDS_TOOL " + line);
        if (global::Console.instance)
            global::Console.instance.AddString(line);
    }

    public static void OnText(long sender, ZPackage package)
    {
        try
        {
            // Clamping keeps a negative or huge count from looping; past 80 lines, only the first
            // 80 are printed.
            var lines = Mathf.Clamp(package.ReadInt(), 0, 80);
            for (var k = 0; k < lines; k++)
                Print(package.ReadString());
        }
        catch (Exception e)
        {
            // Lines already printed before a bad read stay on screen.
            Plugin.Log.LogWarning("Living Minds could not show a tool answer: " + e.Message);
        }
    }

    public static void OnAsk(long sender, ZPackage package)
    {
        // Only the authority answers, so a peer that receives this RPC ignores it.
        if (!Brain.IsServer)
            return;
        List<string> lines;
        try
        {
            var command = package.ReadString();
            // The free text passes through Filter.Clean with 60 before any command sees it.
            var rest = Filter.Clean(package.ReadString(), 60);
            var language = package.ReadString();
            var target = package.ReadZDOID();
            var raven = package.ReadString();
            lines = Answer(sender, command, rest, language, target, raven);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Living Minds could not answer a console tool: " + e.Message);
            // When reading or answering fails, no reply is sent and the asker sees nothing.
            return;
        }
        var reply = new ZPackage();
        // An empty list still sends a count of zero, so the asker prints nothing.
        reply.Write(lines.Count);
        foreach (var line in lines)
            reply.Write(line ?? "");
        Brain.ToPeer(sender, RpcText, reply);
    }

    private static List<string> Answer(long sender, string command, string rest,
        string language, ZDOID target, string raven)
    {
        switch (command)
        {
            case Memory:
                // Admin rights are checked by sender id, whatever the client checked.
                if (!Api.SettingsApi.IsAdmin(sender))
                    return new List<string> { Words.In(language, "minds_cmd_admin_only") };
                return MemoryOf(rest, language, target, raven);
            case Forget:
                return ForgetPlayer(sender, rest, language);
            case Chronicle:
                return ChronicleFor(sender, rest, language);
            default:
                return new List<string>();
        }
    }

    // What the folk remember: the raven or the person picked, else up to
    // three folk whose name holds the text given.
    private static List<string> MemoryOf(string rest, string language, ZDOID target, string raven)
    {
        // Raven beats target, and target beats the name search; a raven's record key is "r_hugin"
        // or "r_munin".
        var folk = new List<NpcRecord>();
        if (raven.Length > 0)
            folk.Add(Store.Npc("r_" + raven));
        else if (!target.IsNone())
        {
            var zdo = ZDOMan.instance?.GetZDO(target);
            var kind = Brain.KindOf(zdo, out var go);
            // A ZDO whose kind cannot be resolved adds nobody and leads to the nobody line.
            if (kind != null)
                folk.Add(Store.Npc(Brain.NpcKey(kind.Value, zdo, go)));
        }
        else if (rest.Length > 0)
            folk.AddRange(Store.AllNpcs()
                .Where(r => r.Name.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(3));
        if (folk.Count == 0)
            return new List<string> { Words.In(language, "minds_cmd_nobody") };

        var lines = new List<string>();
        foreach (var npc in folk)
        {
            // Players are listed most recent first by LastAt. Each shows the last two Recent
            // turns, with "assistant" turns labelled by the person's title, and the last three
            // Ledger lines. With five turns, Skip(3) keeps turns four and five.
            var title = npc.Name.Length > 0 ? npc.Name : npc.Key;
            if (npc.Players.Count == 0)
            {
                lines.Add(Words.Format(language, "minds_cmd_no_memory", new[] { title }));
                continue;
            }
            lines.Add(Words.Format(language, "minds_cmd_memory_title", new[]
                { title + (npc.Role.Length > 0 ? " (" + npc.Role + ")" : "") }));
            foreach (var kv in npc.Players.OrderByDescending(p => p.Value.LastAt))
            {
                var note = kv.Value;
                lines.Add("  " + note.Name + " x" + note.Talks + ": "
                    + (note.Summary.Length > 0 ? note.Summary : "..."));
                foreach (var turn in note.Recent.Skip(Math.Max(0, note.Recent.Count - 2)))
                    lines.Add("    " + (turn.Role == "assistant" ? title : note.Name)
                        + ": " + Service.Cut(turn.Text, 160));
                foreach (var told in note.Ledger.Skip(Math.Max(0, note.Ledger.Count - 3)))
                    lines.Add("    " + told);
            }
        }
        return lines;
    }

    // Drops one player from every memory: the caller themselves, or, for an
    // admin, whoever is named.
    private static List<string> ForgetPlayer(long sender, string rest, string language)
    {
        // If the sender cannot be located, the empty list becomes a zero-line reply.
        if (!Brain.Where(sender, out _, out var playerKey, out var playerName, out _))
            return new List<string>();
        // Typing your own name, in any case, counts as forgetting yourself, so no admin rights are
        // needed.
        var other = rest.Length > 0 && !rest.Equals(playerName, StringComparison.OrdinalIgnoreCase);
        if (other && !Api.SettingsApi.IsAdmin(sender))
            return new List<string> { Words.In(language, "minds_cmd_admin_only") };
        var gone = other ? rest : playerName;
        var forgot = 0;
        foreach (var npc in Store.AllNpcs())
        {
            // The caller is matched by player key, but a named player is matched by stored name,
            // so every entry with that name goes. Keys are copied to a list first so the
            // dictionary isn't changed while it is being enumerated.
            var drop = npc.Players
                .Where(p => other
                    ? p.Value.Name.Equals(rest, StringComparison.OrdinalIgnoreCase)
                    : p.Key == playerKey)
                .Select(p => p.Key).ToList();
            foreach (var key in drop)
            {
                npc.Players.Remove(key);
                forgot++;
            }
            if (drop.Count > 0)
                Store.Touch(npc);
        }
        // Saves once after the loop even when nothing was dropped; only changed records are
        // touched.
        Store.SaveAll();
        Plugin.Log.LogInfo("Living Minds: folk forgot " + gone + " in " + forgot
            + " memories, asked by " + playerName);
        return new List<string>
        {
            Words.Format(language, "minds_cmd_forgot",
                new[] { gone, forgot.ToString(CultureInfo.InvariantCulture) }),
        };
    }

    /// <summary>
    /// The newest of the four event days, used both to order rivals and as the day shown beside
    /// each one.
    /// </summary>
    private static int Latest(Rival rival)
        => Math.Max(Math.Max(rival.FellDay, rival.RoseDay), Math.Max(rival.ChiefDay, rival.ReturnDay));

    // The news of one settlement and of the rivals: the nearest settlement's
    // chronicle, else the one with the latest news.
    private static List<string> ChronicleFor(long sender, string rest, string language)
    {
        // A number is clamped to 1..30 and anything else gives 8; "50" gives 30 and "0" gives 1.
        var last = int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Mathf.Clamp(n, 1, 30)
            : 8;
        var lines = new List<string>();
        // The return value is ignored, so the search uses whatever point Where left.
        Brain.Where(sender, out var point, out _, out _, out _);
        var near = Bridge.Near(point, 600f);
        // With no settlement within 600, it picks the loaded village whose last chronicle entry
        // has the highest Day.
        var mind = near != null
            ? Society.MindFor(near)
            : Store.LoadedVillages
                .Where(v => v.Chronicle.Count > 0)
                .OrderByDescending(v => v.Chronicle[v.Chronicle.Count - 1].Day)
                .FirstOrDefault();
        if (mind != null && mind.Chronicle.Count > 0)
        {
            lines.Add(Words.Format(language, "minds_cmd_chronicle_title", new[] { mind.Name }));
            // Only the last `last` entries are shown, or all of them when there are fewer.
            foreach (var news in mind.Chronicle.Skip(Math.Max(0, mind.Chronicle.Count - last)))
                lines.Add("  " + Words.In(language, "minds_cmd_day") + " "
                    + news.Day.ToString(CultureInfo.InvariantCulture)
                    + ": " + Words.Format(language, news.Key, news.Args, Brain.Localized));
        }

        // Keeps slain rivals and living ones not gone, newest first, and at most six whatever
        // `last` is.
        var rivals = Rivals.Known()
            .Where(r => r.Dead || !r.Gone)
            .OrderByDescending(Latest)
            .Take(Math.Min(last, 6))
            .ToList();
        if (rivals.Count > 0)
        {
            lines.Add(Words.In(language, "minds_cmd_rival_news"));
            foreach (var rival in rivals)
            {
                // Slain outranks chief, and chief outranks a plain rise; an unknown slayer reads
                // as the localized "someone".
                var said = rival.Dead
                    ? new RivalNews("minds_rv_slain", new[] { rival.FullName,
                        rival.FellBy.Length > 0 ? rival.FellBy : Words.In(language, "minds_cmd_someone") })
                    : rival.Chief
                        ? new RivalNews("minds_rv_chief", new[] { rival.FullName,
                            Warband.BiomeKey(rival.Biome) })
                        : new RivalNews("minds_rv_rise", new[] { rival.FullName, rival.Kind,
                            Warband.BiomeKey(rival.Biome) });
                lines.Add("  " + Words.In(language, "minds_cmd_day") + " "
                    + Latest(rival).ToString(CultureInfo.InvariantCulture) + ": "
                    + Words.Format(language, said.Key, said.Args));
            }
        }

        // The no-chronicle line appears only when there is neither settlement news nor rival news.
        if (lines.Count == 0)
            lines.Add(Words.In(language, "minds_cmd_no_chronicle"));
        return lines;
    }
}
