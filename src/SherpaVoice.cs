/*
 * Wraps the sherpa-onnx C library's offline text-to-speech for Kokoro and piper models. LoadNative
 * runs first and loads the runtime DLLs from the mod's folder once per process. Kokoro or Piper
 * then fills a native config, creates the engine and returns either a voice or null. Say turns
 * text into float samples and a sample rate, Pcm converts those to 16-bit, and Dispose frees the
 * engine and the strings handed to it. A lock on each voice keeps Say and Dispose from running at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// A spoken voice through sherpa-onnx, for Kokoro and piper models.
    /// The library is C and ships in this mod's bin folder with the
    /// runtime it rides on. What is declared here is exactly what the
    /// preset builders fill in and what the speak path reads out: the
    /// audio it makes and how fast that audio runs.
    /// </summary>
    public sealed class SherpaVoice : IDisposable
    {
        /// <summary>
        /// This bare library name is what every DllImport below binds to; LoadNative brings the DLL
        /// in by full path beforehand.
        /// </summary>
        private const string Lib = "sherpa-onnx-c-api";

        /// <summary>
        /// Mirrors the generated-audio struct the library returns and is read with PtrToStructure,
        /// so its field order and types must match.
        /// </summary>
        private struct Audio
        {
            public IntPtr Samples;
            public int N;
            public int SampleRate;
        }

        /// <summary>
        /// These structs reach the library by reference with default sequential layout. Their
        /// fields must keep the library's order and sizes, because adding, dropping or reordering
        /// one shifts every later field.
        /// </summary>
        private struct Config
        {
            public ModelConfig Model;
            public IntPtr RuleFsts;
            public int MaxNumSentences;
            public IntPtr RuleFars;
            public float SilenceScale;
        }

        private struct Kitten
        {
            public IntPtr Model;
            public IntPtr Voices;
            public IntPtr Tokens;
            public IntPtr DataDir;
            public float LengthScale;
        }

        private struct KokoroConfig
        {
            public IntPtr Model;
            public IntPtr Voices;
            public IntPtr Tokens;
            public IntPtr DataDir;
            public float LengthScale;
            public IntPtr DictDir;
            public IntPtr Lexicon;
            public IntPtr Lang;
        }

        private struct Matcha
        {
            public IntPtr AcousticModel;
            public IntPtr Vocoder;
            public IntPtr Lexicon;
            public IntPtr Tokens;
            public IntPtr DataDir;
            public float NoiseScale;
            public float LengthScale;
            public IntPtr DictDir;
        }

        /// <summary>
        /// Holds every model kind side by side. The builders fill only Kokoro or Vits and leave the
        /// rest zeroed.
        /// </summary>
        private struct ModelConfig
        {
            public Vits Vits;
            public int NumThreads;
            public int Debug;
            public IntPtr Provider;
            public Matcha Matcha;
            public KokoroConfig Kokoro;
            public Kitten Kitten;
            public Zipvoice Zipvoice;
            public Pocket Pocket;
            public Supertonic Supertonic;
        }

        private struct Pocket
        {
            public IntPtr LmFlow;
            public IntPtr LmMain;
            public IntPtr Encoder;
            public IntPtr Decoder;
            public IntPtr TextConditioner;
            public IntPtr VocabJson;
            public IntPtr TokenScoresJson;
            public int VoiceEmbeddingCacheCapacity;
        }

        private struct Supertonic
        {
            public IntPtr DurationPredictor;
            public IntPtr TextEncoder;
            public IntPtr VectorEstimator;
            public IntPtr Vocoder;
            public IntPtr TtsJson;
            public IntPtr UnicodeIndexer;
            public IntPtr VoiceStyle;
        }

        private struct Vits
        {
            public IntPtr Model;
            public IntPtr Lexicon;
            public IntPtr Tokens;
            public IntPtr DataDir;
            public float NoiseScale;
            public float NoiseScaleW;
            public float LengthScale;
            public IntPtr DictDir;
        }

        private struct Zipvoice
        {
            public IntPtr Tokens;
            public IntPtr Encoder;
            public IntPtr Decoder;
            public IntPtr Vocoder;
            public IntPtr DataDir;
            public IntPtr Lexicon;
            public float FeatScale;
            public float TShift;
            public float TargetRms;
            public float GuidanceScale;
        }

        /// <summary>
        /// The code treats a zero handle from Create or Generate as failure. Each audio from
        /// Generate is handed back through DestroyOfflineTtsGeneratedAudio, and the engine through
        /// DestroyOfflineTts.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SherpaOnnxCreateOfflineTts(ref Config config);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SherpaOnnxOfflineTtsGenerate(IntPtr tts, IntPtr text, int sid, float speed);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);

        /// <summary>
        /// SetLastError lets GetLastWin32Error read the failure code right after a failed load.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// This flag is process-wide: once set, later calls return true at once without looking at
        /// the folder again.
        /// </summary>
        private static bool _loaded;

        /// <summary>Both runtimes, in the order they depend on.</summary>
        public static bool LoadNative(string binFolder, out string problem)
        {
            problem = "";
            if (_loaded)
            {
                return true;
            }

            // Each DLL is loaded before the one that depends on it.
            foreach (string name in new[] { "onnxruntime_providers_shared.dll", "onnxruntime.dll", "sherpa-onnx-c-api.dll" })
            {
                string path = Path.Combine(binFolder, name);
                if (!File.Exists(path))
                {
                    // Only the providers DLL may be absent; if either of the other two is absent,
                    // loading stops with a problem.
                    if (!name.StartsWith("onnxruntime_providers", StringComparison.Ordinal))
                    {
                        problem = "missing " + name;
                        return false;
                    }

                    continue;
                }

                if (LoadLibraryW(path) == IntPtr.Zero)
                {
                    // The number is the Windows error code from the failed load.
                    problem = "could not load " + name + " (" + Marshal.GetLastWin32Error() + ")";
                    return false;
                }
            }

            _loaded = true;
            return true;
        }

        public string Name { get; private set; } = "";

        public SherpaVoice()
        {
        }

        /// <summary>
        /// Native engine handle; zero means it was never created or has already been disposed.
        /// </summary>
        private IntPtr _tts;
        /// <summary>
        /// Every string put into a config is held here until Dispose frees it.
        /// </summary>
        private readonly List<IntPtr> _strings = new List<IntPtr>();
        /// <summary>
        /// Guards _tts and _strings, so Say cannot use the engine while Dispose destroys it.
        /// </summary>
        private readonly object _gate = new object();

        private IntPtr Utf8(string text)
        {
            // Copies text as null-terminated UTF-8 into unmanaged memory owned by this voice. Null
            // or empty text becomes a null pointer and is not tracked.
            if (string.IsNullOrEmpty(text))
            {
                return IntPtr.Zero;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            // The extra byte is the terminator that C strings need.
            Marshal.WriteByte(ptr, bytes.Length, 0);
            _strings.Add(ptr);
            return ptr;
        }

        /// <summary>
        /// Expects voices.bin, tokens.txt and espeak-ng-data in folder beside the named model file.
        /// Returns null when the engine cannot be created, after freeing what was allocated.
        /// </summary>
        public static SherpaVoice Kokoro(string folder, string modelFile, string lang, int threads)
        {
            var voice = new SherpaVoice { Name = "kokoro" };
            // new Config() starts zeroed, so every unset pointer is null and every unset number is
            // zero.
            var config = new Config();
            config.Model.NumThreads = threads;
            config.Model.Provider = voice.Utf8("cpu");
            config.Model.Kokoro.Model = voice.Utf8(Path.Combine(folder, modelFile));
            config.Model.Kokoro.Voices = voice.Utf8(Path.Combine(folder, "voices.bin"));
            config.Model.Kokoro.Tokens = voice.Utf8(Path.Combine(folder, "tokens.txt"));
            config.Model.Kokoro.DataDir = voice.Utf8(Path.Combine(folder, "espeak-ng-data"));
            config.Model.Kokoro.LengthScale = 1f;
            config.Model.Kokoro.Lang = voice.Utf8(lang);
            config.MaxNumSentences = 1;
            config.SilenceScale = 0.2f;
            voice._tts = SherpaOnnxCreateOfflineTts(ref config);
            if (!voice.Ready)
            {
                return voice.Fail();
            }

            return voice;
        }

        /// <summary>
        /// Works like Kokoro but through the Vits fields, with no language and with noise settings
        /// of its own; tokens.txt and espeak-ng-data must be in folder.
        /// </summary>
        public static SherpaVoice Piper(string folder, string modelFile, int threads)
        {
            var voice = new SherpaVoice { Name = "piper" };
            var config = new Config();
            config.Model.NumThreads = threads;
            config.Model.Provider = voice.Utf8("cpu");
            config.Model.Vits.Model = voice.Utf8(Path.Combine(folder, modelFile));
            config.Model.Vits.Tokens = voice.Utf8(Path.Combine(folder, "tokens.txt"));
            config.Model.Vits.DataDir = voice.Utf8(Path.Combine(folder, "espeak-ng-data"));
            config.Model.Vits.NoiseScale = 0.667f;
            config.Model.Vits.NoiseScaleW = 0.8f;
            config.Model.Vits.LengthScale = 1f;
            config.MaxNumSentences = 1;
            config.SilenceScale = 0.2f;
            voice._tts = SherpaOnnxCreateOfflineTts(ref config);
            if (!voice.Ready)
            {
                return voice.Fail();
            }

            return voice;
        }

        public bool Ready
        {
            get { return _tts != IntPtr.Zero; }
        }

        private SherpaVoice Fail()
        {
            // Frees the config strings and any engine, then returns null so the builders can
            // return that result directly.
            Dispose();
            return null;
        }

        /// <summary>The audio these words make and how fast it runs.</summary>
        public float[] Say(string text, int speaker, float speed, out int rate)
        {
            rate = 0;
            lock (_gate)
            {
                // A disposed voice or blank text gives null, with rate left at 0.
                if (_tts == IntPtr.Zero || string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                // The text gets its own buffer, freed in the finally below rather than added to
                // _strings, so repeated calls do not accumulate memory.
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
                try
                {
                    Marshal.Copy(bytes, 0, ptr, bytes.Length);
                    Marshal.WriteByte(ptr, bytes.Length, 0);
                    IntPtr audio = SherpaOnnxOfflineTtsGenerate(_tts, ptr, speaker, speed);
                    if (audio == IntPtr.Zero)
                    {
                        return null;
                    }

                    try
                    {
                        // Samples are copied into a managed array before the finally destroys the
                        // native audio, so the result outlives it.
                        var result = (Audio)Marshal.PtrToStructure(audio, typeof(Audio));
                        // Zero samples or a null sample pointer count as no audio.
                        if (result.N <= 0 || result.Samples == IntPtr.Zero)
                        {
                            return null;
                        }

                        var samples = new float[result.N];
                        Marshal.Copy(result.Samples, samples, 0, result.N);
                        rate = result.SampleRate;
                        return samples;
                    }
                    finally
                    {
                        SherpaOnnxDestroyOfflineTtsGeneratedAudio(audio);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }

        public void Dispose()
        {
            // A second call finds the handle zero and the list empty, and does nothing.
            lock (_gate)
            {
                if (_tts != IntPtr.Zero)
                {
                    SherpaOnnxDestroyOfflineTts(_tts);
                    _tts = IntPtr.Zero;
                }

                foreach (IntPtr ptr in _strings)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                _strings.Clear();
            }
        }

        /// <summary>Floats to sixteen-bit signed, which is what a wav holds.</summary>
        public static short[] Pcm(float[] samples)
        {
            // Null input gives an empty array.
            var pcm = new short[samples != null ? samples.Length : 0];
            for (int i = 0; i < pcm.Length; i++)
            {
                float v = samples[i];
                // Out-of-range values are clipped first, then scaled and truncated toward zero:
                // 0.5 becomes 16383, 1.5 becomes 32767 and -2 becomes -32767.
                v = v > 1f ? 1f : v < -1f ? -1f : v;
                pcm[i] = (short)(v * 32767f);
            }

            return pcm;
        }
    }
}
