/*
 * Checks the plugin's key–value store and the PLU conversion helper. Each test puts a new
 * in-memory front on a fresh temporary folder into PluginContext, so the store starts empty. The
 * assembly attribute stops tests from running in parallel, because PluginContext is static.
 */
using System;
using System.IO;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.Plugin.CoffeeMachine.Tests
{
    public class DbManagerTests
    {
        public DbManagerTests()
        {
            var front = new InMemoryFront(Path.Combine(Path.GetTempPath(), "coffee-db-" + Guid.NewGuid()));
            PluginContext.Log = front;
            PluginContext.Integration = front;
        }

        [Fact]
        public void InitDbSeedsLastUpdateOnceAndUpdatesKeepTheirKey()
        {
            DbManager.InitDb();
            Assert.Equal("2024-03-13T20:08:48", DbManager.GetValueByKey(Consts.LastUpdateKey));

            DbManager.UpdateCachedValueByKey("2025-01-02T03:04:05", Consts.LastUpdateKey);
            Assert.Equal("2025-01-02T03:04:05", DbManager.GetValueByKey(Consts.LastUpdateKey));

            // A second InitDb keeps the stored value and does not seed it again.
            DbManager.InitDb();
            Assert.Equal("2025-01-02T03:04:05", DbManager.GetValueByKey(Consts.LastUpdateKey));

            Assert.Null(DbManager.GetValueByKey("unknown"));
            // An update for a key that was never seeded adds nothing.
            DbManager.UpdateCachedValueByKey("value", "unknown");
            Assert.Null(DbManager.GetValueByKey("unknown"));
        }

        [Fact]
        public void ConvertPluToCodeDropsFirstAndLastCharacters()
        {
            // "P123X" loses "P" and "X" and leaves 123; "P" is too short to lose two characters.
            Assert.Equal(123, Helpers.ConvertPluToCode("P123X"));
            Assert.Throws<ArgumentOutOfRangeException>(() => Helpers.ConvertPluToCode("P"));
        }
    }
}
