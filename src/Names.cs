/*
 * Gives each generated villager one lasting name and shows it on hover. The first time For is
 * asked about an unnamed villager, the server (with the add-on on) picks a name. It records the
 * name in a per-world book file keyed by the villager's id, then sets it on the zdo directly or
 * sends it by RPC to the zdo's owner, whose OnName applies it. After that, reads take the name
 * from the zdo, and the postfix on Character.GetHoverName puts it into the hover text. Reset drops
 * the cached book, so the next read loads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Minds
{
    // Villager names. A generated villager keeps its body and looks and only gets a name.
    // The name is chosen on the server, written on the character's zdo where everyone can see it,
    // and written down on the world so nobody gets the same one twice. Turning the add-on off
    // never rewrites a name.
    public static class Names
    {
        public const string Key = "MPM_Name";
        public const string RpcName = "MPM_Name";

        // Written on the villager, so the name can be dressed for the body it came out with
        const string DressedKey = "MP_VillagerDressed";

        // The ones this world handed out, by villager, so a village either side of the map
        // borrows nothing. Every value in here is on the zdo as well; the file is the quick
        // way to remember them after a restart.
        static Dictionary<string, string> _book;

        // The book follows the world the game loaded
        public static void Reset()
        {
            _book = null;
        }

        static string BookPath()
        {
            return Path.Combine(Store.Folder(), "names.json");
        }

        static Dictionary<string, string> Book()
        {
            if (_book != null) { return _book; }
            _book = new Dictionary<string, string>(StringComparer.Ordinal);
            // A missing file is parsed as an empty string, and entries whose value is not a
            // non-empty string are dropped, so the book never returns an empty name.
            Dictionary<string, object> parsed =
                Json.Map(Json.Parse(Store.Read(BookPath()) ?? ""));
            if (parsed != null)
            {
                foreach (KeyValuePair<string, object> pair in parsed)
                {
                    string name = pair.Value as string;
                    if (name != null && name.Length > 0) { _book[pair.Key] = name; }
                }
            }
            return _book;
        }

        // What folk call this villager. The name the zdo carries, else its own. The server writes
        // the name once, and only when the add-on is on, because names go in a file next to the
        // world and a server with the add-on off writes nothing there.
        public static string For(ZDO zdo)
        {
            if (zdo == null) { return ""; }
            string stored = zdo.GetString(Key);
            if (stored.Length > 0) { return stored; }
            string own = Bridge.NameOf(zdo);
            if (!Brain.IsServer || !MindsSettings.On || !Bridge.IsVillager(zdo)) { return own; }

            // The book key joins the creator's user id, passed through Keys.Number, with the
            // object id, so each villager zdo gets its own entry.
            string owner = Keys.Number(zdo.m_uid.UserID) + "_"
                + zdo.m_uid.ID.ToString();
            Dictionary<string, string> book = Book();
            string chosen;
            if (!book.TryGetValue(owner, out chosen))
            {
                // The name is picked for the body the villager came out with
                bool woman = Naming.WomanBody(
                    zdo.GetInt(DressedKey) > 0,
                    zdo.GetInt(ZDOVars.s_modelIndex),
                    own);
                Vector3 at = zdo.GetPosition();
                Place place = Bridge.Near(at, Bridge.Reach);
                Vector3 centre = place != null ? place.Centre : at;
                // The seed mixes the village centre with the object id XORed with the user id cut
                // to 32 bits. When no place lies within Bridge.Reach, the villager's own position
                // stands in for the centre.
                uint seed = Naming.Seed(centre.x, centre.z, zdo.m_uid.ID ^ (uint)zdo.m_uid.UserID);
                chosen = Naming.Pick(woman, seed,
                    new HashSet<string>(book.Values, StringComparer.OrdinalIgnoreCase));
                book[owner] = chosen;
                // The whole book is rewritten for each new name, so the file holds every name
                // given so far.
                Store.Write(BookPath(), Json.Write(book.ToDictionary(p => p.Key, p => (object)p.Value)));
                Given.Add(own + " -> " + chosen + (woman ? " (female body)" : " (male body)"));
                Plugin.Log.LogInfo("Living Minds named a villager " + chosen
                    + " (was " + own + ", " + (woman ? "female" : "male") + " body)");
            }
            // Names found in the book are marked too, so a zdo that lacks its name gets it set
            // again.
            Mark(zdo, chosen);
            return chosen;
        }

        static void Mark(ZDO zdo, string name)
        {
            long owner = zdo.GetOwner();
            // An owner of 0, or this session, means this peer writes the zdo now. Any other owner
            // receives the name through RpcName and sets it in OnName.
            if (owner == 0 || owner == ZDOMan.GetSessionID())
            {
                zdo.Set(Key, name);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(zdo.m_uid);
            package.Write(name);
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner, RpcName, package);
        }

        // The owner applies the name
        public static void OnName(long sender, ZPackage package)
        {
            try
            {
                ZDOID uid = package.ReadZDOID();
                // The receiving side cleans the name again, with a limit of 40, and writes it only
                // to an owned villager zdo when the result is not empty. A malformed package ends
                // in the empty catch with no change.
                string name = Filter.Clean(package.ReadString(), 40);
                ZDO zdo = ZDOMan.instance?.GetZDO(uid);
                if (zdo != null && zdo.IsOwner() && name.Length > 0 && Bridge.IsVillager(zdo))
                {
                    zdo.Set(Key, name);
                }
            }
            catch (Exception)
            {
            }
        }

        // What the hover should read for this character. The name the zdo carries on this
        // client, or the word it had. Anything that is not a villager keeps its own word.
        public static string Hover(Character who, string shown)
        {
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string chosen = zdo != null ? zdo.GetString(Key) : "";
            return chosen.Length > 0 ? chosen : shown;
        }

        // Every name this world handed out, for the manual check in play
        public static readonly List<string> Given = new List<string>();
    }

    // Villagers show the name their zdo carries when you hover over them.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    public static class VillagerHoverName
    {
        /// <summary>
        /// Low priority runs this postfix after postfixes of normal priority, so the villager name
        /// replaces whatever they set.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                // NpcKind.Villager goes through TalkOn's default case, so names show only while
                // both the master switch and the village folk setting are on.
                if (!MindsSettings.On || !MindsSettings.TalkOn(NpcKind.Villager)) { return; }
                __result = Names.Hover(__instance, __result);
            }
            catch (Exception)
            {
            }
        }
    }
}
