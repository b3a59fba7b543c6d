/*
 * Unit tests for the pieces generation is built from: fragment group checks, weighted choice
 * through an alias table, rectangle overlap, island circle spacing and half-bridge membership,
 * region repositioning, the object grid, limiter conversion, settings reload and the serialized
 * island tree. Most build native containers with Allocator.Temp and call the code directly; tests
 * that touch content load it through TestWorld and restore it in finally.
 */
using System.Collections.Generic;
using System.Linq;
using GGUtil.Containers;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using ValdaLia;
using ValdaLia.Tools;
using WorldGenerationExample;
using Xunit;

namespace WorldGeneration.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Copies managed id groups into the nested native arrays that WorldGenUtilities expects.
        /// </summary>
        private static UnsafeNativeArray<UnsafeNativeArray<int>> Groups(params int[][] groups)
        {
            var array = new UnsafeNativeArray<UnsafeNativeArray<int>>(groups.Length, Allocator.Temp);
            for (int g = 0; g < groups.Length; g++)
            {
                var ids = new UnsafeNativeArray<int>(groups[g].Length, Allocator.Temp);
                for (int i = 0; i < ids.Length; i++) ids[i] = groups[g][i];
                array[g] = ids;
            }
            return array;
        }

        [Fact]
        public void FragmentGroupsLockAndUnlockOnlyWhenOneGroupIsFullyUnlocked()
        {
            // Fragments 1 and 2 are unlocked; 3 is absent from the map.
            var world = new WorldStruct { worldFragmentHashMap = new UnsafeNativeHashMap<int, bool>(4, Allocator.Temp) };
            world.worldFragmentHashMap.Add(1, true);
            world.worldFragmentHashMap.Add(2, true);
            (bool locked, bool unlocked) Check(params int[][] groups) =>
                (WorldGenUtilities.IsLocked(world, Groups(groups)), WorldGenUtilities.IsUnlocked(world, Groups(groups)));

            // No groups, or one empty group, gives not locked and unlocked.
            Assert.Equal((false, true), Check());
            Assert.Equal((true, true), Check(new[] { 1, 2 }));
            // One missing id (3) makes the group incomplete, so both checks are false.
            Assert.Equal((false, false), Check(new[] { 1, 3, 2 }));
            Assert.Equal((false, true), Check(new int[0]));
            // Two groups where only the second is complete behave like one complete group.
            Assert.Equal((true, true), Check(new[] { 3 }, new[] { 2, 1 }));
            world.worldFragmentHashMap.Dispose();
        }

        [Fact]
        public void AliasTablePicksByWeight()
        {
            var weights = new UnsafeNativeArray<float>(4, Allocator.Temp);
            // Weights are 1, 0, 0, 2, so index 3 should take two thirds of the picks and indices 1
            // and 2 none.
            weights[0] = 1; weights[3] = 2;
            var table = WeightedRandom.BuildAliasTable(weights, Allocator.Temp);
            const int n = 4000;
            var counts = new int[4];
            // Inputs i/n spread evenly over [0, 1), so the counts measure the table itself rather
            // than random noise.
            for (int i = 0; i < n; i++) counts[WeightedRandom.ChooseRandom(table, i / (float)n)]++;

            Assert.Equal(0, counts[1] + counts[2]);
            Assert.InRange(counts[3] / (float)n, 0.65f, 0.68f);
            // An input of exactly 1 must still return a valid index.
            Assert.InRange(WeightedRandom.ChooseRandom(table, 1f), 0, 3);
            Assert.Equal(0, WeightedRandom.BuildAliasTable(new UnsafeNativeArray<float>(0, Allocator.Temp), Allocator.Temp).Length);
        }

        [Fact]
        public void RectanglesOverlapOnlyWhenTheyShareCells()
        {
            // A covers cells 4 to 7 on both axes.
            Rectangle R(int x, int y, ushort w, ushort h) => new Rectangle(0, x, y, w, h, false, 0);
            var a = R(4, 4, 4, 4);

            // Each side rectangle touches an edge of a: starting at 8 or ending at 3 means no
            // shared cell.
            foreach (var side in new[] { R(8, 5, 2, 2), R(2, 5, 2, 2), R(5, 8, 2, 2), R(5, 2, 2, 2) })
                Assert.False(a.Overlaps(side));
            // Shares only cell (7,7), the corner, which already counts as overlap.
            Assert.True(a.Overlaps(R(7, 7, 2, 2)));
            Assert.True(a.Overlaps(R(5, 5, 2, 2)));
            Assert.True(R(5, 5, 2, 2).Overlaps(a));
        }

        [Fact]
        public void IslandCircleCollisionAndHalfBridgeMembership()
        {
            // The fourth constructor argument is the radius used for spacing: centres 5 apart with
            // radii 3 and 2 give 0, 4 apart give -1, 7 apart give 2.
            IslandCircle C(float x, float radius) => new IslandCircle(0, new float2(x, 10), 0, radius, 2, 1, -1, Allocator.Temp);
            IslandCircle a = C(10, 3), touching = C(15, 2), overlapping = C(14, 2), apart = C(17, 2);
            // A half bridge heading at 45 degrees, one wide and eight long.
            a.halfBridges.Add(new HalfBridge { angle = math.atan2(1f, 1f), startWidth = 1, endWidth = 1, length = 8 });

            Assert.False(a.Intersects(touching));
            Assert.True(a.Intersects(overlapping));
            Assert.Equal(0f, a.SpaceBetween(touching), 4);
            Assert.Equal(-1f, a.SpaceBetween(overlapping), 4);
            Assert.Equal(2f, a.SpaceBetween(apart), 4);

            // (14,14) lies about 5.7 from the centre, outside radius 3, but on the 45 degree
            // bridge, so it is inside only when bridges count.
            Assert.True(a.InsideIsland(new float2(14, 14), true));
            Assert.False(a.InsideIsland(new float2(14, 14), false));
            // (14,6) lies at -45 degrees, off the bridge; (12,16) is off its line; (17,17) is
            // about 9.9 out, beyond its length of 8.
            Assert.False(a.InsideIsland(new float2(14, 6), true));
            Assert.False(a.InsideIsland(new float2(12, 16), true));
            Assert.False(a.InsideIsland(new float2(17, 17), true));

            // A region sticking out beside a bridge is moved onto it, not away from it.
            IslandCircle island = new IslandCircle(0, new float2(10, 10), 0, 5, 5, 1, -1, Allocator.Temp);
            island.halfBridges.Add(new HalfBridge { angle = 0, startWidth = 1, endWidth = 1, length = 20 });
            // A 1 by 1 region at (16,11): 6 from the centre, past radius 5, and one tile off the
            // bridge's axis along +x.
            var region = new Rectangle(1, 16, 11, 1, 1, true, 0);
            var none = new UnsafeNativeList<Rectangle>(Allocator.Temp);
            // Checked against no other regions and an empty 32 by 32 grid, so only the island
            // shape can move the region.
            Assert.True(SelectRegionsJob.CheckPosition(ref region, none, new WorldObjGrid(32, 32, Allocator.Temp), island, default));
            Assert.True(island.InsideIsland(region.min, true) && island.InsideIsland(region.max, true));
            island.Dispose();

            foreach (var c in new[] { a, touching, overlapping, apart }) c.Dispose();
        }

        [Fact]
        public void ObjectGridCollidesWithOtherOwnersAndBounds()
        {
            var grid = new WorldObjGrid(10, 8, Allocator.Temp);
            grid.PlaceObject(2, 2, 2, 2, GridObjectType.WorldObject, 1, 7);
            grid.PlaceObject(4, 2, 1, 1, GridObjectType.Region, 1, 7);
            // Object 1 covers (2,2) to (3,3); a region owned by 1 sits at (4,2) and object 2 at
            // (4,3).
            grid.PlaceObject(4, 3, 1, 1, GridObjectType.WorldObject, 2, 7);

            // An object never collides with its own cells.
            Assert.False(grid.CheckCollision(2, 2, 2, 2, GridObjectType.WorldObject, 1));
            Assert.True(grid.CheckCollision(3, 3, 2, 2, GridObjectType.WorldObject, 3));
            // Id 1 still collides with the region at (4,2): a matching id of another type counts
            // as a different owner.
            Assert.True(grid.CheckCollision(3, 2, 2, 1, GridObjectType.WorldObject, 1));
            // A 2 by 2 at (8,6) ends exactly at the grid edge, while (9,6) or a negative x leaves
            // it.
            Assert.False(grid.CheckCollision(8, 6, 2, 2, GridObjectType.WorldObject, 3));
            Assert.True(grid.CheckCollision(9, 6, 2, 2, GridObjectType.WorldObject, 3));
            Assert.True(grid.CheckCollision(-1, 5, 2, 2, GridObjectType.WorldObject, 3));
            grid.PlaceObject(0, 0, 1, 1, GridObjectType.WorldObject, 4, 7);
            Assert.True(grid.CheckCollision(0, 0, 1, 1, GridObjectType.WorldObject, 5));
            // Lookups outside the grid, including y equal to the height, report no collision.
            Assert.False(grid.TryGetCollision(12, 1, out _));
            Assert.False(grid.TryGetCollision(2, 8, out _));

            // Clears a 3 by 2 area for world object 1; only that owner's cells are freed, so the
            // region and object 2 remain.
            grid.RemoveObject(2, 2, 3, 2, GridObjectType.WorldObject, 1);
            Assert.False(grid.TryGetCollision(3, 3, out _));
            Assert.True(grid.TryGetCollision(4, 2, out var region) && region.type == GridObjectType.Region);
            Assert.True(grid.TryGetCollision(4, 3, out var other) && other.id == 2);
            grid.Dispose();
        }

        [Fact]
        public void LimiterWithoutRegionGroupIsDroppedWithContentError()
        {
            TestWorld.Loaded();
            var island = ScriptableObject.CreateInstance<Island>();
            try
            {
                island.name = "Limiter Test Island";
                island.biomePalette = WorldDatabase.biomeList[0];
                island.objectLimiters = new[]
                {
                    new IslandRegionLimiter { regionGroup = null, max = 1 },
                    new IslandRegionLimiter { regionGroup = WorldDatabase.regionGroupList[0], max = 2 },
                };
                IslandStruct converted = default;
                // The conversion's error output is captured so its content error can be checked.
                string errors = TestWorld.Errors(() => converted = island.Convert(Allocator.Temp));

                // The limiter with a null group is dropped, leaving only the second.
                Assert.Equal(1, converted.objectLimiters.Length);
                Assert.Equal(2, converted.objectLimiters[0].max);
                Assert.Equal(WorldDatabase.GetRegionGroupId(WorldDatabase.regionGroupList[0]), converted.objectLimiters[0].id);
                Assert.Contains("CONTENT ERROR: Island [Limiter Test Island]", errors);
                converted.Dispose();
            }
            finally
            {
                UnityEngine.Object.loaded.Remove(island);
                TestWorld.Loaded();
            }
        }

        [Fact]
        public void MissingSettingsAssetIsReported()
        {
            TestWorld.Loaded();
            WorldGenSettings original = WorldGenSettings.instance, reloaded = original;
            try
            {
                // Clears the addressable settings asset so reload finds nothing.
                Addressables.SetAsset(ExampleContent.SETTINGS_ADDRESS, null);
                string errors = TestWorld.Errors(() => { WorldGenSettings.Reload(); reloaded = WorldGenSettings.instance; });

                Assert.Contains("Assets/Data/settings-world-gen.asset", errors);
                // The report names the settings asset path, and the instance is left null.
                Assert.Null(reloaded);
            }
            finally
            {
                // Restores the asset and reloads so later tests see the original settings.
                Addressables.SetAsset(ExampleContent.SETTINGS_ADDRESS, original);
                WorldGenSettings.Reload();
            }
        }

        /// <summary>
        /// Renders a spawner tree as minCount values with children in parentheses; the tree built
        /// below gives 1(2,3(4)),5.
        /// </summary>
        private static string Shape(List<IslandSpawner> islands) => islands == null ? "" :
            string.Join(",", islands.Select(s => s.minCount + (s.children?.Count > 0 ? $"({Shape(s.children)})" : "")));

        [Fact]
        public void IslandTreeSurvivesSerializationRoundTrip()
        {
            TestWorld.Loaded();
            var world = ScriptableObject.CreateInstance<GeneratedWorld>();
            try
            {
                var assets = WorldDatabase.islandList;
                IslandSpawner S(int n, params IslandSpawner[] children) =>
                    new IslandSpawner { island = assets[n % assets.Count], minCount = n, children = children.ToList() };
                var tree = new List<IslandSpawner> { S(1, S(2), S(3, S(4))), S(5) };
                world.islands = tree;

                world.OnAfterDeserialize();
                // Deserializing without a prior serialize keeps the same list instance.
                Assert.Same(tree, world.islands);
                Assert.Equal("1(2,3(4)),5", Shape(world.islands));

                world.OnBeforeSerialize();
                world.islands = new List<IslandSpawner>();
                // After serializing, the list is replaced with an empty one, so the tree must be
                // rebuilt from the serialized data.
                world.OnAfterDeserialize();
                Assert.Equal("1(2,3(4)),5", Shape(world.islands));
                // The deepest spawner must point to the very same island asset it had before.
                Assert.Same(assets[4 % assets.Count], world.islands[0].children[1].children[0].island);
            }
            finally
            {
                UnityEngine.Object.loaded.Remove(world);
                TestWorld.Loaded();
            }
        }
    }
}
