using System;
using System.IO;
using System.Threading;

namespace MidgardPlus.Minds.Tests
{
    /// <summary>The start example's world, brought up once for every test that needs the running add-on.</summary>
    public static class World
    {
        static bool _up;

        public static void Up()
        {
            if (_up) return;
            _up = true;
            string root = Path.Combine(Path.GetTempPath(), "minds-tests", Path.GetRandomFileName());
            // The key window saves in the user folder; keep it inside the test's own folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "user")).FullName);
            Program.Start(Path.Combine(root, "BepInEx"));
            Act("wait 0.2");
        }

        /// <summary>Each line as the player types it, with a frame after each.</summary>
        public static void Act(params string[] lines)
        {
            foreach (string line in lines) { Program.Act(line); Program.Tick(); }
        }

        /// <summary>Walks into the village, says the words with the talk key and waits for the answer.</summary>
        public static bool TalkInTheVillage(string words)
        {
            int before = MidgardPlus.Minds.ChatLine.Answers;
            Act("go 18 0", "key Alt+T", "type " + words, "key Enter");
            bool answered = Until(() => MidgardPlus.Minds.ChatLine.Answers > before);
            Act("key Esc");
            return answered;
        }

        /// <summary>Ticks until the condition holds, for at most the given real seconds.</summary>
        public static bool Until(Func<bool> done, double seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Program.Tick();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
