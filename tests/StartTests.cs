using System.IO;
using BepInEx;
using HarmonyLib;
using MidgardPlus.Minds;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidgardPlus.Minds.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginRegistersAndPatchesTheGame()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "minds-tests", Path.GetRandomFileName());
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Assert.True(Plugin.Registered);
            Assert.Contains(Plugin.Guid, Api.MidgardApi.Registered);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(Trader).GetMethod("Interact")).Prefixes);
        }
    }
}
