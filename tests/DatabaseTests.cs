/*
 * Tests of the world-generation content database, the job data built from designer assets, and the
 * generation settings, all run against the test world that TestWorld.Loaded sets up in static
 * state shared by every test. The first test checks that each lookup by id gives back the asset at
 * that list index, that unknown assets log an error or give -1, and that uninitializing empties
 * the database. The second builds a WorldStruct and reads back out of it the merged regions,
 * sorted tiles, object variations, flattened spawner tree and limited populators. The third checks
 * the rotation and the settings struct.
 */
using Unity.Collections;
using UnityEngine;
using ValdaLia;
using ValdaLia.Tools;
using WorldGenerationExample;
using Xunit;

namespace WorldGeneration.Tests
{
    /// <summary>Jobs 1, 2 and 5: the content database, designer assets as job data, the settings.</summary>
    public class DatabaseTests
    {
        [Fact]
        public void LoadDatabaseGivesEveryAssetItsListIndexAndUninitializeClearsIt()
        {
            TestWorld.Loaded();
            Island home = WorldDatabase.islandList.Find(i => i.name == "Home");
            RegionData camp = WorldDatabase.regionList.Find(r => r.name == "Camp");
            WorldObject boulder = WorldDatabase.objectList.Find(o => o.name == "Boulder");
            // Ids are list indexes, so the id of Home equals its position in islandList, and each
            // GetXByID call must give back the very same asset, not an equal copy, as Assert.Same
            // checks.
            Assert.Equal(WorldDatabase.islandList.IndexOf(home), WorldDatabase.GetIslandId(home));
            Assert.Same(home, WorldDatabase.GetIslandByID(WorldDatabase.GetIslandId(home)));
            Assert.Same(camp, WorldDatabase.GetRegionByID(WorldDatabase.GetRegionId(camp)));
            Assert.Same(boulder, WorldDatabase.GetWorldObjectById(WorldDatabase.GetObjectId(boulder)));
            Assert.Same(WorldDatabase.regionGroupList[0], WorldDatabase.GetRegionGroupByID(0));
            Assert.Same(WorldDatabase.pathTypeList[0], WorldDatabase.GetPathTypeById(0));
            Assert.Equal(0, WorldDatabase.GetBiomeId(WorldDatabase.biomeList[0]));
            Assert.Equal(0, WorldDatabase.GetPathAnchorId(WorldDatabase.pathAnchorList[0]));
            Assert.Equal(0, WorldDatabase.worldFragmentList[0].GetID());
            // Tile ids run one above the list index: the first ground tile has id 1, so the last
            // one's id equals the list count, which is what GetMaxTileID must return;
            // GetMaxItemID, by contrast, is checked against the object count.
            Assert.Equal(1, WorldDatabase.GetTileId(WorldDatabase.groundTileList[0]));
            Assert.Equal(WorldDatabase.groundTileList.Count, WorldDatabase.GetMaxTileID());
            Assert.Equal(WorldDatabase.objectList.Count, WorldDatabase.GetMaxItemID());
            Assert.NotNull(WorldGenSettings.instance);

            // An island made after loading is in no database list, so asking for its id must log
            // this error; a loose WorldObject likewise must give -1 from GetObjectId.
            var stray = ScriptableObject.CreateInstance<Island>();
            stray.name = "Stray";
            try
            {
                Assert.Contains("Missing an id for island: Stray", TestWorld.Errors(() => WorldDatabase.GetIslandId(stray)));
                Assert.Equal(-1, WorldDatabase.GetObjectId(new GameObject("Loose").AddComponent<WorldObject>()));
            }
            finally
            {
                // Object.loaded keeps every object made, so both strays are taken out again
                // whether or not the asserts pass; AddComponent names the WorldObject after its
                // GameObject, so matching the name "Loose" removes both of them.
                Object.loaded.RemoveAll(o => o == stray || o.name == "Loose");
            }

            // After uninitializing, the lists are null and lookups give null instead of throwing;
            // loading again at the end leaves the shared static database ready for whatever test
            // runs next.
            WorldDatabase.UninitializeDatabase();
            Assert.False(WorldDatabase.initialized);
            Assert.Null(WorldDatabase.islandList);
            Assert.Null(WorldDatabase.GetIslandByID(0));
            TestWorld.Loaded();
        }

