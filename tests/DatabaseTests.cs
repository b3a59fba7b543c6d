using UnityEngine.Tilemaps;
using ValdaLia;
using ValdaLia.Tools;
using Xunit;

namespace WorldGeneration.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void LoadDatabaseGivesEveryAssetItsListIndex()
        {
            TestWorld.Loaded();
            Island home = WorldDatabase.islandList.Find(i => i.name == "Home");
            Assert.Equal(home, WorldDatabase.GetIslandByID(WorldDatabase.GetIslandId(home)));
            Assert.Equal(WorldDatabase.islandList.IndexOf(home), WorldDatabase.GetIslandId(home));
            Assert.Equal(1, WorldDatabase.GetTileById(WorldDatabase.groundTileList[0]));
            Assert.Equal(WorldDatabase.groundTileList.Count, WorldDatabase.GetMaxTileID());
        }
    }
}
