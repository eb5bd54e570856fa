/*
 * Speech.cs: the pure side of voicing a line. Pick chooses a voice for a role and a folk, Sentences
 * cuts a reply into pieces the voice makes one by one, CacheKey names the wav a piece is kept in,
 * and the rest reads, writes, measures and levels 16-bit PCM wav data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MidgardPlus.Minds
{
    // One voice: the engine ("kokoro" or "piper"), its speaker id and name, how it is played
    // (Pitch on the audio source, Speed in the engine), the engine language and whether the
    // made sound is roughened.
    public class VoiceSpec
    {
        public string Engine = "kokoro";
        public int Speaker;
        public string SpeakerName = "";
        public float Pitch = 1f;
        public float Speed = 1f;
        public string Lang = "en-us";
        public bool Rasp;
    }

    public static class Speech
    {
        // Kokoro speakers per language, male then female, as id and name.
        static readonly Dictionary<string, KeyValuePair<int, string>[][]> Kokoro = new Dictionary<string, KeyValuePair<int, string>[][]>
        {
            ["en-us"] = new[]
            {
                new[] { V(11, "am_adam"), V(14, "am_fenrir"), V(16, "am_michael"), V(17, "am_onyx"), V(26, "bm_george"), V(27, "bm_lewis") },
                new[] { V(2, "af_bella"), V(9, "af_sarah"), V(21, "bf_emma"), V(22, "bf_isabella") }
            },
            ["es"] = new[] { new[] { V(29, "em_alex") }, new[] { V(28, "ef_dora") } },
            ["pt-br"] = new[] { new[] { V(40, "pm_alex") }, new[] { V(39, "pf_dora") } },
            ["it"] = new[] { new[] { V(35, "im_nicola") }, new[] { V(34, "if_sara") } }
        };

        static KeyValuePair<int, string> V(int id, string name) { return new KeyValuePair<int, string>(id, name); }

        // The game's language name as the voice engines know it; Russian is the only one made by piper.
        public static string Lang(string language)
        {
            switch ((language ?? "").Trim())
            {
                case "Russian": return "ru";
                case "Spanish": return "es";
                case "Portuguese_Brazilian": return "pt-br";
                case "Italian": return "it";
                default: return "en-us";
            }
        }

        // The same role, key and body always give the same voice. Sex 2 is a female body, 1 a male
        // one and 0 unknown, which takes the male list. Ravens, dvergr and rivals sound lower and
        // rough; traders keep an even pace.
        public static VoiceSpec Pick(string role, string key, string language, int sex)
        {
            role = role ?? "";
            uint seed = Personas.Seed(role + "|" + (key ?? ""));
            string lang = Lang(language);
            VoiceSpec spec = new VoiceSpec { Lang = lang };
            if (lang == "ru")
            {
                spec.Engine = "piper";
                spec.Speaker = 0;
                spec.SpeakerName = "ru_" + (sex == 2 ? "female" : "male");
            }
            else
            {
                KeyValuePair<int, string>[] voices = Kokoro[lang][sex == 2 ? 1 : 0];
                KeyValuePair<int, string> voice = voices[(int)(seed % (uint)voices.Length)];
                spec.Speaker = voice.Key;
                spec.SpeakerName = voice.Value;
            }
            // Pitch 0.92 to 1.08 and speed 0.94 to 1.06 from the seed's upper bits.
            spec.Pitch = 0.92f + ((seed >> 8) % 17) * 0.01f;
            spec.Speed = 0.94f + ((seed >> 16) % 13) * 0.01f;
            bool rough = role == "rival" || role == "dvergr" || role == "hugin" || role == "munin";
            if (rough)
            {
                spec.Pitch -= 0.1f;
                spec.Rasp = true;
            }
            if (ChatLine.KindOfRole(role) == NpcKind.Trader)
            {
                spec.Speed = 1f;
            }
            return spec;
        }

        // Pieces of at most max characters, cut after a sentence's end where one falls, else at
        // the last space, else hard at max. Blank text gives no pieces.
        public static IEnumerable<string> Sentences(string text, int max)
        {
            string rest = (text ?? "").Trim();
            while (rest.Length > 0)
            {
                int end = -1;
                for (int i = 0; i < rest.Length && i < max; i++)
                {
                    char c = rest[i];
                    if ((c == '.' || c == '!' || c == '?') && (i + 1 == rest.Length || rest[i + 1] == ' '))
                    {
                        end = i + 1;
                        break;
                    }
                }
                if (end < 0)
                {
                    end = rest.Length <= max ? rest.Length : rest.LastIndexOf(' ', max - 1);
                    if (end <= 0) end = Math.Min(max, rest.Length);
                }
                string piece = rest.Substring(0, end).Trim();
                if (piece.Length > 0) yield return piece;
                rest = rest.Substring(end).Trim();
            }
        }

        // A file-safe name that changes with every part of the voice and with the sentence.
        public static string CacheKey(VoiceSpec spec, string sentence)
        {
            string all = spec.Engine + "|" + spec.Speaker + "|" + spec.Lang + "|"
                + spec.Speed.ToString("0.00", CultureInfo.InvariantCulture) + "|" + spec.Rasp + "|" + sentence;
            ulong hash = 14695981039346656037UL;
            foreach (char c in all)
            {
                hash = unchecked((hash ^ c) * 1099511628211UL);
            }
            return spec.Engine + "_" + spec.Speaker + "_" + hash.ToString("x16");
        }

        // Reads a PCM 16-bit wav into samples between -1 and 1, interleaved when it has more than
        // one channel. Anything else, or data too short, gives false.
        public static bool ReadWav(byte[] data, out float[] samples, out int rate, out int channels)
        {
            samples = null;
            rate = 0;
            channels = 0;
            if (data == null || data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            {
                return false;
            }
            int bits = 0;
            int at = 12;
            while (at + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                int body = at + 8;
                if (size < 0) return false;
                if (id == "fmt " && body + 16 <= data.Length)
                {
                    if (BitConverter.ToInt16(data, body) != 1) return false;
                    channels = BitConverter.ToInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToInt16(data, body + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16 || channels < 1 || rate <= 0) return false;
                    int count = Math.Min(size, data.Length - body) / 2;
                    samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        samples[i] = BitConverter.ToInt16(data, body + i * 2) / 32768f;
                    }
                    return true;
                }
                at = body + size + (size & 1);
            }
            return false;
        }

        // A one-channel 16-bit wav of the samples at the rate.
        public static byte[] Wav(short[] pcm, int rate)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                int bytes = pcm.Length * 2;
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + bytes);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(bytes);
                foreach (short s in pcm) w.Write(s);
                w.Flush();
                return stream.ToArray();
            }
        }

        public static float Peak(float[] samples)
        {
            float peak = 0f;
            foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
            return peak;
        }

        // Scales the samples in place so the peak stands at 0.9, and returns the gain used. Silence
        // is left as it is with gain 1, and a quiet line is raised at most 8 times.
        public static float Normalize(float[] samples)
        {
            float peak = Peak(samples);
            if (peak <= 0f) return 1f;
            float gain = Math.Min(0.9f / peak, 8f);
            for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
            return gain;
        }

        // Decibels of full scale; silence reads as -96.
        public static float Db(float peak)
        {
            return peak <= 0f ? -96f : (float)(20.0 * Math.Log10(peak));
        }

        // Folds the sound toward a hard clip by amount (0 none, 1 full), giving a rasping edge;
        // the result stays between -1 and 1.
        public static void Roughen(float[] samples, float amount)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                float s = samples[i];
                float hard = (float)Math.Tanh(s * 3.0);
                samples[i] = Math.Max(-1f, Math.Min(1f, s + (hard - s) * amount));
            }
        }
    }
}