        [Fact]
        public void WorldStructTurnsDesignerAssetsIntoJobData()
        {
            GeneratedWorld world = TestWorld.Loaded();
            // Built with the Persistent allocator, the job data holds native containers that the
            // finally block must dispose even when an assert fails.
            var data = new WorldStruct(world, new int[0], 0, Allocator.Persistent);
            try
            {
                int Id(string island) => WorldDatabase.GetIslandId(WorldDatabase.islandList.Find(i => i.name == island));
                int Object(string name) => WorldDatabase.GetObjectId(WorldDatabase.objectList.Find(o => o.name == name));
                int Tile(string name) => WorldDatabase.GetTileId(WorldDatabase.groundTileList.Find(t => t.name == name));

                // Own regions and palette regions merged, higher priority first.
                IslandStruct isle = data.GetIsland(Id("Isle"));
                Assert.Equal(2, isle.regions.Length);
                Assert.Equal(((int)RegionDistribution.Priority.High, 0.08f), (isle.regions[0].priority, isle.regions[0].density));
                Assert.Equal(((int)RegionDistribution.Priority.Low, -1f), (isle.regions[1].priority, isle.regions[1].density));
                Assert.Equal(1, data.GetIsland(Id("Home")).objectLimiters.Length);
                Assert.True(data.GetIsland(Id("Dunes")).useCustomBridgeBiome);

                // Ground tiles sorted by threshold.
                BiomePaletteStruct meadow = data.GetBiome(WorldDatabase.GetBiomeId(WorldDatabase.biomeList.Find(b => b.name == "Meadow")));
                Assert.Equal(new[] { Tile("Water"), Tile("Grass"), Tile("Dirt") }, new[] { meadow.groundTiles[0].id, meadow.groundTiles[1].id, meadow.groundTiles[2].id });

                WorldObjectStruct tree = data.GetObject(Object("Tree"));
                // A plain object lists itself first among its variations, while a collection lists
                // only its members, here Bush and Pine, and keeps its own spawn chance of 0.6.
                Assert.Equal(new[] { Object("Tree"), Object("Pine") }, new[] { tree.variations[0], tree.variations[1] });
                WorldObjectStruct shrubbery = data.GetObject(Object("Shrubbery"));
                Assert.True(shrubbery.isCollection);
                Assert.Equal(new[] { Object("Bush"), Object("Pine") }, new[] { shrubbery.variations[0], shrubbery.variations[1] });
                Assert.Equal(0.6f, shrubbery.spawnChance);
                Assert.Equal(Tile("Sand"), data.GetObject(Object("Boulder")).bannedTiles[0]);
                // Signpost uses path anchor 0, while Lamp has none and holds INVALID_PATH_ANCHOR
                // instead.
                Assert.Equal(0, data.GetObject(Object("Signpost")).pathAnchorId);
                Assert.Equal(WorldGenSettings.INVALID_PATH_ANCHOR, data.GetObject(Object("Lamp")).pathAnchorId);
                Assert.Equal(Tile("Planks"), data.pathTypeArray[0].pathTileDistribution[0].voidReplacingTileId);

                // The spawner tree flattened parent first.
                Assert.Equal(3, data.islands.Length);
                // A parentIndex of -1 marks a root of the tree; Dunes points to index 0, its
                // parent Home, which comes before it, and Isle starts a second root.
                Assert.Equal((Id("Home"), -1), (data.islands[0].islandID, data.islands[0].parentIndex));
                Assert.Equal((Id("Dunes"), 0), (data.islands[1].islandID, data.islands[1].parentIndex));
                Assert.Equal((Id("Isle"), -1), (data.islands[2].islandID, data.islands[2].parentIndex));
                Assert.Equal(1, data.islands[2].worldFragmentsUnlockArray.Length);

                int sacredSites = WorldDatabase.GetRegionGroupId(WorldDatabase.regionGroupList.Find(g => g.name == "Sacred Sites"));
                // The Sacred Sites group is looked up by its group id and must carry the
                // populator's min 4, max 6 and chance 1.
                Assert.True(data.limitedRegionPopulator.TryGetValue(sacredSites, out LimitedRegionPopulator populator));
                Assert.Equal((4, 6, 1f), (populator.min, populator.max, populator.chance));
            }
            finally
            {
                data.Dispose();
            }
        }

        [Fact]
        public void SettingsGiveTheRotationAndTheSettingsStruct()
        {
            TestWorld.Loaded();
            WorldGenSettings settings = WorldGenSettings.instance;

            // groundAngle 30 about rotationVector (1, 0, 0): half of 30 degrees is pi / 12.
            Quaternion rotation = settings.GetRotation();
            Assert.Equal((float)System.Math.Sin(System.Math.PI / 12), rotation.x, 5);
            Assert.Equal((float)System.Math.Cos(System.Math.PI / 12), rotation.w, 5);
            Assert.Equal(0, rotation.y, 5);
            Assert.Equal(0, rotation.z, 5);

            // Convert copies the counts straight from the asset, and the converted falloff curve
            // must give 0.4 back at 0.4; SetSeed then puts the one seed into both the world and
            // the island seed.
            WorldGenSettingsStruct data = settings.Convert(Allocator.Temp);
            Assert.Equal((1, 8, 100, 64), (data.minimumIslandCount, data.maximumIslandCount, data.maxIslandPackingIterations, data.maxRegionSize));
            Assert.Equal(0.4f, data.falloffCurve.Evaluate(0.4f), 5);
            data.SetSeed(42);
            Assert.Equal((42, 42), (data.worldSeed, data.islandSeed));
        }
    }
}
