/*
 * Formats each family of text keys for Russian with its arguments and checks that the expected
 * piece appears, while no raw minds_ key and no brace is left behind.
 */
using MidgardPlus.Minds;
using Xunit;

namespace MidgardPlus.Minds.Tests
{
    public class WordsTests
    {
        /// <summary>
        /// Arguments that are themselves keys, such as minds_biome_swamp, must be resolved too,
        /// since no minds_ text may remain.
        /// </summary>
        [Theory]
        [InlineData("minds_talk_title", new[] { "Astrid" }, "Astrid")]
        [InlineData("minds_set_rivals_name", new string[0], "Rivals")]
        [InlineData("minds_biome_blackforest", new string[0], "Black Forest")]
        [InlineData("minds_next_gdking", new string[0], "elder")]
        [InlineData("minds_cmd_forgot", new[] { "Ragna", "3" }, "3")]
        [InlineData("minds_taunt_2", new[] { "Ragna", "Ulf Bonebiter", "Axe", "minds_biome_swamp" }, "Axe")]
        [InlineData("minds_rv_rise", new[] { "Ulf Bonebiter", "Greydwarf", "minds_biome_swamp" }, "the Swamp")]
        [InlineData("minds_chr_trade", new[] { "Haldor", "Astrid", "4", "$item_wood" }, "4 wood")]
        public void EachFamilyResolvesWithItsPlaceholdersFilled(string key, string[] args, string expected)
        {
            // The item lookup strips the $item_ prefix, so $item_wood reads as wood and the trade
            // line holds "4 wood".
            var text = Words.Format("Russian", key, args, item => item.Substring("$item_".Length));
            Assert.Contains(expected, text);
            Assert.DoesNotContain("minds_", text);
            Assert.DoesNotContain("{", text);
        }
    }
}
