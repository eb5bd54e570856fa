/*
 * Turns a folk's text reply into speech that plays from a 3D sound source attached to that folk.
 * Say and Shout filter by the settings and hand the text to Queue. Queue splits the text into
 * sentences and makes one Job per sentence. Each job goes either to a Cloud coroutine or to the
 * Work queue for the local worker thread. Fetch downloads and unpacks the library and the models,
 * then starts the worker, which loads the engine and makes or reads cached wav files. Tick, run
 * from the frame loop, plays each folk's oldest finished line once that folk's source is quiet;
 * Lines and Sources are used only by Queue, Tick and Reset, never by the worker, which hands
 * results back through Job fields and Finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace MidgardPlus.Minds
{
    // Folk out loud, on the player's own machine. Words are never sent anywhere.
    //
    // A sherpa-onnx library and a model of free voices are downloaded once into the
    // BepInEx cache folder and then nothing leaves the computer. Every line is made to a
    // wav file first and kept there, so a line is only ever made once. Speaking never
    // waits for a game call: lines are made on a worker thread and those already made are
    // picked up from the frame loop.
    //
    // A voice service is offered too. It is the same shape as the word backends and falls
    // back to the local voices whenever it cannot be reached.
    public static class Voice
    {
        /// <summary>
        /// The package name is the folder Fetch checks for, the stem of its downloaded archive, and
        /// the parent of the lib folder Run loads the engine from, so renaming it means a fresh
        /// download.
        /// </summary>
        public const string SherpaPackage = "sherpa-onnx-v1.13.8-win-x64-shared-MT-Release";
        public const string SherpaUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/v1.13.8/" + SherpaPackage + ".tar.bz2";
        /// <summary>
        /// Both the cache folder name and the archive name that Fetch appends to ModelsUrl.
        /// </summary>
        public const string KokoroPackage = "kokoro-int8-multi-lang-v1_0";
        public const string ModelsUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/tts-models/";
        // Used in Russian in place of the English voice.
        public const string RussianPackage = "vits-piper-ru_RU-denis-medium";

        /// <summary>
        /// Master switch: Say, Shout and Warm all return early while it is still null (before Bind)
        /// or false.
        /// </summary>
        public static ConfigEntry<bool> On;
        public static ConfigEntry<int> Volume;
        public static ConfigEntry<bool> Folk;
        public static ConfigEntry<bool> Companions;
        public static ConfigEntry<bool> Traders;
        public static ConfigEntry<bool> Ravens;
        public static ConfigEntry<bool> Dvergr;
        public static ConfigEntry<bool> Others;
        public static ConfigEntry<bool> RivalVoices;
        /// <summary>
        /// Any value other than LocalName sends new lines to Cloud in Queue; the three accepted
        /// values are the name constants below and are compared by exact string equality.
        /// </summary>
        public static ConfigEntry<string> Source;
        public static ConfigEntry<string> CloudEndpoint;
        public static ConfigEntry<string> CloudModel;
        public static ConfigEntry<string> CloudVoice;
        public static ConfigEntry<string> CloudKeyVariable;

        public const string LocalName = "Local";
        public const string OpenAiName = "OpenAI compatible";
        public const string ElevenName = "ElevenLabs";
        // The key the voice services may be given through, tried first.
        public const string KeyVariable = "MIDGARDPLUS_MINDS_VOICE_KEY";

        /// <summary>
        /// Jobs waiting for the local worker, filled by Queue and by Cloud when a service fails.
        /// Nothing in this class marks it complete, so Run waits on it for as long as the worker
        /// thread lives.
        /// </summary>
        private static readonly BlockingCollection<Job> Work = new BlockingCollection<Job>();
        /// <summary>
        /// Results handed back from the worker and the cloud coroutines. Tick drains it but only
        /// reports engine failures (jobs with no Speaker); playback itself is driven by the Done
        /// flag on the jobs held in Lines.
        /// </summary>
        private static readonly ConcurrentQueue<Job> Finished = new ConcurrentQueue<Job>();
        /// <summary>
        /// Per speaker, that folk's jobs in speaking order; only the head of each list can play.
        /// </summary>
        private static readonly Dictionary<GameObject, List<Job>> Lines = new Dictionary<GameObject, List<Job>>();
        /// <summary>
        /// One AudioSource per speaker, made on first use by SourceOf.
        /// </summary>
        private static readonly Dictionary<GameObject, AudioSource> Sources = new Dictionary<GameObject, AudioSource>();
        private static Thread _worker;
        private static SherpaVoice _kokoro;
        private static SherpaVoice _russian;
        /// <summary>
        /// The language the kokoro model was loaded with; Make fails any kokoro job whose spec asks
        /// for another language.
        /// </summary>
        private static string _kokoroLang = "";
        /// <summary>
        /// Volatile because it is written by the worker thread and the fetch coroutine and may be
        /// read by State at any time.
        /// </summary>
        private static volatile string _state = "off";
        /// <summary>
        /// True while Fetch runs, so Ensure does not start a second download of the same packages.
        /// </summary>
        private static bool _fetching;

        public static string State { get { return _state; } }
        public static string LastLine = "";
        public static string LastFile = "";
        public static string LastVoice = "";
        /// <summary>
        /// -120 dB stands for "nothing played yet" until Play records real peaks.
        /// </summary>
        public static float LastPeakDb = -120f;
        public static float LastPeakBeforeDb = -120f;
        /// <summary>
        /// One readable description per distinct voice pick, added by Queue.
        /// </summary>
        public static readonly List<string> Chosen = new List<string>();
        /// <summary>
        /// key|role|speaker strings already reported, so each pick is logged and added to Chosen
        /// once.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Looked up once through reflection by its exact (float[], int) signature; Play calls it
        /// to fill each clip.
        /// </summary>
        private static readonly MethodInfo SetData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });

        /// <summary>
        /// Binds every voice setting under one section and registers each with MindsSettings under
        /// a short id. It must run before Say, Shout or Warm can do anything, since they treat a
        /// null On as off.
        /// </summary>
        public static void Bind(ConfigFile file)
        {
            On = file.Bind("Living Minds - Voice", "Voices", false,
                "Folk speak their replies out loud. The voice runs on your own computer and nothing is sent anywhere. The first time it is on, about 180 MB of free voice files are fetched once into the BepInEx cache folder.");
            Volume = file.Bind("Living Minds - Voice", "Voice volume", 100,
                new ConfigDescription("How loud the voices are. The game volume still applies.",
                    new AcceptableValueRange<int>(0, 100)));
            Folk = file.Bind("Living Minds - Voice", "Village folk speak", true, "Village folk speak their replies.");
            Companions = file.Bind("Living Minds - Voice", "Companions speak", true, "Companions speak their replies.");
            Traders = file.Bind("Living Minds - Voice", "Traders speak", true, "Haldor, Hildir and the Bog Witch speak their replies.");
            Ravens = file.Bind("Living Minds - Voice", "Ravens speak", true, "Hugin and Munin speak their hints.");
            Dvergr = file.Bind("Living Minds - Voice", "Dvergr speak", true, "Peaceful Dvergr speak their replies.");
            Others = file.Bind("Living Minds - Voice", "Other folk speak", true, "Other friendly folk speak their replies.");
            RivalVoices = file.Bind("Living Minds - Voice", "Rivals shout", true, "Rivals shout their taunts out loud.");
            Source = file.Bind("Living Minds - Voice", "Voice source", LocalName,
                new ConfigDescription("Local uses the free voices on your computer. The others use a paid voice service with your own key and fall back to the local voices when it fails.",
                    new AcceptableValueList<string>(LocalName, OpenAiName, ElevenName)));
            CloudEndpoint = file.Bind("Living Minds - Voice", "Voice service endpoint", "", "Only for a voice service. Empty means the service's own address.");
            CloudModel = file.Bind("Living Minds - Voice", "Voice service model", "", "Only for a voice service, for example tts-1 or eleven_multilingual_v2.");
            CloudVoice = file.Bind("Living Minds - Voice", "Voice service voice", "", "Only for a voice service: the voice name or id to use.");
            CloudKeyVariable = file.Bind("Living Minds - Voice", "Voice service key variable", KeyVariable,
                "The environment variable the voice service key is read from first. When it is empty the key saved in your user folder is used.");
            // The section and key strings must match the Bind calls above exactly, or the short id
            // points at no setting.
            MindsSettings.Add("Living Minds - Voice", "Voices", "voice");
            MindsSettings.Add("Living Minds - Voice", "Voice volume", "voice_volume");
            MindsSettings.Add("Living Minds - Voice", "Village folk speak", "voice_folk");
            MindsSettings.Add("Living Minds - Voice", "Companions speak", "voice_companions");
            MindsSettings.Add("Living Minds - Voice", "Traders speak", "voice_traders");
            MindsSettings.Add("Living Minds - Voice", "Ravens speak", "voice_ravens");
            MindsSettings.Add("Living Minds - Voice", "Dvergr speak", "voice_dvergr");
            MindsSettings.Add("Living Minds - Voice", "Other folk speak", "voice_others");
            MindsSettings.Add("Living Minds - Voice", "Rivals shout", "voice_rivals");
            MindsSettings.Add("Living Minds - Voice", "Voice source", "voice_source");
            MindsSettings.Add("Living Minds - Voice", "Voice service endpoint", "voice_cloud_endpoint");
            MindsSettings.Add("Living Minds - Voice", "Voice service model", "voice_cloud_model");
            MindsSettings.Add("Living Minds - Voice", "Voice service voice", "voice_cloud_voice");
            MindsSettings.Add("Living Minds - Voice", "Voice service key variable", "voice_cloud_key_variable");
        }

        /// <summary>
        /// Everything lives here: one folder per unpacked package, the archives while they
        /// download, and the lines subfolder of cached sentences.
        /// </summary>
        public static string Folder()
        {
            return Path.Combine(Paths.CachePath, "midgardplus-minds-voice");
        }

        /// <summary>
        /// Any kind not tested here, village folk included, falls back to the Folk switch; for
        /// example NpcKind.Raven reads Ravens.Value.
        /// </summary>
        public static bool GroupOn(NpcKind kind)
        {
            return kind == NpcKind.Companion ? Companions.Value
                : kind == NpcKind.Trader ? Traders.Value
                : kind == NpcKind.Raven ? Ravens.Value
                : kind == NpcKind.Dvergr ? Dvergr.Value
                : kind == NpcKind.Other ? Others.Value : Folk.Value;
        }

        /// <summary>Speak a folk's reply out loud as well as showing it.</summary>
        public static void Say(GameObject speaker, string text, string role, string key, NpcKind kind, bool append = false)
        {
            // Empty or whitespace text and muted groups are dropped before any voice is picked or
            // any download is started.
            if (On == null || !On.Value || speaker == null || string.IsNullOrWhiteSpace(text) || !GroupOn(kind))
            {
                return;
            }
            Queue(speaker, text, role, key, append);
        }

        /// <summary>Called when the village is entered so the voices are ready before the first reply.</summary>
        public static void Warm()
        {
            // Only the local source warms up ahead of time; with a voice service the download
            // still starts on the first line, because Queue always ends with Ensure.
            if (On != null && On.Value && Source != null && Source.Value == LocalName)
            {
                Ensure();
            }
        }

        /// <summary>A rival's taunt, said out loud when the village is entered.</summary>
        public static void Shout(GameObject speaker, string text, string key)
        {
            // Rivals are governed by RivalVoices alone; GroupOn is not consulted for them.
            if (On == null || !On.Value || RivalVoices == null || !RivalVoices.Value || speaker == null)
            {
                return;
            }
            Queue(speaker, text, "rival", key, false);
        }

        private static void Queue(GameObject speaker, string text, string role, string key, bool append)
        {
            // A null language from TextApi counts as English for voice picking.
            string language = TextApi.Current() ?? "English";
            int sex = SexOf(speaker);
            VoiceSpec spec = Speech.Pick(role, key, language, sex);
            // The same folk speaking with the same role and voice yields the same string, so
            // repeated lines are not logged again.
            string told = key + "|" + role + "|" + spec.SpeakerName;
            if (Told.Add(told))
            {
                // Maps SexOf's codes for the log: 2 is female, 1 male, 0 unknown.
                string line = key + " (" + role + ", body " + (sex == 2 ? "female" : sex == 1 ? "male" : "unknown")
                    + ") speaks with " + spec.Engine + " " + spec.SpeakerName + " id " + spec.Speaker
                    + " pitch " + spec.Pitch.ToString("0.00") + " speed " + spec.Speed.ToString("0.00");
                Chosen.Add(line);
                Plugin.Log.LogInfo("Living Minds voice pick: " + line);
            }
            List<Job> done;
            // The existing list is kept only when append is set and the folk already has one.
            // Otherwise the old list is emptied and replaced, so unplayed sentences of an earlier
            // reply are never heard; their jobs may still be made by the worker but are no longer
            // reachable from Lines.
            if (Lines.TryGetValue(speaker, out done) && append)
            {
                // Another reply for the same folk is heard after the one already queued.
            }
            else
            {
                done?.Clear();
                done = new List<Job>();
                Lines[speaker] = done;
            }
            // Each piece Speech.Sentences returns becomes its own job, so the first sentence can
            // play while later ones are still being made.
            foreach (string sentence in Speech.Sentences(text, 220))
            {
                Job job = new Job { Spec = spec, Text = sentence, Order = _order++, Speaker = speaker };
                // The file name comes from Speech.CacheKey of the voice and the sentence, so the
                // same sentence in the same voice reuses one wav across folk and sessions.
                job.Path = Path.Combine(Folder(), "lines", Speech.CacheKey(spec, sentence) + ".wav");
                done.Add(job);
                // The service path also needs the plugin instance to host the coroutine; without
                // it the job goes straight to the local worker.
                if (Source.Value != LocalName && Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(Cloud(job));
                }
                else
                {
                    Work.Add(job);
                }
            }
            // Cheap when the worker is already alive; otherwise it starts or retries the
            // downloads.
            Ensure();
        }

        /// <summary>
        /// Returns 0 for speakers without VisEquipment, without a valid network view, or on any
        /// exception. Otherwise it returns 1 or 2 from the stored model index.
        /// </summary>
        public static int SexOf(GameObject speaker)
        {
            try
            {
                if (speaker == null || speaker.GetComponentInChildren<VisEquipment>() == null)
                {
                    return 0;
                }
                ZNetView view = speaker.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Model 0 is the male body, 1 the female one.
                return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_modelIndex, 0) == 1 ? 2 : 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Does nothing while a fetch is running or the worker is alive. Otherwise it starts Fetch,
        /// which skips packages already on disk and ends by starting the worker, so a failed fetch
        /// is retried on the next Warm or Queue.
        /// </summary>
        public static void Ensure()
        {
            if (_fetching || (_worker != null && _worker.IsAlive))
            {
                return;
            }
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(Fetch());
            }
        }

        /// <summary>
        /// The library and the kokoro model are always needed; the Russian voice is added only when
        /// the current language maps to "ru" at the time of the call.
        /// </summary>
        private static List<string> Needed()
        {
            List<string> needed = new List<string> { SherpaPackage, KokoroPackage };
            if (Speech.Lang(TextApi.Current()) == "ru")
            {
                needed.Add(RussianPackage);
            }
            return needed;
        }

        /// <summary>
        /// Coroutine on the main thread. For each missing package it downloads to a .part file,
        /// renames it, unpacks it on a background thread while yielding each frame, then deletes
        /// the archive. The first failure sets the state to failed and stops without starting the
        /// worker.
        /// </summary>
        private static System.Collections.IEnumerator Fetch()
        {
            _fetching = true;
            string folder = Folder();
            Directory.CreateDirectory(folder);
            foreach (string package in Needed())
            {
                // A package counts as present as soon as its folder exists; the folder's contents
                // are not checked.
                if (Directory.Exists(Path.Combine(folder, package)))
                {
                    continue;
                }
                _state = "fetching " + package;
                Plugin.Log.LogInfo("Living Minds voice: fetching " + package + " once into " + folder);
                string archive = Path.Combine(folder, package + ".tar.bz2");
                // The library comes from its own release address; each model is its package name
                // under ModelsUrl.
                string url = package == SherpaPackage ? SherpaUrl : ModelsUrl + package + ".tar.bz2";
                using (UnityWebRequest web = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
                {
                    // Writing to .part means only a finished download is ever renamed to the
                    // archive name, and an aborted request removes the partial file.
                    web.downloadHandler = new DownloadHandlerFile(archive + ".part") { removeFileOnAbort = true };
                    // 1800 seconds, allowing for the model archive on slow connections.
                    web.timeout = 1800;
                    yield return web.SendWebRequest();
                    if (web.result != UnityWebRequest.Result.Success)
                    {
                        _state = "failed";
                        Plugin.Log.LogWarning("Living Minds voice could not fetch " + package + ": " + web.error + ". Folk keep their text only.");
                        _fetching = false;
                        yield break;
                    }
                }
                // An archive left by an earlier interrupted run is removed first so the rename
                // cannot collide with it.
                if (File.Exists(archive))
                {
                    File.Delete(archive);
                }
                File.Move(archive + ".part", archive);
                bool unpacked = false;
                bool unpackDone = false;
                string unpackProblem = "";
                // Unpacking runs off the main thread so the game keeps drawing frames; the loop
                // below polls unpackDone once per frame and then reads the result captured by the
                // thread.
                new Thread(delegate ()
                {
                    unpacked = Unpack(archive, folder, out unpackProblem);
                    unpackDone = true;
                }) { IsBackground = true }.Start();
                while (!unpackDone)
                {
                    yield return null;
                }
                if (!unpacked)
                {
                    _state = "failed";
                    Plugin.Log.LogWarning("Living Minds voice could not unpack " + package + ": " + unpackProblem);
                    // A half-unpacked folder would count as present on every later run, so it goes.
                    try
                    {
                        Directory.Delete(Path.Combine(folder, package), true);
                    }
                    catch (Exception)
                    {
                    }
                    _fetching = false;
                    yield break;
                }
                // Removing the archive is best effort; the unpacked folder is what marks the
                // package as present.
                try
                {
                    File.Delete(archive);
                }
                catch (Exception)
                {
                }
            }
            _fetching = false;
            // Reached only when every needed package folder exists.
            StartWorker();
        }

        // The library and the models are tar.bz2 archives, so they are
        // unpacked with the tar that Windows itself ships.
        private static bool Unpack(string archive, string folder, out string problem)
        {
            // Starts empty so the out value is defined even on success.
            problem = "";
            try
            {
                // Prefers tar.exe from the Windows system folder; otherwise "tar" is resolved from
                // the PATH.
                string tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(File.Exists(tar) ? tar : "tar",
                    "-xjf \"" + archive + "\" -C \"" + folder + "\"");
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardError = true;
                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
                {
                    // Standard error is read to the end before waiting; waiting first could stall
                    // if tar filled the redirected pipe.
                    string error = process.StandardError.ReadToEnd();
                    // Waits at most 600000 ms (ten minutes); a tar still running after that
                    // reports HasExited false, and the unpack counts as failed.
                    process.WaitForExit(600000);
                    problem = error;
                    return process.HasExited && process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The language is read once here, so the worker loads a single model for the language
        /// current at start.
        /// </summary>
        private static void StartWorker()
        {
            if (_worker != null && _worker.IsAlive)
            {
                return;
            }
            string lang = Speech.Lang(TextApi.Current());
            _worker = new Thread(delegate () { Run(lang); })
            {
                // A background thread does not keep the game process alive on exit, and
                // below-normal priority leaves the frame loop first claim on the CPU.
                IsBackground = true,
                Name = "MidgardPlus Minds voice",
                Priority = System.Threading.ThreadPriority.BelowNormal
            };
            _worker.Start();
        }

        /// <summary>
        /// Loads the native library and one model, then consumes Work forever, making each job and
        /// handing it back through Finished. Engine failures are reported as a job without a
        /// speaker, which Tick logs.
        /// </summary>
        private static void Run(string lang)
        {
            string folder = Folder();
            try
            {
                string problem;
                if (!SherpaVoice.LoadNative(Path.Combine(folder, SherpaPackage, "lib"), out problem))
                {
                    _state = "failed";
                    Finished.Enqueue(new Job { Failed = true, Text = "engine: " + problem });
                    return;
                }
                // A third of the cores, clamped to 1..4: 8 cores give 8/3 = 2 threads, 16 give 5
                // clamped to 4, and 2 give 0 raised to 1.
                int threads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 3));
                if (lang == "ru")
                {
                    _russian = SherpaVoice.Piper(Path.Combine(folder, RussianPackage), "ru_RU-denis-medium.onnx", threads);
                }
                else
                {
                    _kokoro = SherpaVoice.Kokoro(Path.Combine(folder, KokoroPackage), "model.int8.onnx", lang, threads);
                    _kokoroLang = lang;
                }
                // If no model loaded, the loop below still runs, and Make fails each job that is
                // not already cached.
                _state = _kokoro != null || _russian != null ? "ready" : "failed";
            }
            catch (Exception ex)
            {
                _state = "failed";
                Finished.Enqueue(new Job { Failed = true, Text = "engine: " + ex.Message });
                return;
            }
            // Blocks while Work is empty; jobs are taken in the order they were added.
            foreach (Job job in Work.GetConsumingEnumerable())
            {
                try
                {
                    Make(job);
                }
                catch (Exception)
                {
                    // Any exception fails only this job; it is still marked done below so Tick
                    // drops it and moves on to that folk's next line.
                    job.Failed = true;
                }
                job.Done = true;
                Finished.Enqueue(job);
            }
        }

        // A line already on disk is read back; otherwise it is made and kept for next time.
        private static void Make(Job job)
        {
            Stopwatch watch = Stopwatch.StartNew();
            float[] samples;
            int rate;
            int channels;
            // The file keeps the raw samples; normalisation is applied in memory on every read,
            // with peaks recorded before and after for the log.
            if (File.Exists(job.Path) && Speech.ReadWav(File.ReadAllBytes(job.Path), out samples, out rate, out channels))
            {
                job.PeakBefore = Speech.Peak(samples);
                job.Gain = Speech.Normalize(samples);
                job.PeakAfter = Speech.Peak(samples);
                job.Samples = samples;
                job.Rate = rate;
                job.Cached = true;
                job.Made = (float)watch.Elapsed.TotalSeconds;
                return;
            }
            // The "piper" engine uses the Russian voice; every other engine value uses kokoro.
            SherpaVoice engine = job.Spec.Engine == "piper" ? _russian : _kokoro;
            if (engine == null || (job.Spec.Engine == "kokoro" && job.Spec.Lang != _kokoroLang))
            {
                job.Failed = true;
                return;
            }
            int madeRate;
            float[] made = engine.Say(job.Text, job.Spec.Speaker, job.Spec.Speed, out madeRate);
            if (made == null)
            {
                job.Failed = true;
                return;
            }
            // Roughening happens before saving, so the cached file already carries it and a cache
            // hit skips this step.
            if (job.Spec.Rasp)
            {
                Speech.Roughen(made, 0.25f);
            }
            // Saved before normalising, so the file holds the engine's level and the peak-before
            // value matches what a later cache read measures.
            Save(job.Path, Speech.Wav(SherpaVoice.Pcm(made), madeRate));
            job.PeakBefore = Speech.Peak(made);
            job.Gain = Speech.Normalize(made);
            job.PeakAfter = Speech.Peak(made);
            job.Samples = made;
            job.Rate = madeRate;
            job.Made = (float)watch.Elapsed.TotalSeconds;
        }

        // Only the newest 300 lines are kept.
        private static void Save(string path, byte[] wav)
        {
            try
            {
                string folder = Path.GetDirectoryName(path);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, wav);
                string[] files = Directory.GetFiles(folder, "*.wav");
                // After each write, only the 300 newest wavs by write time are kept: 305 files
                // means the 5 oldest are deleted. The file just written is the newest and stays;
                // any error here is ignored, since playback uses the samples in memory.
                if (files.Length > 300)
                {
                    foreach (string old in files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Take(files.Length - 300))
                    {
                        File.Delete(old);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Coroutine for one job using the chosen voice service. On success the decoded, normalised
        /// samples are put on the job and it is marked done. If there is no key for a non-local
        /// address, the request fails, or the audio is not readable mono wav, the job is given to
        /// the local worker instead. Service results are never written to the line cache.
        /// </summary>
        private static System.Collections.IEnumerator Cloud(Job job)
        {
            // The key is combined by Service.KeyFrom from the saved "voice" key and the
            // environment variable named in CloudKeyVariable.
            string key = Service.KeyFrom(KeyStore.Get(KeyStore.DefaultPath(), KeyStore.VoiceName), CloudKeyVariable.Value, Environment.GetEnvironmentVariable);
            bool eleven = Source.Value == ElevenName;
            // Trimmed, with any trailing slash removed, so the service path can be appended; empty
            // means the service's default address.
            string endpoint = (CloudEndpoint.Value ?? "").Trim().TrimEnd('/');
            string url;
            string body;
            if (eleven)
            {
                // The voice id is URL-escaped into the path, and raw 24 kHz PCM is requested; it
                // is wrapped as a wav below.
                url = (endpoint.Length > 0 ? endpoint : "https://api.elevenlabs.io/v1") + "/text-to-speech/"
                    + UnityWebRequest.EscapeURL(CloudVoice.Value ?? "") + "?output_format=pcm_24000";
                body = Json.Write(new Dictionary<string, object>
                {
                    ["text"] = job.Text,
                    ["model_id"] = string.IsNullOrEmpty(CloudModel.Value) ? "eleven_multilingual_v2" : CloudModel.Value
                });
            }
            else
            {
                // This branch asks for a wav reply, so ReadWav can decode it directly.
                url = (endpoint.Length > 0 ? endpoint : "https://api.openai.com/v1") + "/audio/speech";
                body = Json.Write(new Dictionary<string, object>
                {
                    ["model"] = string.IsNullOrEmpty(CloudModel.Value) ? "tts-1" : CloudModel.Value,
                    ["voice"] = string.IsNullOrEmpty(CloudVoice.Value) ? "onyx" : CloudVoice.Value,
                    ["input"] = job.Text,
                    ["response_format"] = "wav"
                });
            }
            bool ok = false;
            // Without a key, the request is sent only to an address Service.IsLocal accepts;
            // otherwise the job falls straight to the local voice.
            if (key.Length > 0 || Service.IsLocal(url))
            {
                using (UnityWebRequest web = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
                {
                    web.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    web.downloadHandler = new DownloadHandlerBuffer();
                    web.SetRequestHeader("Content-Type", "application/json");
                    if (key.Length > 0)
                    {
                        if (eleven)
                        {
                            web.SetRequestHeader("xi-api-key", key);
                        }
                        else
                        {
                            web.SetRequestHeader("Authorization", "Bearer " + key);
                        }
                    }
                    // 30 seconds per line, after which the request fails and the local voice is
                    // used.
                    web.timeout = 30;
                    yield return web.SendWebRequest();
                    if (web.result == UnityWebRequest.Result.Success)
                    {
                        byte[] data = web.downloadHandler.data;
                        // ElevenLabs sends bare 16 bit samples at 24 kHz, so they are wrapped as a wav first.
                        if (eleven && data != null && data.Length > 2)
                        {
                            // Two bytes per sample, with any odd trailing byte dropped; 48000
                            // bytes become 24000 samples, one second at 24 kHz.
                            short[] pcm = new short[data.Length / 2];
                            Buffer.BlockCopy(data, 0, pcm, 0, pcm.Length * 2);
                            data = Speech.Wav(pcm, 24000);
                        }
                        float[] samples;
                        int rate;
                        int channels;
                        // Only single-channel audio is accepted, because Play builds one-channel
                        // clips.
                        if (Speech.ReadWav(data, out samples, out rate, out channels) && channels == 1)
                        {
                            job.PeakBefore = Speech.Peak(samples);
                            job.Gain = Speech.Normalize(samples);
                            job.PeakAfter = Speech.Peak(samples);
                            job.Samples = samples;
                            job.Rate = rate;
                            job.Done = true;
                            ok = true;
                            Finished.Enqueue(job);
                        }
                    }
                    else
                    {
                        // The error text goes through Service.Redact with the key before it
                        // reaches the log.
                        Plugin.Log.LogWarning("Living Minds voice service failed (" + web.responseCode + "), using the local voice: "
                            + Service.Redact(web.error ?? "", key));
                    }
                }
            }
            if (!ok)
            {
                // The same job object is reused, so it keeps its place in the folk's Lines list
                // and plays once the worker finishes it.
                Work.Add(job);
                Ensure();
            }
        }

        /// <summary>
        /// Called each frame. It drains Finished to report engine failures, then gives every folk
        /// at most one new line. A folk's next line starts only after its source stops playing and
        /// the line at the head of its list is done.
        /// </summary>
        public static void Tick()
        {
            Job job;
            while (Finished.TryDequeue(out job))
            {
                // Unity's null check also treats a destroyed speaker as null, so failed jobs of
                // destroyed folk are reported here too.
                if (job.Speaker == null)
                {
                    if (job.Failed)
                    {
                        Plugin.Log.LogWarning("Living Minds voice is off for now, text only: " + job.Text);
                    }
                }
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach (KeyValuePair<GameObject, List<Job>> kv in Lines.ToList())
            {
                GameObject speaker = kv.Key;
                List<Job> lines = kv.Value;
                // Entries for destroyed folk and emptied lists are dropped; a later Queue for the
                // folk creates a new list.
                if (speaker == null || lines.Count == 0)
                {
                    Lines.Remove(speaker);
                    continue;
                }
                AudioSource source = SourceOf(speaker);
                if (source == null || source.isPlaying)
                {
                    continue;
                }
                Job next = lines[0];
                // An unfinished head blocks later lines that are already done, which keeps
                // sentences in order.
                if (!next.Done)
                {
                    continue;
                }
                lines.RemoveAt(0);
                // A failed or empty line is skipped silently, and the next one is considered on
                // the next frame.
                if (next.Failed || next.Samples == null)
                {
                    continue;
                }
                Play(source, next);
            }
        }

        /// <summary>
        /// Makes a child object 1.6 units above the folk with a fully 3D source. It plays at full
        /// level within 5 units, fades linearly to silence at 40, and has no Doppler. Unity's null
        /// check means a destroyed source is rebuilt on the next call.
        /// </summary>
        private static AudioSource SourceOf(GameObject speaker)
        {
            AudioSource existing;
            if (Sources.TryGetValue(speaker, out existing) && existing != null)
            {
                return existing;
            }
            GameObject holder = new GameObject("MPM_Voice");
            holder.transform.SetParent(speaker.transform, false);
            holder.transform.localPosition = Vector3.up * 1.6f;
            existing = holder.AddComponent<AudioSource>();
            existing.spatialBlend = 1f;
            existing.rolloffMode = AudioRolloffMode.Linear;
            existing.minDistance = 5f;
            existing.maxDistance = 40f;
            existing.dopplerLevel = 0f;
            existing.playOnAwake = false;
            existing.outputAudioMixerGroup = Mixer();
            Sources[speaker] = existing;
            return existing;
        }

        private static AudioMixerGroup _mixer;

        /// <summary>
        /// Routes voices through the game's first "SFX" group, or the ambient mixer if there is
        /// none, so the game's volume settings apply. The result is cached, but nothing is cached
        /// while AudioMan is missing, so later calls try again.
        /// </summary>
        private static AudioMixerGroup Mixer()
        {
            if (_mixer != null)
            {
                return _mixer;
            }
            AudioMan man = AudioMan.instance;
            if (man == null)
            {
                return null;
            }
            AudioMixerGroup[] groups = man.m_masterMixer != null ? man.m_masterMixer.FindMatchingGroups("SFX") : null;
            _mixer = groups != null && groups.Length > 0 ? groups[0] : man.m_ambientMixer;
            return _mixer;
        }

        private static int _order;

        private static void Play(AudioSource source, Job job)
        {
            // The clip is always single-channel, at the job's sample rate.
            AudioClip clip = AudioClip.Create("MPM_Line", job.Samples.Length, 1, job.Rate, false);
            SetData.Invoke(clip, new object[] { job.Samples, 0 });
            // The clip this one replaces is native memory that nothing else frees.
            if (source.clip != null)
            {
                UnityEngine.Object.Destroy(source.clip);
            }
            source.clip = clip;
            // AudioSource pitch also changes playback speed, so a pitch of 1.1 finishes about 9%
            // sooner than LastSeconds reports.
            source.pitch = job.Spec.Pitch;
            // The 0–100 setting becomes 0–1: 75 gives 0.75.
            source.volume = Mathf.Clamp01(Volume.Value / 100f);
            source.Play();
            LastLine = job.Spec.SpeakerName + ": " + job.Text;
            LastFile = job.Path;
            // Length before pitch: 48000 samples at 24000 Hz gives 2.00 s.
            LastSeconds = (float)job.Samples.Length / job.Rate;
            LastCached = job.Cached;
            LastVoice = job.Spec.SpeakerName + " id " + job.Spec.Speaker;
            LastPeakBeforeDb = Speech.Db(job.PeakBefore);
            LastPeakDb = Speech.Db(job.PeakAfter);
            LastMade = job.Made;
            Played++;
            Plugin.Log.LogInfo("Living Minds voice: " + job.Spec.Engine + " " + job.Spec.SpeakerName + " spoke " + LastSeconds.ToString("0.00")
                + " s of \"" + job.Text + "\", " + (job.Cached ? "read from the cache in " : "made in ") + job.Made.ToString("0.00")
                + " s, voice " + LastVoice + ", peak " + LastPeakBeforeDb.ToString("0.0") + " dBFS raised to " + LastPeakDb.ToString("0.0")
                + " dBFS (gain " + job.Gain.ToString("0.00") + "), volume " + source.volume.ToString("0.00") + ", cached at " + job.Path);
            ChatLine.Sound();
        }

        /// <summary>
        /// Forgets all queued lines, the source map and the cached mixer. The AudioSource objects
        /// themselves are not destroyed here, and jobs already in Work are still made by the
        /// worker.
        /// </summary>
        public static void Reset()
        {
            Lines.Clear();
            Sources.Clear();
            _mixer = null;
        }

        public static float LastSeconds;
        public static bool LastCached;
        public static float LastMade;
        public static int Played;

        /// <summary>
        /// One sentence to speak. Queue fills the spec, text, path and speaker; the worker or a
        /// cloud coroutine fills the samples, rate and measurements, then sets Done for Tick. Gain
        /// starts at 1.
        /// </summary>
        private sealed class Job
        {
            public VoiceSpec Spec;
            public int Order;
            public GameObject Speaker;
            public float[] Samples;
            public int Rate;
            public bool Failed;
            public bool Done;
            public bool Cached;
            public float PeakBefore;
            public float PeakAfter;
            public float Made;
            public string Text = "";
            public string Path = "";
            public float Gain = 1f;
        }
    }
}
