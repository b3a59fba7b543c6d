using System.ComponentModel;
using GGAI;
using GGECS.GGDebug;
using GGUtil.Containers;
using GGUtil.Math;
using ValdaLia.Tools;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace ValdaLia
{
  /// <summary>
  /// Generate paths between path anchors of object that are nearby to each other.
  /// Place path tiles and objects based on the path definitions.
  /// </summary>
  [BurstCompile]
  internal struct BuildPathsJob : IJob
  {
    public struct Node : System.IComparable<Node>
    {
      public int2 location;
      public float costSoFar;
      public float priority;

      public int CompareTo(Node other)
      {
        return priority.CompareTo(other.priority);
      }
    }

    private struct SortByDistanceToAnchor : System.Collections.Generic.IComparer<PlacedPathAnchor>
    {
      private PlacedPathAnchor _anchor;

      public SortByDistanceToAnchor(PlacedPathAnchor anchor)
      {
        _anchor = anchor;
      }

      public int Compare(PlacedPathAnchor a, PlacedPathAnchor b)
      {
        return math.distancesq(a.location, _anchor.location).CompareTo(math.distancesq(b.location, _anchor.location));
      }
    }

    private struct SortPathsByPriority : System.Collections.Generic.IComparer<Path>
    {
      private WorldStruct _world;

      public SortPathsByPriority(WorldStruct world)
      {
        _world = world;
      }

      public int Compare(Path a, Path b)
      {
        var pathTypeA = _world.pathTypeArray[a.pathTypeId];
        var pathTypeB = _world.pathTypeArray[b.pathTypeId];
        return pathTypeA.priority.CompareTo(pathTypeB.priority);
      }
    }

    private const int MAXIMUM_STEPS = 20000;
    public ChecksumBurstTracerHelper checksumTracer;
    
    // State
    private WorldStruct _world;
    private Random _random;
    private NativeArray<int2> _neighbors;
    private NativeArray<int> _waterTileIds;
    private NativeArray<int> _voidTileIds;
    private NativeHashMap<TileAndPathType, float> _costCache;
    private NativeHashMap<TileAndPathType, float> _avgNeighborCostCache;
    private NativeHashSet<int2> _doNotReplaceTiles;

    public BuildPathsJob(WorldStruct world, int seed, Allocator allocator)
    {
      _world = world;
      _random = MathUtil.GetRandom(seed);
      checksumTracer = ChecksumBurstTracerHelper.Get();

      // The first four offsets are straight moves and the last four are diagonal. All eight are
      // expanded for each search node.
      _neighbors = new NativeArray<int2>(8, Allocator.TempJob);
      _neighbors[0] = new int2(1, 0);
      _neighbors[1] = new int2(0, 1);
      _neighbors[2] = new int2(-1, 0);
      _neighbors[3] = new int2(0, -1);
      _neighbors[4] = new int2(1, 1);
      _neighbors[5] = new int2(-1, 1);
      _neighbors[6] = new int2(1, -1);
      _neighbors[7] = new int2(-1, -1);
      
      _costCache = new NativeHashMap<TileAndPathType, float>(128, allocator);
      _avgNeighborCostCache = new NativeHashMap<TileAndPathType, float>(128, allocator);
      
      _waterTileIds = new NativeArray<int>(WorldGenSettings.instance.waterTiles.Length, allocator);
      for (int i = 0; i < WorldGenSettings.instance.waterTiles.Length; i++)
      {
        _waterTileIds[i] = WorldDatabase.GetTileId(WorldGenSettings.instance.waterTiles[i]);
      }

      _voidTileIds = new NativeArray<int>(WorldGenSettings.instance.voidTiles.Length, allocator);
      for (int i = 0; i < WorldGenSettings.instance.voidTiles.Length; i++)
      {
        _voidTileIds[i] = WorldDatabase.GetTileId(WorldGenSettings.instance.voidTiles[i]);
      }

      _doNotReplaceTiles = new NativeHashSet<int2>(128, allocator);
    }

    public JobHandle Dispose(JobHandle handle)
    {
      handle = _neighbors.Dispose(handle);
      handle = _costCache.Dispose(handle);
      handle = _avgNeighborCostCache.Dispose(handle);
      handle = _waterTileIds.Dispose(handle);
      handle = _voidTileIds.Dispose(handle);
      handle = _doNotReplaceTiles.Dispose(handle);
      return handle;
    }

    public void Execute()
    {
      FindAnchors();
      ConnectAnchors();
      PlacePaths();
      
      // Write the cost cache back to the world
      var costCacheKVArray = _avgNeighborCostCache.GetKeyValueArrays(Allocator.Temp);
      for (int i = 0; i < costCacheKVArray.Length; i++)
      {
        var key = costCacheKVArray.Keys[i];
        _world.pathCostCache[key] = costCacheKVArray.Values[i];
      }
      costCacheKVArray.Dispose();
    }

    private void FindAnchors()
    {
      for (int i = 0; i < _world.worldObjects.Length; i++)
      {
        var rect = _world.worldObjects[i];
        // Objects with an out-of-range data id are logged and skipped rather than aborting the
        // whole job.
        if (rect.dataId >= _world.worldObjectArray.Length)
        {
          Debug.LogError($"Placed rectangle {i} has data ID {rect.dataId}, but it is outside the bounds of the world object array (length {_world.worldObjectArray.Length})");
          continue;
        }

        var worldObj = _world.worldObjectArray[rect.dataId];
        if (worldObj.pathAnchorId >= 0)
        {
          _world.placedPathAnchors.Add(new PlacedPathAnchor
          {
            id = _world.placedPathAnchors.Length,
            pathAnchorId = worldObj.pathAnchorId,
            location = rect.center,
            connections = new UnsafeNativeList<int>(Allocator.Persistent)
          });
        }
      }
    }

    private void ConnectAnchors()
    {
      NativeArray<PlacedPathAnchor> sorted = new NativeArray<PlacedPathAnchor>(_world.placedPathAnchors.Length, Allocator.Temp);
      for (int i = 0; i < _world.placedPathAnchors.Length; i++)
      {
        sorted[i] = _world.placedPathAnchors[i];
      }

      // Anchors are handled in index order, so earlier anchors use up connection slots first.
      for (int i = 0; i < _world.placedPathAnchors.Length; i++)
      {
        var anchor = _world.placedPathAnchors[i];
        var anchorType = _world.pathAnchorArray[anchor.pathAnchorId];

        var sortByDistance = new SortByDistanceToAnchor(anchor);
        // The copy is re-sorted by distance to the current anchor, so candidates are tried
        // nearest-first.
        sorted.Sort(sortByDistance);
        
        for (int j = 0; j < sorted.Length; j++)
        {
          // The check runs before every candidate, so an anchor never gets more than
          // maxConnections links.
          if (anchor.connections.Length >= anchorType.maxConnections) break;

          // Reads the live anchor by id rather than the sorted copy, because the copy's connection
          // lists can be stale after earlier additions.
          var candidate = _world.placedPathAnchors[sorted[j].id];
          var candidateType = _world.pathAnchorArray[candidate.pathAnchorId];
          if (candidate.id == anchor.id) continue;
          if (anchorType.pathTypeId != candidateType.pathTypeId) continue;
          if (candidate.connections.Length >= candidateType.maxConnections) continue;
          if (!anchor.CanConnectTo(candidate)) continue;
          if (!candidate.CanConnectTo(anchor)) continue;

          float distanceSq = math.distancesq(anchor.location, candidate.location);
          // Squared distances are compared against squared limits, which avoids a square root for
          // each candidate.
          if (distanceSq < anchorType.minSearchDistance * anchorType.minSearchDistance) continue;
          if (distanceSq > anchorType.maxSearchDistance * anchorType.maxSearchDistance) continue;

          // Mark a path that we will need to generate and store additional data for it
          var path = new Path
          {
            startAnchorId = anchor.id,
            endAnchorId = candidate.id,
            pathTypeId = anchorType.pathTypeId,
            start = anchor.location,
            end = candidate.location,
            reachedEnd = false
          };
          _world.paths.Add(path);
          // Both ends record the link, so when the candidate's own turn comes, it counts this
          // connection toward its limit.
          candidate.connections.Add(anchor.id);
          // PlacedPathAnchor is a struct, so the modified copy must be written back or the change
          // is lost.
          _world.placedPathAnchors[candidate.id] = candidate;
          anchor.connections.Add(candidate.id);
        }

        // Write the anchor back to the world as a struct
        _world.placedPathAnchors[i] = anchor;
      }

      sorted.Dispose();
    }

    private void PlacePaths()
    {
      // Sort so that we place higher priority paths first
      _world.paths.AsArray().Sort(new SortPathsByPriority(_world));

      for (var i = 0; i < _world.paths.Length; i++)
      {
        var path = _world.paths[i];
        // The return value is not checked. A path that misses its end is still painted up to the
        // closest tile reached, and reachedEnd records whether it arrived.
        TryBuildPath(ref path);

        var pathType = _world.pathTypeArray[path.pathTypeId];

        // Create empty lists for each distribution
        path.pathTiles = new UnsafeNativeArray<UnsafeNativeList<int>>(pathType.pathTileDistribution.Length, Allocator.Persistent);
        for (int k = 0; k < path.pathTiles.Length; k++)
        {
          path.pathTiles[k] = new UnsafeNativeList<int>(Allocator.Persistent);
        }
        // Place the tiles
        PlacePathTiles(path);
        // Place the objects, must be done after the tiles are placed
        PlacePathObjects(path);
        
        // Write the finalized path back as a struct
        _world.paths[i] = path;
      }
    }

    private bool TryBuildPath(ref Path path)
    {
      var start = (int2) path.start;
      var end = (int2) path.end;

      var closest = start;
      float closestCost = 0;

      var queue = new UnsafeNativePriorityQueue<Node>(PriorityQueueType.Min, Allocator.Temp);
      var cameFrom = new UnsafeNativeHashMap<int2, int2>(128, Allocator.Temp);
      
      var pathType = _world.pathTypeArray[path.pathTypeId];
      var startAnchor = _world.placedPathAnchors[path.startAnchorId];
      var startAnchorType = _world.pathAnchorArray[startAnchor.pathAnchorId];
      float terminationCost = startAnchorType.terminateIfCostExceeds;

      queue.Push(new Node
      {
        costSoFar = 0,
        priority = 0,
        location = start
      });

      // The start maps to itself, and ReconstructPath uses that self-link as its stop marker.
      cameFrom.Add(start, start);

      // The search is capped at MAXIMUM_STEPS pops. When the cap is hit, the result falls back to
      // the closest tile reached.
      for (int j = 0; queue.Count > 0 && j < MAXIMUM_STEPS; j++)
      {
        var current = queue.Pop();

        // Only the end tile counts as arrival. The cost stored is the accumulated cost at the
        // moment that tile is popped.
        if (current.location.Equals(end))
        {
          closest = end;
          closestCost = current.costSoFar;
          break;
        }

        for (var neighborIndex = 0; neighborIndex < _neighbors.Length; neighborIndex++)
        {
          var neighbor = current.location + _neighbors[neighborIndex];

          // Neighbours off the grid are skipped, so the search never leaves 0..width-1 and
          // 0..height-1.
          if (neighbor.x < 0 || neighbor.y < 0 || neighbor.x >= _world.width || neighbor.y >= _world.height) continue;
          // A tile is claimed by the first node that reaches it and is never revisited, even if a
          // cheaper route turns up later. Routes are therefore greedy, not guaranteed cheapest.
          if (cameFrom.ContainsKey(neighbor)) continue;

          // The parent is recorded before the termination check, so tiles that are too expensive
          // are still marked as seen and cannot be tried again from another direction.
          cameFrom.Add(neighbor, current.location);

          float costToNeighbor = current.costSoFar + GetCostToNeighbor(current.location, neighbor, pathType);
          // Branches whose accumulated cost passes the start anchor's terminateIfCostExceeds are
          // dropped, which caps how far a path may wander.
          if (costToNeighbor > terminationCost) continue;

          float heuristicToTarget = GetHeuristicToTarget(neighbor, end);
          // Tracks the tile nearest the target by straight-line distance, so a path still gets
          // built toward the end when the search runs out of steps or nodes.
          if (heuristicToTarget < GetHeuristicToTarget(closest, end))
          {
            closest = neighbor;
            closestCost = costToNeighbor;
          }

          queue.Push(new Node
          {
            location = neighbor,
            costSoFar = costToNeighbor,
            priority = costToNeighbor + heuristicToTarget
          });
        }
      }

      var outPath = ReconstructPath(cameFrom, closest, Allocator.Persistent);
      queue.Dispose();
      cameFrom.Dispose();

      // Fill in path with found path
      path.path = outPath;
      path.totalCost = closestCost;
      path.reachedEnd = closest.Equals(end);

      return true;
    }

    private UnsafeNativeArray<int2> ReconstructPath(UnsafeNativeHashMap<int2, int2> cameFrom, int2 closest, Allocator allocator)
    {
      var path = new NativeList<int2>(Allocator.Temp);
      path.Add(closest);

      var current = closest;
      while (true)
      {
        var next = cameFrom[current];

        // Got to the start
        if (next.Equals(current))
        {
          break;
        }

        path.Add(next);
        current = next;
      }

      var outPath = new UnsafeNativeArray<int2>(path.Length, allocator);
      // Reverses the list, which was collected from the closest tile back to the start, so that
      // the first element is the start.
      for (int i = 0; i < outPath.Length; i++)
      {
        var index = outPath.Length - 1 - i;
        outPath[index] = path[i];
      }
      path.Dispose();

      return outPath;
    }

    private float GetCostToNeighbor(int2 currentTile, int2 neighborTile, PathTypeStruct pathType)
    {
      // The half-width is rounded down. A width of 3 gives 1, so costs are averaged over a 3x3
      // block; a width of 4 gives 2, a 5x5 block.
      var halfWidth = (int) math.floor(pathType.width / 2f);
      var distance = math.distance(currentTile, neighborTile);

      var cacheKey = new TileAndPathType(neighborTile, pathType.id);
      float avgCost = 0;
      // Average cost of all the tiles to fill all the width the path needs to have
      for (int wx = -halfWidth; wx <= halfWidth; wx++)
      {
        for (int wy = -halfWidth; wy <= halfWidth; wy++)
        {
          avgCost += GetTileCost(neighborTile + new int2(wx, wy), pathType);
        }
      }
      // Divides by the number of sampled tiles. With a half-width of 1 that is 9.
      avgCost /= (halfWidth * 2 + 1) * (halfWidth * 2 + 1);

      // This stores the latest average for the tile and path type, and Execute copies these values
      // into the world's pathCostCache.
      _avgNeighborCostCache[cacheKey] = avgCost;
      // Diagonal steps cost about 1.414 times the averaged tile cost, and straight steps cost 1
      // times.
      return distance * avgCost;
    }
    
    private float GetTileCost(int2 tile, PathTypeStruct pathType)
    {
      var key = new TileAndPathType(tile, pathType.id);
      // Cached costs are reused until PlaceSinglePathTile removes them after repainting a tile, so
      // that later paths see the new tile.
      if (_costCache.TryGetValue(key, out float cost))
      {
        return cost;
      }

      if (tile.x < 0 || tile.y < 0 || tile.x >= _world.width || tile.y >= _world.height)
      {
        // Tiles off the map get a very large cost, which steers wide paths away from the edges
        // without forbidding them.
        return 9999999f;
      }

      cost = pathType.defaultTileCost;
      var actualTile = _world.mapTiles[tile.y * _world.width + tile.x];
      // Tile id 0 is treated as void and takes priority over both grid objects and per-tile
      // weights.
      if (actualTile == WorldGenSettings.EMPTY_TILE)
      {
        // Void replaces all normal tiles
        cost = pathType.voidTilePathfindingWeight;
      }
      else if (_world.objectGrid.GetValue().TryGetCollision(tile.x, tile.y, out var collision) && !ShouldRunThroughGridObject(collision))
      {
        if (collision.type == GridObjectType.WorldObject)
        {
          cost = pathType.collisionOccupiedTilesWeight;
        }
        else if (collision.type == GridObjectType.Region)
        {
          cost = pathType.regionPlacedTilesWeight;
        }
        else
        {
          throw new InvalidEnumArgumentException();
        }
      }
      else
      {
        // Override with specific pathType weight for a tileType
        for (int j = 0; j < pathType.pathfindingWeights.Length; j++)
        {
          var pathfindingWeight = pathType.pathfindingWeights[j];
          if (actualTile == pathfindingWeight.tileId)
          {
            cost = pathfindingWeight.weight;
            break;
          }
        }
      }

      _costCache[key] = cost;
      return cost;
    }

    private bool ShouldRunThroughGridObject(GridObject gridObject)
    {
      if (gridObject.type == GridObjectType.WorldObject)
      {
        return _world.worldObjectArray[gridObject.dataId].pathsOverwriteMe;
      }
      if (gridObject.type == GridObjectType.Region)
      {
        return _world.regionArray[gridObject.dataId].allowPaths;
      }
      throw new InvalidEnumArgumentException();
    }
    
    private float GetHeuristicToTarget(int2 candidate, int2 end)
    {
      // The 1.001 factor lets the heuristic slightly exceed straight-line distance, which breaks
      // ties toward nodes closer to the target. For a target 10 tiles away it adds 0.01.
      return math.distance(end, candidate) * 1.001f;
    }

    private void PlacePathTiles(Path path)
    {
      var pathType = _world.pathTypeArray[path.pathTypeId];
      for (int j = 1; j < path.path.Length; j++)
      {
        PlacePathTilesForSegment(path, j - 1, pathType.width, pathType);
      }
    }

    /// <summary>
    /// Create the brush strokes via a Bresenham line algorithm. Copies each line across the width of the path.
    /// </summary>
    private void PlacePathTilesForSegment(Path path, int index, float width, PathTypeStruct pathType)
    {
      var p1 = path.path[index];
      var p2 = path.path[index + 1];

      // Place the tiles as a line
      BresenhamLine(path, p1, p2, width, pathType, p1, p2);

      // Then apply a width. Paths have a width in tiles.
      float yRatio;
      if (p2.x == p1.x)
      {
        yRatio = int.MaxValue;
      }
      else
      {
        // Both operands are ints, so the slope is truncated toward zero before becoming a float. A
        // vertical segment uses int.MaxValue to count as steep.
        yRatio = (p2.y - p1.y) / (p2.x - p1.x);
      }
      // Straight or diagonal
      if (yRatio <= 1)
      {
        // This scales the half-width by segment length over x-extent, so diagonal segments get
        // enough offset lines. For width 3 it gives 1 on a straight step and 2*1.414/2, about
        // 1.41, on a diagonal one, which both mean one offset line on each side.
        float extraLinesUp = (width - 1) * math.sqrt(math.pow(p2.x - p1.x, 2) + math.pow(p2.y - p1.y, 2)) / (2 * math.abs(p2.x - p1.x));
        for (int linesUp = 1; linesUp <= extraLinesUp; linesUp++)
        {
          BresenhamLine(path, p1 + new int2(0, -linesUp), p2 + new int2(0, -linesUp), width, pathType, p1, p2);
          BresenhamLine(path, p1 + new int2(0, linesUp), p2 + new int2(0, linesUp), width, pathType, p1, p2);
        }
      }
      else
      {
        float extraLinesUp = (width - 1) * math.sqrt(math.pow(p2.x - p1.x, 2) + math.pow(p2.y - p1.y, 2)) / (2 * math.abs(p2.y - p1.y));
        for (int linesUp = 1; linesUp <= extraLinesUp; linesUp++)
        {
          BresenhamLine(path, p1 + new int2(-linesUp, 0), p2 + new int2(-linesUp, 0), width, pathType, p1, p2);
          BresenhamLine(path, p1 + new int2(linesUp, 0), p2 + new int2(linesUp, 0), width, pathType, p1, p2);
        }
      }
    }

    private void BresenhamLine(Path path, int2 p1, int2 p2, float width, PathTypeStruct pathType, int2 p01, int2 p02)
    {
      float dx = math.abs(p2.x - p1.x);
      float dy = math.abs(p2.y - p1.y);
      int sx, sy;
      if (p1.x < p2.x) sx = 1;
      else sx = -1;
      if (p1.y < p2.y) sy = 1;
      else sy = -1;

      var newPoint = p1;
      // The distance ratio is measured from the unshifted segment p01 to p02, so noise density
      // falls off relative to the real centre line.
      PlaceSinglePathTile(path, newPoint, GetDistanceRatioFromCenter(newPoint, p01, p02, width), pathType);

      // Mostly horizontal lines step along x and mostly vertical lines step along y, so each tile
      // on the line is hit exactly once.
      if (dx >= dy)
      {
        float D = 2 * dy - dx;
        while (newPoint.x != p2.x)
        {
          if (D < 0)
          {
            D += 2 * dy;
          }
          else
          {
            D += 2 * (dy - dx);
            newPoint.y += sy;
          }
          newPoint.x += sx;
          PlaceSinglePathTile(path, newPoint, GetDistanceRatioFromCenter(newPoint, p01, p02, width), pathType);
        }
      }
      else
      {
        float D = 2 * dx - dy;
        while (newPoint.y != p2.y)
        {
          if (D < 0)
          {
            D += 2 * dx;
          }
          else
          {
            D += 2 * (dx - dy);
            newPoint.x += sx;
          }

          newPoint.y += sy;
          PlaceSinglePathTile(path, newPoint, GetDistanceRatioFromCenter(newPoint, p01, p02, width), pathType);
        }
      }
    }

    public float GetDistanceRatioFromCenter(int2 location, int2 start, int2 end, float maxWidth)
    {
      // Calculate a ratio of how the distance from the center of a path changes from the start to the end.
      // Is generic so that this can be calculated for multiple lines with the same end reference
      var lineDirection = math.normalize(end - start);
      var ptLine = location - start;
      var projectionOnLine = math.dot(lineDirection, ptLine) * lineDirection;
      var distFromCenterLine = math.distance(projectionOnLine, ptLine);
      // The result is 0 on the centre line and 1 at half the path width. It can go above 1 outside
      // the path.
      return distFromCenterLine / (maxWidth / 2f);
    }

    public void PlaceSinglePathTile(Path path, int2 location, float pathDistanceRatio, PathTypeStruct pathType)
    {
      if (location.x < 0 || location.y < 0 || location.x >= _world.width || location.y >= _world.height)
      {
        return;
      }

      bool isCollision = _world.objectGrid.GetValue().TryGetCollision(location.x, location.y, out var collisionData);
      if (isCollision && !ShouldRunThroughGridObject(collisionData))
      {
        return;
      }

      // Determine if we do not want to overwrite a previously placed path
      if (_doNotReplaceTiles.Contains(location))
      {
        // Skip this value
        return;
      }

      // Overwrite the object, add it to the removed object list
      if (isCollision && collisionData.type == GridObjectType.WorldObject)
      {
        var obj = _world.worldObjects[collisionData.id];
        _world.removedWorldObjects.Add(obj.id);
      }

      // Perlin noise creates density in the center of paths
      float value = Perlin(location, pathDistanceRatio, pathType.perlinWeightForDistanceFromCenter, pathType.perlinScale, _world.perlinOffset);

      // See if we can sample any tiles in the list of distributions
      if (TrySamplePathTileDistribution(pathType, value, out int index))
      {
        var dist = pathType.pathTileDistribution[index];
        var list = path.pathTiles[index];

        // The tiles location might be void, to take into account what should be placed on void tiles
        var tileOnGrid = _world.mapTiles[location.y * _world.width + location.x];
        var tileToPlace = dist.tileId;
        if (IsVoidTile(tileOnGrid))
        {
          // A replacement id of 0 means nothing is placed on void, so the path leaves a gap there.
          if (dist.voidReplacingTileId == WorldGenSettings.EMPTY_TILE)
          {
            return;
          }
          tileToPlace = dist.voidReplacingTileId;
        }
        else if (IsWaterTile(tileOnGrid))
        {
          if (dist.liquidReplacingTileId == WorldGenSettings.EMPTY_TILE)
          {
            return;
          }
          tileToPlace = dist.liquidReplacingTileId;
        }

        // Place the path tile now
        _world.mapTiles[location.y * _world.width + location.x] = tileToPlace;
        // Add this to our list for object placement later
        list.Add(location.x + location.y * _world.width);

        // Ensure we update the cache, for every path type
        for (int t = 0; t < _world.pathTypeArray.Length; t++)
          _costCache.Remove(new TileAndPathType(location, _world.pathTypeArray[t].id));

        if (dist.doNotReplaceWithAnotherPath)
        {
          // Mark this tile type as not replace-able for subsequent paths
          _doNotReplaceTiles.Add(location);
        }
      }
    }

    private void PlacePathObjects(Path path)
    {
      var pathType = _world.pathTypeArray[path.pathTypeId];
      // Place tile objects
      for (int distributionIndex = 0; distributionIndex < pathType.pathTileDistribution.Length; distributionIndex++)
      {
        PlacePathObjectsForDistribution(pathType.pathTileDistribution[distributionIndex], path, distributionIndex);
      }
    }

    private void PlacePathObjectsForDistribution(PathTileDistributionStruct distribution, Path path, int distributionIndex)
    {
      // A distribution with no density or no objects places nothing, and returning here also
      // avoids dividing by zero below.
      if (distribution.objectDensity == 0 || distribution.objects.Length == 0)
      {
        return;
      }
      
      var tileList = path.pathTiles[distributionIndex];

      // Object density is based on:
      // - distribution object density
      // - dice rolls based on prefab object density
      // Total desired tiles to place
      int tilesToPlace = (int) math.floor(tileList.Length * distribution.objectDensity);
      // How much of the desired tiles to place, the object should fill up
      float objectDensityFactor = 0;
      for (int i = 0; i < distribution.objects.Length; i++)
      {
        var p = distribution.objects[i];
        if (p.density > 0)
        {
          // Only positive densities are summed, so each object's share is its density divided by
          // the positive total.
          objectDensityFactor += p.density;
        }
      }

      for (int i = 0; i < distribution.objects.Length; i++)
      {
        var p = distribution.objects[i];
        var worldObj = _world.GetObject(p.worldObjId);
        
        if (p.density <= 0)
        {
          // Objects with density 0 or less bypass the area rule and are placed a random number of
          // times.
          int diceRolls = p.GetRandomCount(ref _random);
          for (int z = 0; z < diceRolls; z++)
          {
            var obj = CreateObject(tileList, worldObj, _world, ref _random, out bool canPlace);
            if (canPlace)
            {
              _world.worldObjects.Add(obj);
            }
          }
        }
        else
        {
          // Example: 40 tiles to place, a share of 0.5 of 1.0, and a 2x2 object give 20/4, which
          // is 5 objects.
          float tilesForObject = tilesToPlace * p.density / objectDensityFactor;
          float area = worldObj.width * worldObj.height;
          float objCount = tilesForObject / area;
          int objCountInt = (int) math.floor(objCount);
          var randomChance = _random.NextFloat(1);
          // The fractional part becomes a probability, so 2.3 objects places 2, plus a third 30%
          // of the time.
          if (randomChance < objCount - objCountInt)
          {
            objCountInt++;
          }

          for (int j = 0; j < objCountInt; j++)
          {
            var obj = CreateObject(tileList, worldObj, _world, ref _random, out bool canPlace);
            if (canPlace)
            {
              _world.worldObjects.Add(obj);
            }
          }
        }
      }
    }

    internal static Rectangle CreateObject(UnsafeNativeList<int> tileList, WorldObjectStruct worldObj, WorldStruct world, ref Random random, out bool canPlace)
    {
      var mapTiles = world.mapTiles;
      var objGrid = world.objectGrid.GetValue();

      canPlace = false;
      var obj = new Rectangle(world.GetNextObjectId(), 0, 0, worldObj.width, worldObj.height, false, SelectObjectsJob.SelectObject(ref random, worldObj, true));

      // A placement is tried at up to 24 random path tiles. If none fits, canPlace stays false and
      // the object is dropped.
      for (int k = 0; k < SelectObjectsJob.MAX_ITERATIONS; k++)
      {
        // Pick a random location from the filtered list
        obj = SelectObjectsJob.ChoosePosition(tileList, world, obj, ref random);

        // Check if placing the object here would overlap any other rectangles
        if (SelectObjectsJob.IsCollidingWithAnotherObject(objGrid, obj))
        {
          continue;
        }

        // Determine if the path tiles we would overwrite contain a void tile
        if (SelectObjectsJob.VoidTileUnderneath(obj, world.width, world.height, mapTiles))
        {
          continue;
        }

        // Determine if the path tiles we would overwrite contain a banned tile
        if (SelectObjectsJob.CheckIfOnBannedTile(mapTiles, obj, world.width, worldObj.bannedTiles))
        {
          continue;
        }

        // Ok to place here
        canPlace = true;
        break;
      }

      if (canPlace)
      {
        // The object is written to the grid straight away, so later placements in the same pass
        // collide with it.
        SelectObjectsJob.PlaceObject(objGrid, obj);

        if (worldObj.overwriteGround)
        {
          SelectObjectsJob.PlaceGround(mapTiles, obj, worldObj.tileID, world.width);
        }
      }

      return obj;
    }
    
    public bool IsVoidTile(int tile)
    {
      for (int j = 0; j < _voidTileIds.Length; j++)
      {
        if (_voidTileIds[j] == tile)
        {
          return true;
        }
      }

      // Tile id 0 always counts as void, even when it is not in the configured list.
      if (tile == WorldGenSettings.EMPTY_TILE)
      {
        return true;
      }

      return false;
    }
    
    public bool IsWaterTile(int tile)
    {
      for (int j = 0; j < _waterTileIds.Length; j++)
      {
        if (_waterTileIds[j] == tile)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The value is sampled based on the distance from the center of the path + some perlin noise.
    /// Returns true if the value is part of a distribution, false if the value is not.
    /// Creates a perlin noise along the path. Also path tiles that are supposed to spawn on a specific biome will start to generate
    /// from where the biome is generating
    /// </summary>
    public bool TrySamplePathTileDistribution(PathTypeStruct pathType, float value, out int pathTileDistributionIndex)
    {
      for (int i = 0; i < pathType.pathTileDistribution.Length; i++)
      {
        // Thresholds are expected in ascending order, since the first one above the value is
        // picked.
        if (value < pathType.pathTileDistribution[i].threshold)
        {
          pathTileDistributionIndex = i;
          return true;
        }
      }

      pathTileDistributionIndex = -1;
      return false;
    }

    private float Perlin(float2 pos, float pRatio, Curve pRatioCurve, float pScale, float offset)
    {
      // pRatio is the distance from the path's centre line, as a share of half its width
      pRatio = pRatioCurve.Evaluate(pRatio);

      var samplePos = new float2(offset + pos.x * pScale, offset + pos.y * pScale);
      // This gets the value of perlin noise in two directions from the existing point we're evaluating
      float newValue = SelectGroundJob.GetClampedPerlin(samplePos);
      // The distance ratio, shaped by the curve, scales the noise down from full strength, so a
      // ratio of 0 gives 0.
      return math.lerp(0, newValue, pRatio);
    }
  }

  public struct TileAndPathType : System.IEquatable<TileAndPathType>
  {
    public int2 tile;
    public int pathTypeId;

    public TileAndPathType(int2 tile, int pathTypeId)
    {
      this.tile = tile;
      this.pathTypeId = pathTypeId;
    }

    public bool Equals(TileAndPathType other)
    {
      return tile.Equals(other.tile) && pathTypeId.Equals(other.pathTypeId);
    }

    public override int GetHashCode()
    {
      // The hash combines tile and path type, so one tile has a separate cache entry for each path
      // type.
      return new int3(tile.x, tile.y, pathTypeId).GetHashCode();
    }
  }
}
