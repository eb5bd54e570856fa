/*
 * Drives the whole add-on inside the start example's world. Each fact acts as the player would,
 * typing lines and pressing keys through World.Act and waiting through World.Until, which ticks
 * frames for up to 20 real seconds. The world is brought up once and then shared, along with the
 * store and static counters such as answer and play counts. The assembly attribute therefore turns
 * off parallel runs. Facts compare against counts taken before they act, so what earlier facts
 * left behind does not break them.
 */
using System;
using System.IO;
using Object = UnityEngine.Object;
using System.Linq;
using HarmonyLib;
using MidgardPlus.Minds;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidgardPlus.Minds.Tests
{
    /// <summary>The jobs, each run from the start example as the player drives it.</summary>
    public class StartTests
    {
        /// <summary>
        /// Every test instance calls Up, but Up returns at once after its first call, so the world
        /// starts once per run.
        /// </summary>
        public StartTests() { World.Up(); }

        [Fact]
        public void PluginRegistersAndPatchesTheGame()
        {
            Assert.True(Plugin.Registered);
            Assert.Contains(Plugin.Guid, Api.MidgardApi.Registered);
            // The game patch is checked directly: Trader.Interact must carry at least one Harmony
            // prefix.
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(Trader).GetMethod("Interact")).Prefixes);
        }

        [Fact]
        public void TalkWithAVillagerGetsTheServiceReplyAndIsRemembered()
        {
            Assert.True(World.TalkInTheVillage("Hail, how goes the harvest?"));
            Assert.Contains("how goes the harvest", ChatLine.LastSaid);
            // The answer must not have come from the fallback path.
            Assert.False(ChatLine.LastFallback);
            // The said line must land in a villager's recent turns for some player.
            Assert.Contains(Store.AllNpcs(), n => n.Kind == NpcKind.Villager
                && n.Players.Values.Any(p => p.Recent.Any(t => t.Text.Contains("how goes the harvest"))));
        }

        [Fact]
        public void WithVoicesOnTheReplyIsSpokenByTheVoiceService()
        {
            // The local engine's packages count as fetched, so no run goes to their download
            // address; the engine itself cannot load here, and the cloud voice speaks.
            foreach (string package in new[] { Voice.SherpaPackage, Voice.KokoroPackage })
                Directory.CreateDirectory(Path.Combine(Voice.Folder(), package));
            // Played is a running count, so the test compares against its value before talking.
            int before = Voice.Played;
            // Voices are switched off again in finally, so later facts talk without them even if
            // this one fails.
            Voice.On.Value = true;
            try
            {
                Assert.True(World.TalkInTheVillage("Speak up, friend."));
                // Playback can come after the text answer, so the test waits for the count to
                // rise.
                Assert.True(World.Until(() => Voice.Played > before));
            }
            finally { Voice.On.Value = false; }
        }

        [Fact]
        public void LeavingTheWorldWritesWhatTheFolkRememberToDisk()
        {
            Assert.True(World.TalkInTheVillage("Remember the red shield."));
            string folder = Store.Folder();
            // Raising the world-left event makes the add-on write its memory; a JSON file under
            // the store folder must then hold the remembered words.
            Api.MidgardApi.RaiseWorldLeft();
            Assert.Contains(Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("red shield"));
        }

        [Fact]
        public void AVillageRoundPlansChoosesACaptainAndBuildsThenClearTakesItDown()
        {
            var places = Bridge.Places().ToList();
            // A village plans with the service only while no other call is out.
            Assert.True(World.Until(() => Caller.Running == 0));
            RoundResult result = null;
            RoundPlan planned = null;
            Society.RunRound(places[0], places, (mind, plan, done) => { planned = plan; result = done; });
            Assert.True(World.Until(() => result != null));
            Assert.True(planned.FromModel);
            // The plan must be marked FromModel, and its vote pick becomes the village captain.
            Assert.Equal(planned.Pick, Store.Village(places[0].Key).Captain);
            // Built pieces appear over later frames, and minds_clear must take every one of them
            // down.
            Assert.True(World.Until(() => Object.FindObjectsOfType<Piece>().Any()));
            World.Act("cmd minds_clear");
            Assert.True(World.Until(() => !Object.FindObjectsOfType<Piece>().Any()));
        }

        [Fact]
        public void ACreatureThatKillsThePlayerRisesAsARivalAndFallsWhenSlain()
        {
            // Dying must make a Greydwarf rival known; going to -3 -2 and killing it must then
            // mark that rival dead.
            World.Act("die");
            Assert.True(World.Until(() => Rivals.Known().Any(r => r.Kind == "Greydwarf")));
            World.Act("go -3 -2", "kill Greydwarf");
            Assert.True(World.Until(() => Rivals.Known().Any(r => r.Kind == "Greydwarf" && r.Dead)));
        }

        [Fact]
        public void ATraderRemembersWhatThePlayerBought()
        {
            // Buying at the trader must leave a ledger line naming a Tankard.
            World.Act("go 3 1", "buy");
            Assert.True(World.Until(() => Store.AllNpcs().Any(n => n.Kind == NpcKind.Trader
                && n.Players.Values.Any(p => p.Ledger.Any(l => l.Contains("Tankard"))))));
        }

        [Fact]
        public void AFarmingVillagePlantsItsFieldAndPickingItsCropIsTheft()
        {
            var places = Bridge.Places().ToList();
            // Rounds run until a plant exists, at most four of them, with a short wait after each.
            for (int round = 0; round < 4 && !Object.FindObjectsOfType<Plant>().Any(); round++)
            {
                RoundResult result = null;
                Society.RunRound(places[0], places, (mind, plan, done) => result = done);
                Assert.True(World.Until(() => result != null));
                World.Act("wait 0.3");
            }
            var village = Store.Village(places[0].Key);
            var slot = village.Fields.First(f => f.Planted);
            // An hour passes, the player walks to the first planted slot and picks; coordinates
            // are formatted invariantly so the command always uses a dot for decimals.
            World.Act("hours 1", FormattableString.Invariant($"go {slot.X} {slot.Z}"), "pick");
            Assert.True(World.Until(() => village.Players.Values.Any(d => d.Theft > 0)));
        }

        [Fact]
        public void ConsoleCommandsAnswerAndForget()
        {
            // minds_forget, run in the village, must drop Ragna from every NPC's memory, and the
            // console must say so.
            World.Act("go 18 0", "cmd minds_chronicle", "cmd minds_forget");
            Assert.True(World.Until(() => Console.instance.m_chatBuffer.Any(l => l.Contains("forgot Ragna"))));
            // The chronicle answer depends on what has happened so far, so any of its three
            // openings is accepted.
            Assert.Contains(Console.instance.m_chatBuffer, l => l.StartsWith("The chronicle of") || l == "Rivals:" || l.StartsWith("No village news"));
            Assert.DoesNotContain(Store.AllNpcs(), n => n.Players.Values.Any(p => p.Name == "Ragna"));
        }

        [Fact]
        public void TheKeyWindowSavesTheKeyInTheUserFolder()
        {
            // Alt+K opens the key window; the typed key is saved as the chat key when Enter is
            // pressed.
            World.Act("key Alt+K", "type sk-local-test", "key Enter", "key Esc");
            Assert.Equal("sk-local-test", KeyStore.Get(KeyStore.DefaultPath(), "chat"));
            // World.Up points XDG_CONFIG_HOME into the test's own folder, so the key file must lie
            // under it.
            Assert.StartsWith(System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), KeyStore.DefaultPath());
        }

        [Fact]
        public void HoverTextNamesTheTalkKey()
        {
            World.Act("go 3 1");
            var trader = Object.FindObjectsOfType<Trader>().First();
            // The trader's hover text must include the translated talk hover line.
            Assert.Contains(Api.TextApi.T("minds_talk_hover"), trader.GetHoverText());
        }
    }
}
