/*
 * Keeps an occupancy grid of width×height cells, stored row-major so cell (x,y) sits at index x +
 * width*y. Callers check a rectangle with CheckCollision, mark it with PlaceObject, and clear it
 * with RemoveObject. Cells are matched by object type and id, so an object never collides with its
 * own footprint. GetChecksum hashes the size and every cell.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Tilemaps;
using GGUtil;
using GGUtil.Containers;
using GGUtil.Debug;
using GGUtil.Hash;
using GGUtil.Math;

namespace ValdaLia
{
    public struct WorldObjGrid : IDisposable, ICustomChecksum
    {
        private UnsafeNativeArray<GridObject> _grid;
        public int width;
        public int height;
        
        
        public WorldObjGrid(int width, int height, Allocator allocator)
        {
            this.width = width;
            this.height = height;
            _grid = new UnsafeNativeArray<GridObject>(width * height, allocator);
        }

        public void Dispose()
        {
            _grid.Dispose();
        }

        /// <summary>
        /// Does this spot overlap with the world bounds or an already placed object?
        /// </summary>
        public bool CheckCollision(int minX, int minY, int objWidth, int objHeight, GridObjectType type, int id)
        {
            // Any part outside the grid counts as a collision. For example, with width 10, minX 8
            // and objWidth 3 give 11 > 10, which is a collision.
            if (minX < 0 || minY < 0 || minX + objWidth > width || minY + objHeight > height)
            {
                return true;
            }

            for (int x = minX; x < minX + objWidth; x++)
            {
                for (int y = minY; y < minY + objHeight; y++)
                {
                    var g = _grid[x + width * y];
                    if (g.occupied)
                    {
                        // An occupied cell belonging to the same type and id does not count, so an
                        // object can be re-checked over its current footprint.
                        if(g.type != type || g.id != id) { return true; }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Out-of-range cells return false with a default object. For cells in range, the cell is
        /// returned even when empty, and the result is its occupied flag.
        /// </summary>
        public bool TryGetCollision(int x, int y, out GridObject gridObject)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                gridObject = default;
                return false;
            }
            
            gridObject = _grid[x + width * y];
            return gridObject.occupied;
        }

        /// <summary>
        /// Cells outside the grid are skipped. Cells inside are overwritten without checking their
        /// current owner, so CheckCollision should come first.
        /// </summary>
        public void PlaceObject(int minX, int minY, int objWidth, int objHeight, GridObjectType type, int id, int dataId)
        {
            for (int x = minX; x < minX + objWidth; x++)
            {
                for (int y = minY; y < minY + objHeight; y++)
                {
                    if (x < 0 || y < 0 || x >= width || y >= height) { continue; }

                    var gridObject = new GridObject()
                    {
                        occupied = true,
                        dataId = dataId,
                        id = id,
                        type = type,
                    };
                    
                    _grid[x + width * y] = gridObject;
                }
            }
        }

        /// <summary>
        /// There is no bounds check here, so the rectangle must lie inside the grid. Only cells
        /// owned by the same type and id are cleared, and only their occupied flag changes.
        /// </summary>
        public void RemoveObject(int minX, int minY, int objWidth, int objHeight, GridObjectType type, int id)
        {
            for (int x = minX; x < minX + objWidth; x++)
            {
                for (int y = minY; y < minY + objHeight; y++)
                {
                    var gridObject = _grid[x + width * y];
                    if (gridObject.id == id && gridObject.type == type)
                    {
                        gridObject.occupied = false;
                        _grid[x + width * y] = gridObject;
                    }
                }
            }
        }

        public uint GetChecksum()
        {
            return GGHash.Combine(
                GGHash.CalculateChecksum(width),
                GGHash.CalculateChecksum(height),
                GGHash.CalculateChecksum(_grid));
        }
    }

    /// <summary>
    /// Equality compares only id and type; dataId and occupied are ignored.
    /// </summary>
    public struct GridObject : IEquatable<GridObject>
    {
        public int id;
        public int dataId;
        public bool occupied;
        public GridObjectType type;

        public bool Equals(GridObject other)
        {
            return id == other.id && type == other.type;
        }
    }
}
