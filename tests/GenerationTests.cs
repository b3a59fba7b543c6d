/*
 * Runs the example program and the generation jobs on the example content, and checks island
 * selection, packing, ground, bridges, regions, limiters, scattered objects, paths and
 * repeatability. Most tests take a finished world from TestWorld.Generate for a seed and optional
 * fragment names, walk its circles, regions, objects and tile array, then dispose it. A few build
 * a WorldStruct themselves and run single jobs in the order select islands, pack, select ground,
 * since each later job reads what the earlier one wrote. Tile arrays are indexed as x + width * y,
 * and a tile id of 0 means unpainted ground.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using ValdaLia;
using ValdaLia.Tools;
using WorldGenerationExample;
using Xunit;

namespace WorldGeneration.Tests
{
    /// <summary>Job 4 and its stages 4a to 4i, on the example's world.</summary>
    public class GenerationTests
    {
        /// <summary>
        /// Ids are looked up by asset name on each call, so assertions compare map tiles against
        /// content names rather than fixed numbers.
        /// </summary>
        private static int Tile(string name) => WorldDatabase.GetTileId(WorldDatabase.groundTileList.Find(t => t.name == name));
        private static int Island(string name) => WorldDatabase.GetIslandId(WorldDatabase.islandList.Find(i => i.name == name));
        /// <summary>
        /// A world object rectangle's dataId is resolved as a world object id, not a region id.
        /// </summary>
        private static string ObjectName(Rectangle r) => WorldDatabase.GetWorldObjectById(r.dataId).name;

        /// <summary>
        /// Flattens every circle's regions into one list, in circle order, so overlap can be
        /// checked across islands and not only within one.
        /// </summary>
        private static List<Rectangle> Regions(WorldStruct world)
        {
            var regions = new List<Rectangle>();
            for (int i = 0; i < world.circles.Length; i++)
                for (int j = 0; j < world.circles[i].regions.Length; j++)
                    regions.Add(world.circles[i].regions[j]);
            return regions;
        }

        /// <summary>
        /// Removed objects stay in worldObjects and are only listed by id in removedWorldObjects,
        /// so this lazily skips them to yield the objects still standing.
        /// </summary>
        private static IEnumerable<Rectangle> StandingObjects(WorldStruct world)
        {
            for (int i = 0; i < world.worldObjects.Length; i++)
                if (!world.removedWorldObjects.Contains(world.worldObjects[i].id))
                    yield return world.worldObjects[i];
        }

        [Fact]
        public void TheExampleGeneratesAndPrintsAWorld()
        {
            // Console.Out is restored in finally so a throwing Main cannot leave later tests
            // writing into this buffer.
            TextWriter old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // The argument is the seed; the last test ties argument "4" to the checksum of
            // Generate(4).
            try { Program.Main(new[] { "1" }); }
            finally { Console.SetOut(old); }
            string text = output.ToString();
            Assert.Contains("islands: 4 (Home, Dunes, Dunes, Dunes)", text);
            Assert.Contains("bridges: 4", text);
            Assert.Contains("reached its end", text);
            Assert.Matches(@"checksum: [0-9a-f]{8}", text);
            Assert.Contains("S", text.Substring(0, text.IndexOf("islands:")));
        }

        [Fact]
        public void IslandsSpawnAroundTheirParentAsFragmentsAllow()
        {
            GeneratedWorld world = TestWorld.Loaded();
            // Runs once with no fragments and once with fragment id 0 unlocked, which is what
            // decides whether the Isle spawner takes part.
            foreach (bool unlocked in new[] { false, true })
            {
                var data = new WorldStruct(world, unlocked ? new[] { 0 } : new int[0], 0, Allocator.Persistent);
                // Only island selection runs, so positions are spawn positions before any packing.
                new SelectIslandsJob(data, 5).Execute();
                var circles = Enumerable.Range(0, data.circles.Length).Select(i => data.circles[i]).ToList();
                IslandCircle home = circles.Single(c => c.island == Island("Home"));
                Assert.Equal(new float2(64, 48), home.position);
                var dunes = circles.Where(c => c.island == Island("Dunes")).ToList();
                Assert.InRange(dunes.Count, 2, 3);
                foreach (IslandCircle child in dunes)
                {
                    Assert.Equal(home.id, child.parentCircle);
                    // The upper bound sits slightly above 36 so a child placed exactly at the
                    // outer distance still passes after float rounding.
                    Assert.InRange(math.distance(child.position, home.position), 28f, 36.01f);
                }
                Assert.Equal(unlocked ? 1 : 0, circles.Count(c => c.island == Island("Isle")));
                // Disposed inside the loop, since each pass builds its own WorldStruct.
                data.Dispose();
            }

            // A grandchild lies around its own parent, whose position is already a world position.
            var nested = ScriptableObject.CreateInstance<GeneratedWorld>();
            Island homeIsland = WorldDatabase.islandList.Find(i => i.name == "Home"), dunesIsland = WorldDatabase.islandList.Find(i => i.name == "Dunes");
            // The last two Spawner arguments match the distance asserts below: 30 from Home for
            // the child, 10 from that child for the grandchild.
            IslandSpawner root = ExampleContent.Spawner(homeIsland, 64, 48, 1, 1, 0, 0), dunesSpawner = ExampleContent.Spawner(dunesIsland, 0, 0, 1, 1, 30, 30);
            dunesSpawner.children.Add(ExampleContent.Spawner(dunesIsland, 0, 0, 1, 1, 10, 10));
            root.children.Add(dunesSpawner);
            nested.islands.Add(root);
            var tree = new WorldStruct(nested, new int[0], 0, Allocator.Persistent);
            new SelectIslandsJob(tree, 5).Execute();
            // The temporary world is unregistered before any assert runs, so a failing assert does
            // not leave it among the loaded objects.
            UnityEngine.Object.loaded.Remove(nested);
            Assert.Equal(3, tree.circles.Length);
            // Circles come out in tree order, root at 0, child at 1, grandchild at 2; the
            // grandchild is measured from circle 1, so a grandchild placed from the origin would
            // fail here.
            Assert.Equal(30f, math.distance(tree.circles[1].position, tree.circles[0].position), 3);
            Assert.Equal(10f, math.distance(tree.circles[2].position, tree.circles[1].position), 3);
            tree.Dispose();
        }

        [Fact]
        public void PackedIslandsTouchButNeverOverlap()
        {
            WorldStruct world = TestWorld.Generate(3, "MapPiece");
            for (int i = 0; i < world.circles.Length; i++)
            {
                IslandCircle circle = world.circles[i];
                // Each circle's id must equal its index in the circles array.
                Assert.Equal(i, circle.id);
                float nearest = float.MaxValue;
                for (int j = 0; j < world.circles.Length; j++)
                {
                    if (i == j) continue;
                    Assert.False(circle.Intersects(world.circles[j]));
                    nearest = Math.Min(nearest, circle.SpaceBetween(world.circles[j]));
                }
                // Every circle must sit within 0.1 of some neighbour without intersecting it; with
                // a single circle nearest would stay float.MaxValue and this would fail, so the
                // world needs at least two.
                Assert.True(nearest < 0.1f, $"circle {i} is {nearest} from its nearest neighbour");
            }
            world.Dispose();
        }

        [Fact]
        public void GroundFillsEachIslandInsideItsFalloffWithARaggedCoast()
        {
            GeneratedWorld world = TestWorld.Loaded();
            var data = new WorldStruct(world, new int[0], 7.5f, Allocator.Persistent);
            new SelectIslandsJob(data, 2).Execute();
            // Packing must run before ground selection because ground is painted around the packed
            // positions.
            new PackIslandJob { world = data, seed = 3, allowedIterations = 100, doSeparation = true }.Execute();
            new SelectGroundJob { world = data, seed = 4 }.Execute();
            var sandOrStone = new[] { Tile("Sand"), Tile("Stone") };
            int coastPainted = 0, coastEmpty = 0;
            for (int i = 0; i < data.circles.Length; i++)
            {
                IslandCircle c = data.circles[i];
                for (int t = 0; t < c.groundTiles.Length; t++)
                {
                    int2 tile = data.ConvertToTilePos(c.groundTiles[t]);
                    // Ground tile indices are converted back to tile coordinates; each must lie
                    // strictly inside the generation radius.
                    Assert.True(c.DistanceToCenter(tile.x, tile.y) < c.generationRadius);
                    if (c.island == Island("Dunes"))
                        Assert.Contains(data.mapTiles[c.groundTiles[t]], sandOrStone);
                }
                // Scans the bounding square of the generation circle. Tiles inside radius times
                // falloffRadius must all be painted; tiles between that and the full radius are
                // only counted, painted or empty.
                for (int x = (int)(c.x - c.generationRadius); x <= c.x + c.generationRadius; x++)
                {
                    for (int y = (int)(c.y - c.generationRadius); y <= c.y + c.generationRadius; y++)
                    {
                        float distance = c.DistanceToCenter(x, y);
                        bool painted = data.mapTiles[x + data.width * y] != 0;
                        if (distance < c.generationRadius * c.falloffRadius)
                            Assert.True(painted);
                        else if (distance < c.generationRadius)
                            _ = painted ? coastPainted++ : coastEmpty++;
                    }
                }
            }
            // Both counts above zero means the band between falloff and radius is partly painted,
            // giving a ragged coast rather than a clean circle.
            Assert.True(coastPainted > 0 && coastEmpty > 0);
            data.Dispose();
        }

        [Fact]
        public void BridgesJoinEveryConnectedIslandWithTheirOwnTiles()
        {
            WorldStruct world = TestWorld.Generate(1, "MapPiece");
            // At least one bridge fewer than islands, the least needed to connect them all.
            Assert.True(world.debugBridges.Length >= world.circles.Length - 1);
            int halves = 0;
            for (int i = 0; i < world.circles.Length; i++)
            {
                IslandCircle circle = world.circles[i];
                Assert.True(circle.halfBridges.Length > 0);
                halves += circle.halfBridges.Length;
                for (int h = 0; h < circle.halfBridges.Length; h++)
                {
                    HalfBridge half = circle.halfBridges[h];
                    // Only the island with a custom bridge biome keeps its half bridges' tiles apart.
                    Assert.Equal(circle.island == Island("Dunes"), half.groundTiles.IsCreated);
                    if (half.groundTiles.IsCreated)
                    {
                        Assert.NotEqual(0, half.groundTiles.Length);
                        // Only the first tile of a kept half bridge is checked; it may be island
                        // ground or path ground laid over it later.
                        Assert.Contains(world.mapTiles[half.groundTiles[0]], new[] { Tile("Sand"), Tile("Stone"), Tile("Road"), Tile("Gravel"), Tile("Planks") });
                    }
                }
            }
            // Each bridge is split into exactly two halves, one on each island it joins.
            Assert.Equal(2 * world.debugBridges.Length, halves);
            for (int b = 0; b < world.debugBridges.Length; b++)
            {
                // The split point lies outside both islands' ground, so only a bridge paints it.
                BridgePoints bridge = world.debugBridges[b];
                // Bridge endpoints are island centres; First finds the island at p1 and throws if
                // no centre matches.
                IslandCircle a = Enumerable.Range(0, world.circles.Length).Select(i => world.circles[i]).First(c => c.position.Equals(bridge.p1));
                // Walks from p1 toward p2 by the collision radius. For p1 (10,10), p2 (30,10) and
                // radius 8 this gives (18,10), which the casts below truncate to tile (18,10).
                float2 split = bridge.p1 + math.normalize(bridge.p2 - bridge.p1) * a.collisionRadius;
                Assert.NotEqual(0, world.mapTiles[(int)split.x + world.width * (int)split.y]);
            }
            world.Dispose();
        }

        [Fact]
        public void RegionsStayOnTheirIslandsApartAndPaintedAndObjectsKeepOut()
        {
            for (int seed = 1; seed <= 12; seed++)
            {
                WorldStruct world = TestWorld.Generate(seed);
                List<Rectangle> regions = Regions(world);
                // Across all islands of a seed exactly one Camp region is placed.
                Assert.Single(regions, r => WorldDatabase.GetRegionByID(r.dataId).name == "Camp");
                for (int i = 0; i < world.circles.Length; i++)
                {
                    IslandCircle c = world.circles[i];
                    // Islands with a custom bridge biome pass false, so their regions must fit
                    // inside the island circle alone; others may also extend onto half bridges.
                    bool bridges = !world.GetIsland(c.island).useCustomBridgeBiome;
                    for (int j = 0; j < c.regions.Length; j++)
                    {
                        Rectangle r = c.regions[j];
                        Assert.True(c.InsideIsland(r.min, bridges) && c.InsideIsland(r.max, bridges));
                        if (WorldDatabase.GetRegionByID(r.dataId).name == "Ruins")
                            Assert.Equal(Tile("Chasm"), world.mapTiles[r.x + 1 + world.width * (r.y + 1)]);
                    }
                }
                // Overlap is checked over every pair of regions in the world, across islands.
                for (int i = 0; i < regions.Count; i++)
                    for (int j = i + 1; j < regions.Count; j++)
                        Assert.False(regions[i].Overlaps(regions[j]), $"seed {seed}: {regions[i]} overlaps {regions[j]}");

                // Objects the regions place themselves stand in them; nothing scattered later does.
                var regionObjects = new HashSet<(int, int)>();
                foreach (Rectangle r in regions)
                {
                    RegionDataStruct template = world.GetRegion(r.dataId);
                    for (int k = 0; k < template.objects.Length; k++)
                    {
                        WorldObjectStruct placed = world.GetObject(template.objects[k].id);
                        // Rebuilds where each region template object should stand: region origin
                        // plus the template tile position, minus half the object size, floored to
                        // match the (x, y) corner of the standing object's rectangle.
                        regionObjects.Add(((int)Math.Floor(r.x + template.objects[k].tilePosition.x - placed.width / 2), (int)Math.Floor(r.y + template.objects[k].tilePosition.y - placed.height / 2)));
                    }
                }
                // Any standing object not at one of those corners must stay clear of every region.
                foreach (Rectangle o in StandingObjects(world).Where(o => !regionObjects.Contains((o.x, o.y))))
                    Assert.DoesNotContain(regions, r => r.Overlaps(o));
                world.Dispose();
            }
        }

        [Fact]
        public void FailedRegionsAreCountedAndRecorded()
        {
            // Loads the database first so its lists hold the biome, Camp and region group used to
            // build the new island.
            TestWorld.Loaded();
            var rock = ScriptableObject.CreateInstance<Island>();
            rock.name = "Rock";
            rock.biomePalette = WorldDatabase.biomeList[0];
            // The island is kept tiny so the required Camp cannot be placed and must be recorded
            // as failed.
            rock.generationRadius = 2;
            rock.colliderRadius = 3;
            rock.falloffRadius = 1;
            RegionData camp = WorldDatabase.regionList.Find(r => r.name == "Camp");
            RegionGroup sacredSites = WorldDatabase.regionGroupList[0];
            rock.regions = new[] { new RegionDistribution { regionData = new[] { camp }, priority = RegionDistribution.Priority.Required, minCount = 1, maxCount = 1 } };
            // The island allows at most one site from the group while the world asks for one to
            // two at chance 1; one failed limited region is expected below, listing the rock
            // island.
            rock.objectLimiters = new[] { new IslandRegionLimiter { regionGroup = sacredSites, max = 1 } };
            var world = ScriptableObject.CreateInstance<GeneratedWorld>();
            world.width = 32;
            world.height = 32;
            world.islands.Add(new IslandSpawner { island = rock, spawnPosition = new Vector2(16, 16), minCount = 1, maxCount = 1, spawnProbability = 1 });
            world.limitedObjects = new[] { new WorldRegionLimiter { regionGroup = sacredSites, chance = 1, min = 1, max = 2 } };
            try
            {
                // Reloaded after the new assets exist so the database includes the rock island and
                // this world.
                TestWorld.Loaded();
                var result = Program.Generate(world, 1, new int[0]);
                WorldStruct generated = result.GetValue();
                Assert.Equal(1, generated.failedRequiredRegionCount.GetValue());
                Assert.Equal((WorldDatabase.GetRegionId(camp), WorldDatabase.GetIslandId(rock)), (generated.failedRequiredRegions[0].regionId, generated.failedRequiredRegions[0].islandId));
                Assert.Equal(1, generated.failedLimitedRegionCount.GetValue());
                FailedLimitedRegion limited = generated.failedLimitedRegions[0];
                Assert.Equal(WorldDatabase.GetRegionGroupId(sacredSites), limited.regionId);
                Assert.Equal(WorldDatabase.GetIslandId(rock), limited.islandIds[0]);
                // With both the required and the limited region failed, the island ends with no
                // regions at all.
                Assert.Equal(0, generated.circles[0].regions.Length);
                generated.Dispose();
                result.Dispose();
            }
            finally
            {
                // Unregistered and reloaded in finally so later tests see only the example
                // content, even after a failed assert.
                UnityEngine.Object.loaded.Remove(rock);
                UnityEngine.Object.loaded.Remove(world);
                TestWorld.Loaded();
            }
        }

        [Fact]
        public void LimitedRegionsSpreadOverTheIslandsThatAllowThem()
        {
            for (int seed = 1; seed <= 8; seed++)
            {
                // Uses the MapPiece fragment, so the Isle takes part, though it carries no
                // limiter.
                WorldStruct world = TestWorld.Generate(seed, "MapPiece");
                int total = 0;
                for (int i = 0; i < world.circles.Length; i++)
                {
                    IslandCircle c = world.circles[i];
                    int onIsland = 0;
                    for (int j = 0; j < c.regions.Length; j++)
                        if (WorldDatabase.GetRegionByID(c.regions[j].dataId).name is "Shrine" or "Grove")
                            onIsland++;
                    // Only Home and Dunes carry the limiter, each with a cap of one.
                    Assert.InRange(onIsland, 0, c.island == Island("Isle") ? 0 : 1);
                    total += onIsland;
                }
                // Across all islands, two to four Shrine or Grove regions are placed per seed.
                Assert.InRange(total, 2, 4);
                world.Dispose();
            }
        }

        [Fact]
        public void ObjectsAreScatteredOnFreeGroundAndOnCustomBridges()
        {
            WorldStruct world = TestWorld.Generate(1);
            var standing = StandingObjects(world).ToList();
            var taken = new HashSet<int>();
            foreach (Rectangle o in standing)
            {
                for (int x = o.x; x < o.x + o.width; x++)
                {
                    for (int y = o.y; y < o.y + o.height; y++)
                    {
                        // HashSet.Add returns false on a repeat, so any tile claimed by two
                        // standing objects fails here.
                        Assert.True(taken.Add(x + world.width * y), $"{ObjectName(o)} at ({x}, {y}) stands on another object");
                        Assert.NotEqual(0, world.mapTiles[x + world.width * y]);
                        if (ObjectName(o) == "Boulder")
                            Assert.NotEqual(Tile("Sand"), world.mapTiles[x + world.width * y]);
                    }
                }
            }
            Assert.Contains(standing, o => ObjectName(o) == "Tree" || ObjectName(o) == "Pine");
            // At least as many signposts as islands.
            Assert.True(standing.Count(o => ObjectName(o) == "Signpost") >= world.circles.Length);

            // Collects tiles of half bridges that kept their own tiles, i.e. custom bridge biomes.
            var bridgeTiles = new HashSet<int>();
            for (int i = 0; i < world.circles.Length; i++)
                for (int h = 0; h < world.circles[i].halfBridges.Length; h++)
                    if (world.circles[i].halfBridges[h].groundTiles.IsCreated)
                        for (int t = 0; t < world.circles[i].halfBridges[h].groundTiles.Length; t++)
                            bridgeTiles.Add(world.circles[i].halfBridges[h].groundTiles[t]);
            // At least one standing object has its corner tile on such a bridge.
            Assert.Contains(standing, o => bridgeTiles.Contains(o.x + world.width * o.y));
            world.Dispose();
        }

        [Fact]
        public void PathsConnectAnchorsPaintTilesRemoveObjectsAndPlaceLamps()
        {
            WorldStruct world = TestWorld.Generate(2);
            var pathTiles = new[] { Tile("Road"), Tile("Gravel"), Tile("Planks") };
            var painted = new HashSet<int>();
            Assert.NotEqual(0, world.paths.Length);
            for (int i = 0; i < world.paths.Length; i++)
            {
                ValdaLia.Path path = world.paths[i];
                Assert.True(path.reachedEnd);
                // The float endpoints cast to int2 must equal the first and last path cells.
                Assert.Equal((int2)path.start, path.path[0]);
                Assert.Equal((int2)path.end, path.path[path.path.Length - 1]);
                float distance = math.distance(path.start, path.end);
                Assert.InRange(distance, 0, 60);
                for (int d = 0; d < path.pathTiles.Length; d++)
                    for (int t = 0; t < path.pathTiles[d].Length; t++)
                        painted.Add(path.pathTiles[d][t]);
            }
            // Every tile recorded by any path is painted with one of the three path tiles.
            Assert.All(painted, tile => Assert.Contains(world.mapTiles[tile], pathTiles));
            // A straight step is three tiles wide: both tiles beside it are painted, or held by
            // something the path goes round.
            WorldObjGrid grid = world.objectGrid.GetValue();
            for (int i = 0; i < world.paths.Length; i++)
            {
                for (int j = 1; j < world.paths[i].path.Length; j++)
                {
                    int2 a = world.paths[i].path[j - 1], b = world.paths[i].path[j];
                    // Diagonal steps are skipped; only straight steps are checked for width.
                    if (a.x != b.x && a.y != b.y) continue;
                    // The side offset is perpendicular to the step. From (5,7) to (5,8) x is
                    // unchanged, so side is (1,0) and tiles (6,7) and (4,7) are checked.
                    int2 side = a.x == b.x ? new int2(1, 0) : new int2(0, 1);
                    foreach (int2 t in new[] { a + side, a - side })
                        Assert.True(pathTiles.Contains(world.mapTiles[t.x + world.width * t.y]) || grid.TryGetCollision(t.x, t.y, out _), $"{t} beside path {i}");
                }
            }
            Assert.Contains(painted, tile => world.mapTiles[tile] == Tile("Planks"));

            // Paths remove objects they cross, and every removed object must be a Bush.
            Assert.NotEqual(0, world.removedWorldObjects.Count);
            for (int i = 0; i < world.worldObjects.Length; i++)
                if (world.removedWorldObjects.Contains(world.worldObjects[i].id))
                    Assert.Equal("Bush", ObjectName(world.worldObjects[i]));
            // At least one Lamp stands with its corner tile on a path.
            Assert.Contains(StandingObjects(world), o => ObjectName(o) == "Lamp" && painted.Contains(o.x + world.width * o.y));
            world.Dispose();
        }

        [Fact]
        public void TheSameSeedGivesTheSameWorldInEveryRun()
        {
            WorldStruct first = TestWorld.Generate(4);
            WorldStruct again = TestWorld.Generate(4);
            WorldStruct other = TestWorld.Generate(5);
            uint checksum = first.GetChecksum();
            Assert.Equal(checksum, again.GetChecksum());
            Assert.Equal(Program.DrawMap(first), Program.DrawMap(again));
            // A different seed must change the checksum.
            Assert.NotEqual(checksum, other.GetChecksum());
            WorldStruct copy = first;
            first.Dispose();
            // The copy shares native memory with first, so after first is disposed the copy's map
            // reports not created.
            Assert.False(copy.mapTiles.IsCreated);
            again.Dispose();
            other.Dispose();

            // Another run of the program prints the same checksum.
            string example = System.IO.Path.Combine(AppContext.BaseDirectory, "WorldGenerationExample.dll");
            // Runs the built example in a separate dotnet process with seed 4, so its checksum
            // comes from a fresh start rather than state left in this process.
            var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" 4") { RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            // The checksum is printed as eight lowercase hex digits, matching the x8 format.
            Assert.Contains($"checksum: {checksum:x8}", output);
        }
    }
}
