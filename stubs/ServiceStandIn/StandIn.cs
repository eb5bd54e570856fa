/*
 * Stand-in for the hosted services the add-on calls over HTTP: an OpenAI-compatible and an
 * Anthropic language-model service, and the two voice services. It listens on 127.0.0.1 only and
 * answers from what each request says: the JSON template the prompt asks for is filled from the
 * prompt's own lists (speaker, folk, plans, goals, actions), and audio grows with the text.
 * A request it cannot read gets an HTTP 400. Any key, or none, is taken and never checked.
 * Usage: dotnet run --project stubs/ServiceStandIn -- <port>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace ServiceStandIn
{
    /// <summary>
    /// Answers language-model and voice requests with replies built only from the request's own
    /// text. Start runs a listener thread that hands each request to Answer on the thread pool.
    /// Answer picks a route by path suffix. Model gathers the system text and the last user message
    /// for Reply, and the voice routes turn the input text into a tone. The model name in a request
    /// is never read.
    /// </summary>
    public static class StandIn
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
            Start(port);
            Console.WriteLine("Service stand-in on http://127.0.0.1:" + port + "/v1");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the loopback port and answers each request on the thread pool.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JsonObject request = Parse(body);
                if (request == null) { Error(response, 400, "the request is not a JSON object"); return; }
                if (path.EndsWith("/chat/completions")) Model(response, request, false);
                else if (path.EndsWith("/messages")) Model(response, request, true);
                else if (path.EndsWith("/audio/speech")) Send(response, "audio/wav", Wav(Tone(Text(request, "input")), 24000));
                else if (path.Contains("/text-to-speech/")) Send(response, "audio/pcm", Pcm(Tone(Text(request, "text"))));
                else Error(response, 404, "no such route: " + path);
            }
            catch (Exception exception) { Error(response, 400, exception.Message); }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        static JsonObject Parse(string body)
        {
            try { return JsonNode.Parse(body) as JsonObject; } catch (JsonException) { return null; }
        }

        static string Text(JsonObject node, string name)
        {
            string text = node[name]?.GetValueKind() == JsonValueKind.String ? (string)node[name] : null;
            if (string.IsNullOrEmpty(text)) throw new InvalidDataException("the request has no " + name);
            return text;
        }

        static void Model(HttpListenerResponse response, JsonObject request, bool anthropic)
        {
            var messages = request["messages"] as JsonArray;
            if (messages == null || messages.Count == 0) { Error(response, 400, "the request has no messages"); return; }
            string system = anthropic ? (string)request["system"] ?? "" : "";
            string user = "";
            foreach (JsonNode message in messages)
            {
                // Content must be a plain string. Both hosted model services also accept an array
                // of content blocks; here that fails in the cast and ends as a 400.
                string role = (string)message["role"], content = (string)message["content"] ?? "";
                if (role == "system") system += content;
                else if (role == "user") user = content;
            }
            string reply = Reply(system, user);
            bool stream = request["stream"]?.GetValueKind() == JsonValueKind.True;
            if (!stream)
            {
                // Neither shape carries the id, model or usage fields that the hosted services
                // include in a whole reply.
                var whole = anthropic
                    ? new JsonObject { ["type"] = "message", ["role"] = "assistant", ["stop_reason"] = "end_turn",
                        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }) }
                    : new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["finish_reason"] = "stop",
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply } }) };
                Send(response, "application/json", Encoding.UTF8.GetBytes(whole.ToJsonString()));
                return;
            }
            // The Anthropic-style stream here sends only content_block_delta events and a closing
            // message_stop, each as a bare data: line. It sends no event: lines and none of
            // message_start, content_block_start, content_block_stop or message_delta, which the
            // hosted service sends.
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            var output = response.OutputStream;
            void Event(JsonNode data) { var bytes = Encoding.UTF8.GetBytes("data: " + data.ToJsonString() + "\n\n"); output.Write(bytes, 0, bytes.Length); output.Flush(); }
            for (int at = 0; at < reply.Length; at += 12)
            {
                string piece = reply.Substring(at, Math.Min(12, reply.Length - at));
                Event(anthropic
                    ? new JsonObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece } }
                    : new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["content"] = piece } }) });
            }
            if (anthropic) Event(new JsonObject { ["type"] = "message_stop" });
            else { var done = Encoding.UTF8.GetBytes("data: [DONE]\n\n"); output.Write(done, 0, done.Length); }
        }

        /// <summary>Fills whatever the prompt asks for from the prompt's own words.</summary>
        public static string Reply(string system, string user)
        {
            string page = system + "\n" + user;
            if (page.Contains("\"plans\"")) return Plan(page);
            string said = Last(user);
            if (page.Contains("\"say\""))
            {
                string name = After(system, "You are ", ",");
                string[] actions = Listed(page, "You may also choose one action:").Select(l => l.Split(':')[0]).ToArray();
                string action = actions.FirstOrDefault(a => a != "none" && Words(said).Contains(a.Split('_')[0])) ?? (actions.Contains("none") ? "none" : actions.FirstOrDefault() ?? "none");
                string about = "";
                if (action == "point_biome") about = Options(After(page, "put its name in about, one of ", "\n")).FirstOrDefault(b => said.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0) ?? "Meadows";
                if (action == "hint_item") about = Options(After(page, "what you sell: ", "\n")).FirstOrDefault() ?? "";
                string say = name + " hears you. " + (said.Length > 0 ? "You speak of " + Snippet(said) + ", traveller." : "Speak, traveller.");
                return new JsonObject { ["say"] = say, ["action"] = action, ["about"] = about }.ToJsonString();
            }
            if (page.Contains("Write one short taunt"))
            {
                string rival = After(page, "You are ", ",");
                string fact = Listed(page, "The facts, and the only things you may claim:").FirstOrDefault() ?? "";
                return After(page, "shout at ", " before") + ", " + rival + " is waiting. " + fact;
            }
            if (page.Contains("Write what you will remember about "))
                return After(page, "Write what you will remember about ", " after") + " talked with me. They said: " + Snippet(Last(After(page, "The talk:\n", "\u0000"))) + ".";
            if (page.Contains("Answer with one word")) return "Ready.";
            return "You said: " + Snippet(said);
        }

        static string Plan(string page)
        {
            var folk = Listed(page, "The folk:").Select(l => (Name: l.Split(',')[0].Trim(), Role: After(l, ", ", ":"))).ToList();
            var plans = Listed(page, "from this list only:").Select(l => l.Split(':')[0]).ToList();
            var goals = Options(After(page, "Goals may only be: ", ".\n"));
            var built = Options(After(page, "Built: ", ". Workbench"));
            var builds = Options(After(page, "What to build next may only be: ", ".\n").Replace(" or none", "")).Where(b => !built.Contains(b));
            var rows = new JsonArray();
            // Folk whose role names no plan take the village's work in turn.
            var spare = new[] { "build", "craft", "farm", "gather" }.Where(plans.Contains).DefaultIfEmpty(plans.FirstOrDefault()).ToList();
            for (int i = 0, next = 0; i < folk.Count && plans.Count > 0; i++)
            {
                string plan = plans.FirstOrDefault(p => folk[i].Role.StartsWith(p, StringComparison.Ordinal))
                    ?? (folk[i].Role == "child" && plans.Contains("help") ? "help" : spare[next++ % spare.Count]);
                rows.Add(new JsonObject { ["npc"] = folk[i].Name, ["do"] = plan, ["with"] = "", ["why"] = "fits a " + folk[i].Role });
            }
            var chosen = new JsonArray();
            bool threat = !page.Contains("Threats: none.");
            foreach (string goal in goals.Where(g => g == "food" || (g == "safety" && threat)).DefaultIfEmpty(goals.FirstOrDefault()).Where(g => g != null)) chosen.Add(goal);
            var captain = folk.FirstOrDefault(f => f.Role == "guard").Name ?? folk.FirstOrDefault().Name ?? "";
            return new JsonObject
            {
                ["goals"] = chosen, ["build"] = builds.FirstOrDefault(b => b != "none") ?? "none",
                ["vote"] = new JsonObject { ["post"] = "guard captain", ["pick"] = captain }, ["plans"] = rows
            }.ToJsonString();
        }

        /// <summary>The "- " lines that follow a heading line.</summary>
        static List<string> Listed(string page, string heading)
        {
            int at = page.IndexOf(heading, StringComparison.Ordinal);
            if (at < 0) return new List<string>();
            return page.Substring(at).Split('\n').Skip(1).TakeWhile(l => l.StartsWith("- ")).Select(l => l.Substring(2)).ToList();
        }

        static string After(string text, string start, string end)
        {
            int at = text.IndexOf(start, StringComparison.Ordinal);
            if (at < 0) return "";
            at += start.Length;
            int stop = text.IndexOf(end, at, StringComparison.Ordinal);
            return (stop < 0 ? text.Substring(at) : text.Substring(at, stop - at)).Trim();
        }

        static List<string> Options(string list) => list.Split(',').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
        static string Last(string text) => text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        static List<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), "[a-z]+").Select(m => m.Value).ToList();
        static string Snippet(string text) => string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8)).TrimEnd('.', '?', '!', ',');

        /// <summary>A hum whose pitch follows the letters, 60 ms for each one.</summary>
        static short[] Tone(string text)
        {
            var samples = new short[Math.Max(1, text.Length) * 1440];
            for (int i = 0; i < samples.Length; i++)
            {
                double pitch = 110 + 4 * (text[Math.Min(text.Length - 1, i / 1440)] % 32);
                samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * pitch * i / 24000.0));
            }
            return samples;
        }

        static byte[] Pcm(short[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        static byte[] Wav(short[] samples, int rate)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples.Length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples.Length * 2); writer.Write(Pcm(samples));
            return stream.ToArray();
        }

        static void Send(HttpListenerResponse response, string type, byte[] data)
        {
            response.ContentType = type;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        static void Error(HttpListenerResponse response, int status, string message)
        {
            try
            {
                response.StatusCode = status;
                Send(response, "application/json", Encoding.UTF8.GetBytes(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString()));
            }
            catch (Exception) { }
        }
    }
}
