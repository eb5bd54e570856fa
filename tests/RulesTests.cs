/*
 * Pins down the rules under the add-on's jobs by calling its static helpers directly, with no
 * running world. Covered are: reading whole and streamed service answers, shaping requests for
 * each service kind, choosing, storing and redacting keys, parsing replies, WAV round trips,
 * planning and applying village rounds, checking talk actions, the rate gate and rival taunts.
 * Each fact builds its own inputs. The key-store fact writes its files under a fresh random temp
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MidgardPlus.Minds;
using Xunit;

namespace MidgardPlus.Minds.Tests
{
    /// <summary>The rules the jobs rest on: the service's shapes, keys, replies, voices and village rounds.</summary>
    public class RulesTests
    {
        [Fact]
        public void AWholeAnswerIsReadOrItsFailureIsNamed()
        {
            // A 503 with an HTML body has no error JSON to quote, so the problem names the status
            // alone.
            Assert.False(Service.Read(ServiceKind.OpenAiCompatible, 503, "<html>down</html>", out _, out string problem));
            Assert.Equal("the service answered 503", problem);
            // A 401 with an error object ends its problem with the service's own message after a
            // colon, so only that ending is pinned.
            Assert.False(Service.Read(ServiceKind.OpenAiCompatible, 401, "{\"error\":{\"message\":\"bad key\"}}", out _, out problem));
            Assert.EndsWith(": bad key", problem);
            // Content that is only a space counts as no answer even with reasoning present, and
            // the problem points at the model's thinking instead of passing as an empty success.
            Assert.False(Service.Read(ServiceKind.OpenAiCompatible, 200, "{\"choices\":[{\"message\":{\"content\":\" \",\"reasoning\":\"hmm\"}}]}", out _, out problem));
            Assert.Contains("thinking", problem);
            // A refusal stop reason fails the read even though a text block is present.
            Assert.False(Service.Read(ServiceKind.Anthropic, 200, "{\"stop_reason\":\"refusal\",\"content\":[{\"type\":\"text\",\"text\":\"no\"}]}", out _, out problem));
            Assert.Equal("the service declined", problem);
            // Only text blocks are joined, with no separator added: "Hail " and "friend" give
            // "Hail friend", and the tool_use block between them adds nothing.
            Assert.True(Service.Read(ServiceKind.Anthropic, 200, "{\"content\":[{\"type\":\"text\",\"text\":\"Hail \"},{\"type\":\"tool_use\"},{\"type\":\"text\",\"text\":\"friend\"}]}", out string text, out _));
            Assert.Equal("Hail friend", text);
        }

        /// <summary>
        /// SseReader buffers what it is fed, so an event may be split anywhere and lines may end
        /// with CRLF or LF; text already received is kept when the stream ends early or reports an
        /// error.
        /// </summary>
        [Fact]
        public void AStreamIsReadAcrossSplitLinesAndKeepsWordsWhenItBreaksOff()
        {
            var openAi = new SseReader(ServiceKind.OpenAiCompatible);
            // The second event is cut inside the word choices, so the reader must hold the partial
            // line until the next Feed completes it.
            openAi.Feed("data: {\"choices\":[{\"delta\":{\"content\":\"Hai\"}}]}\r\n\r\ndata: {\"choi");
            // The final [DONE] has no line end after it, and Finish is called before Done is
            // checked so this unterminated last line is handled.
            openAi.Feed("ces\":[{\"delta\":{\"content\":\"l\"}}]}\n\ndata: [DONE]");
            openAi.Finish();
            Assert.True(openAi.Done);
            // The deltas "Hai" and "l" are joined in arrival order into "Hail".
            Assert.True(Service.ReadStream(ServiceKind.OpenAiCompatible, 200, openAi, out string text, out _));
            Assert.Equal("Hail", text);

            var anthropic = new SseReader(ServiceKind.Anthropic);
            // Anthropic-kind streams put an event line before each data line; only the text of the
            // text_delta is taken.
            anthropic.Feed("event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"delta\":{\"type\":\"text_delta\",\"text\":\"Half\"}}\n");
            // An error event after some text still lets ReadStream return true with the partial
            // "Half", while the error message goes into problem; no Finish is called here.
            anthropic.Feed("data: {\"type\":\"error\",\"error\":{\"message\":\"overloaded\"}}\n");
            Assert.True(Service.ReadStream(ServiceKind.Anthropic, 200, anthropic, out text, out string problem));
            Assert.Equal("Half", text);
            Assert.Contains("overloaded", problem);

            // A plain error body sent instead of a stream is still understood.
            var plain = new SseReader(ServiceKind.OpenAiCompatible);
            // With no data prefix the fed text is a bare JSON error body, and ReadStream still
            // reads it, so the 404 fails with the service's message.
            plain.Feed("{\"error\":{\"message\":\"no such model\"}}");
            Assert.False(Service.ReadStream(ServiceKind.OpenAiCompatible, 404, plain, out _, out problem));
            Assert.Contains("no such model", problem);
        }

        [Fact]
        public void RequestsTakeEachServicesShapeAndSendNoEmptyKey()
        {
            // The turns open with an assistant line and end with two user lines in a row, which
            // each service shape must reorder or merge.
            var turns = new List<Turn> { new Turn("assistant", "Welcome."), new Turn("user", "a"), new Turn("user", "b") };
            // For the Anthropic kind, messages is appended to the endpoint path, the system prompt
            // goes to a top-level system field, and with no Key set no x-api-key header is sent.
            var anthropic = Service.Build(new ServiceSetup { Kind = ServiceKind.Anthropic, Endpoint = "http://127.0.0.1:9/v1", Model = "m" }, "sys", turns, 100);
            Assert.Equal("http://127.0.0.1:9/v1/messages", anthropic.Url);
            Assert.DoesNotContain(anthropic.Headers, h => h.Key == "x-api-key");
            var body = Json.Map(Json.Parse(anthropic.Body));
            Assert.Equal("sys", Json.Text(body, "system"));
            // Three turns give three messages: a user message comes before the opening assistant
            // turn, and the two adjacent user turns merge into one joined by a newline, "a\nb".
            var messages = Json.Rows(body, "messages").Select(Json.Map).ToList();
            Assert.Equal(new[] { "user", "assistant", "user" }, messages.Select(m => Json.Text(m, "role")));
            Assert.Equal("a\nb", Json.Text(messages[2], "content"));

            // Kind is left unset here; the request built carries a Bearer header for the key and
            // puts the system prompt first as a message with role system, and the trailing true
            // turns on streaming.
            var local = Service.Build(new ServiceSetup { Endpoint = "http://localhost:11434/v1", Model = "m", Key = "k1" }, "sys", turns, 8, true);
            Assert.Contains(local.Headers, h => h.Key == "Authorization" && h.Value == "Bearer k1");
            var request = Json.Map(Json.Parse(local.Body));
            Assert.True(Json.Flag(request, "stream"));
            // The passed limit of 8 goes out as max_tokens 16 in this streaming case; only this
            // one pair is pinned.
            Assert.Equal(16, Json.Whole(request, "max_tokens"));
            Assert.Equal("system", Json.Text(Json.Map(Json.Rows(request, "messages")[0]), "role"));
            // The localhost endpoint gets a non-empty keep_alive, while the non-local endpoint
            // below gets an empty one.
            Assert.NotEqual("", Json.Text(request, "keep_alive"));
            var remote = Service.Build(new ServiceSetup { Endpoint = "https://example.org/v1", Model = "m", Key = "k1" }, "sys", turns, 100);
            Assert.Equal("", Json.Text(Json.Map(Json.Parse(remote.Body)), "keep_alive"));
        }

        [Fact]
        public void KeysComeFromTheVariableFirstAndNeverReachALog()
        {
            // The lookup returns " env " only for MY_KEY, so the variable wins over the saved key
            // and both come back trimmed.
            Assert.Equal("env", Service.KeyFrom(" saved ", "MY_KEY", n => n == "MY_KEY" ? " env " : null));
            // A variable that is only spaces counts as unset, so the trimmed saved key is used.
            Assert.Equal("saved", Service.KeyFrom(" saved ", "MY_KEY", n => "   "));
            // A lookup that throws IOException does not fail KeyFrom; the saved key is used.
            Assert.Equal("saved", Service.KeyFrom("saved", "MY_KEY", n => throw new IOException()));
            // Redact must strip the given key out of an error text before that text can be logged.
            Assert.DoesNotContain("sk-secret", Service.Redact("401 for sk-secret", "sk-secret"));
            // Without a key, Ready is false for a non-local endpoint and true for a loopback one,
            // so a local server needs no key.
            Assert.False(new ServiceSetup { Endpoint = "https://example.org/v1", Model = "m" }.Ready);
            Assert.True(new ServiceSetup { Endpoint = "http://127.0.0.1:5/v1", Model = "m" }.Ready);
            // A private network address does not count as local, unlike the loopback and localhost
            // endpoints above.
            Assert.False(Service.IsLocal("http://192.168.1.5:11434/v1"));
        }

        [Fact]
        public void OldConfigKeysMoveToTheStoreWithTheirComments()
        {
            // A fresh random folder under the temp path keeps this fact's files apart from every
            // other run.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minds-tests", Path.GetRandomFileName())).FullName;
            string config = Path.Combine(folder, "minds.cfg"), keys = Path.Combine(folder, "keys.txt");
            File.WriteAllText(config, "[Living Minds - Service]\n\n# The key\nAPI key = sk-old\n\nModel = m\n");
            // A voice key already in the store must survive the migration untouched by the old
            // Voice service key line.
            KeyStore.Set(keys, "voice", "kept");
            File.WriteAllText(config, File.ReadAllText(config) + "Voice service key = vk-old\n");
            // Migrate reports true when it moved something: the old API key becomes the chat key
            // in the store.
            Assert.True(KeyStore.Migrate(config, keys));
            Assert.Equal("sk-old", KeyStore.Get(keys, "chat"));
            Assert.Equal("kept", KeyStore.Get(keys, "voice"));
            // The config keeps its header and Model line; the comment above the key, the API key
            // line, the blank line after it and the Voice service key line are all removed.
            Assert.Equal("[Living Minds - Service]\n\nModel = m\n", File.ReadAllText(config));
            // A second run finds no old keys left and reports no change.
            Assert.False(KeyStore.Migrate(config, keys));
        }

        [Fact]
        public void RepliesAreReadWholeOrWhileTheyStream()
        {
            // The "Sure: " before the JSON object is skipped; the action POINT_BIOME comes out
            // lower-cased as point_biome, while about keeps its case.
            var reply = Replies.Parse("Sure: {\"say\": \"Go north.\", \"action\": \"POINT_BIOME\", \"about\": \"Swamp\"}");
            Assert.Equal(("Go north.", "point_biome", "Swamp", true), (reply.Say, reply.Action, reply.About, reply.Parsed));
            // Text with no JSON object becomes the say line, trimmed.
            Assert.Equal("Just words.", Replies.Parse(" Just words. ").Say);
            // The say string's closing quote has not arrived, so the text so far is returned and
            // closed stays false.
            Assert.Equal("Hail, trav", Replies.PartialSay("{\"say\": \"Hail, trav", out bool closed));
            Assert.False(closed);
            // Once the say string's closing quote arrives, closed is true even though the object
            // itself is still cut off.
            Assert.Equal("Hail", Replies.PartialSay("{\"say\":\"Hail\", \"act", out closed));
            Assert.True(closed);
        }

        [Fact]
        public void VoiceAudioSurvivesTheWavRoundTrip()
        {
            short[] pcm = { 0, 8000, -8000, 16000 };
            // Four 16-bit samples written at 24000 Hz read back as rate 24000, one channel and
            // four float samples.
            Assert.True(Speech.ReadWav(Speech.Wav(pcm, 24000), out float[] samples, out int rate, out int channels));
            Assert.Equal((24000, 1, 4), (rate, channels, samples.Length));
            // 16000 over the 16-bit full scale of 32768 is about 0.488, inside the accepted range.
            Assert.InRange(samples[3], 0.48f, 0.5f);
            // Three bytes cannot hold a WAV header, so ReadWav fails instead of throwing.
            Assert.False(Speech.ReadWav(new byte[] { 1, 2, 3 }, out _, out _, out _));
            // Normalize works in place; afterwards the peak must sit between 0.85 and 1.
            Speech.Normalize(samples);
            Assert.InRange(Speech.Peak(samples), 0.85f, 1f);
        }

        [Fact]
        public void AModelPlanKeepsOnlyRealFolkKnownGoalsAndOpenBuilds()
        {
            var village = VillageMind.Fresh("v", "Birchholm", "", 0f, 0f);
            village.Folk["1"] = new NpcMind { Name = "Gunnar", Role = "guard" };
            village.Folk["2"] = new NpcMind { Name = "Siv", Role = "child" };
            // Building is off for this round while farming is on.
            var input = new RoundInput { Village = village, Day = 3, Farm = true, Build = false };
            var plan = Planner.Parse("{\"goals\":[\"Food\",\"glory\",\"food\"],\"build\":\"house\",\"vote\":{\"pick\":\"Siv\"},"
                + "\"plans\":[{\"npc\":\"Gunnar (guard)\",\"do\":\"dance\"},{\"npc\":\"Gunnar\",\"do\":\"rest\"},{\"npc\":\"Loki\",\"do\":\"farm\"},{\"npc\":\"Siv\",\"do\":\"build\"}]}", input);
            // Goals are lower-cased, deduplicated and kept only when known: "Food" and "food"
            // become one "food", and "glory" is dropped.
            Assert.Equal(new[] { "food" }, plan.Goals);
            // The plan's house build is cleared, and the vote for Siv comes back with an empty
            // pick.
            Assert.Equal("", plan.Build);
            Assert.Equal("", plan.Pick);
            // Plans match folk by name, also when a role in brackets follows it; Loki is not in
            // the village and is dropped, Gunnar keeps one plan with "dance" turned into "work",
            // and Siv keeps "build".
            Assert.Equal(new[] { "Gunnar work", "Siv build" }, plan.Plans.Select(p => p.Npc + " " + p.Do));
            // A plan naming only unknown folk yields null instead of an empty plan.
            Assert.Null(Planner.Parse("{\"plans\":[{\"npc\":\"Loki\",\"do\":\"farm\"}]}", input));
            // Allowed turns build into help for Siv in this round, and craft into gather for
            // Gunnar.
            Assert.Equal("help", Planner.Allowed("build", village.Folk["2"], input));
            Assert.Equal("gather", Planner.Allowed("craft", village.Folk["1"], input));
        }

        [Fact]
        public void ARoundFeedsTheFolkAndPaysForWhatItOrders()
        {
            var village = VillageMind.Fresh("v", "Birchholm", "", 0f, 0f);
            // One raspberry is all the food stored for two folk.
            village.Stores["Raspberry"] = 1;
            village.Folk["1"] = new NpcMind { Name = "Gunnar", Role = "smith" };
            village.Folk["2"] = new NpcMind { Name = "Siv", Role = "farmer" };
            // PieceCost prices every piece at 10 wood, whatever the piece.
            var input = new RoundInput { Village = village, Day = 2, Farm = true, Build = true, PieceCost = p => new Dictionary<string, int> { ["Wood"] = 10 } };
            var plan = new RoundPlan { Build = "storage" };
            plan.Plans.Add(new NpcPlan { Npc = "Gunnar", Do = "build" });
            plan.Plans.Add(new NpcPlan { Npc = "Siv", Do = "gather" });
            var result = Round.Apply(input, plan);
            // A news item keyed minds_chr_hunger must come out with "1" as its second argument.
            Assert.Contains(result.News, n => n.Key == "minds_chr_hunger" && n.Args[1] == "1");
            // The storage build orders exactly one piece, the wooden chest prefab.
            Assert.Equal("piece_chest_wood", result.Orders.Single(o => o.Kind == "build").Pieces.Single().Prefab);
            // Wood ends at 12: the test reads it as 20 plus 2 less the chest's cost of 10.
            Assert.Equal(20 + 2 - 10, village.Count("Wood"));
        }

        [Fact]
        public void ATalkActionStandsOnlyOnWhatTheGroundsBack()
        {
            // Follow is turned down for a villager even with OwnsCompanion set, and Check answers
            // none.
            Assert.Equal("none", Replies.Check("follow", NpcKind.Villager, new Grounds { OwnsCompanion = true }));
            // A standing of -20 alone does not back a hostile action.
            Assert.Equal("none", Replies.Check("hostile", NpcKind.Villager, new Grounds { Standing = -20 }));
            // An insult does, and the action is trimmed and lower-cased before it is checked.
            Assert.Equal("hostile", Replies.Check(" HOSTILE ", NpcKind.Villager, new Grounds { Insulted = true }));
            // A trader may refuse trade at a standing of -1.
            Assert.Equal("refuse_trade", Replies.Check("refuse_trade", NpcKind.Trader, new Grounds { Standing = -1 }));
            // A null Grounds gives none for offer_work, so missing grounds do not throw.
            Assert.Equal("none", Replies.Check("offer_work", NpcKind.Villager, null));
            // Pick finds a listed biome inside free text such as "the swamp!" and returns the
            // list's spelling; text with no match gives an empty string.
            Assert.Equal("Swamp", Replies.Pick("the swamp!", TalkAction.Biomes, null));
            Assert.Equal("", Replies.Pick("the moon", TalkAction.Biomes, null));
        }

        [Fact]
        public void TheRateGateCountsEachOneWithinItsWindow()
        {
            var gate = new RateGate();
            // With a limit of 2 per 60 seconds, the calls for p at 0 and 1 fill its count.
            Assert.True(gate.Allow("p", 0, 2, 60));
            Assert.True(gate.Allow("p", 1, 2, 60));
            // The third call for p at 2 is still inside the window and is refused.
            Assert.False(gate.Allow("p", 2, 2, 60));
            // Each key keeps its own count, so q is allowed at the same time p is refused.
            Assert.True(gate.Allow("q", 2, 2, 60));
            // At 61 the call made at 0 has left the 60-second window, so p is allowed again.
            Assert.True(gate.Allow("p", 61, 2, 60));
        }

        [Fact]
        public void ARivalTauntsOnlyWithWhatHappened()
        {
            var rival = Warband.Make("rv_1", "Greydwarf", "Greydwarf", "BlackForest", 7);
            // A new rival with no history offers only the first-meeting set.
            Assert.Equal(Warband.FirstMeeting, Warband.TauntChoices(rival, "p1"));
            var other = Warband.Make("rv_2", "Greydwarf", "Greydwarf", "BlackForest", 9);
            // A duel between two rivals in the biome adds nothing either may taunt p1 with, so
            // both still offer only the first-meeting set.
            Warband.Duel(new List<Rival> { rival, other }, "BlackForest", 1);
            Assert.Equal(Warband.FirstMeeting, Warband.TauntChoices(rival, "p1"));
            Assert.Equal(Warband.FirstMeeting, Warband.TauntChoices(other, "p1"));
            rival.Wins++;
            rival.LastWeapon = "Axe";
            // After a win and a known weapon, four taunt keys are offered, in this order.
            Assert.Equal(new[] { "minds_taunt_1", "minds_taunt_3", "minds_taunt_4", "minds_taunt_2" }, Warband.TauntChoices(rival, "p1"));
            var taunt = Warband.Taunt(rival, "p1", 3);
            // The taunt is stored as formatted English text together with its language, so
            // TauntStillTrue can test it later.
            rival.Taunt = Words.Format("English", taunt.Key, taunt.Args);
            rival.TauntLanguage = "English";
            Assert.True(Warband.TauntStillTrue(rival, "p1", "English"));
            // Once the rival has an escape recorded, the stored taunt no longer holds.
            rival.Escapes = 1;
            Assert.False(Warband.TauntStillTrue(rival, "p1", "English"));
            // A biome name becomes a key by lower-casing it after the minds_biome_ prefix.
            Assert.Equal("minds_biome_blackforest", Warband.BiomeKey(rival.Biome));
        }
    }
}
