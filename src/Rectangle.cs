using Unity.Mathematics;

namespace ValdaLia
{

    /// <summary>
    /// Region of a single island.
    /// </summary>
    public struct Rectangle
    {
        /// <summary>
        /// Id of the region.
        /// This is used to be able to reference a GameObject during operations. Operations should only have data related to generating the world.
        /// </summary>
        public int id;

        /// <summary>
        /// Id of the serialized data.
        /// This is index in the serialized array asset.
        /// </summary>
        public int dataId;
        public int x, y;
        public int width, height;

        /// <summary>
        /// The flags are stored as ints, not bools; any positive value reads as true.
        /// </summary>
        private int _isRegion;

        public bool isRegion
        {
            get
            {
                return _isRegion > 0;
            }
            set
            {

                _isRegion = value ? 1 : 0;
            }
        }

        private int _isLocked;

        public bool isLocked
        {
            get
            {
                return _isLocked > 0;
            }
            set
            {
                _isLocked = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Width and height are taken as ushort, so a size can never be negative or above 65535.
        /// </summary>
        public Rectangle(int id, int x, int y, ushort width, ushort height, bool isRegion, int dataId)
        {
            this.id = id;
            this.dataId = dataId;
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            _isLocked = 0; // false
            _isRegion = isRegion ? 1 : 0;
        }
        /// <summary>
        /// Gets the center of this rectangle.
        /// </summary>
        /// <returns>Center float2 position of this rectangle.</returns>
        public float2 center
        {
            get
            {
                return new float2() { x = x + width / 2f, y = y + height / 2f };
            }
        }
        /// <summary>
        /// Gets the position of the maximum values for this rectangle (top right).
        /// </summary>
        /// <returns>Maximum position of int2.</returns>
        public int2 max
        {
            get
            {
                return new int2() { x = x + width, y = y + height };
            }
        }
        /// <summary>
        /// Gets the position of the minimum values for this rectangle (bottom left).
        /// </summary>
        /// <returns>Minimum position of int2</returns>
        public int2 min
        {
            get
            {
                return new int2() { x = x, y = y };
            }
        }
        /// <summary>
        /// Finds out if this rectangle overlaps another.
        /// </summary>
        /// <param name="r2">2nd rectangle.</param>
        /// <returns>Whether or not they overlap.</returns>
        public bool Overlaps(Rectangle r2)
        {
            // Strict comparisons mean rectangles that only share an edge do not overlap.
            return (r2.max.x > min.x && r2.min.x < max.x &&
                    r2.max.y > min.y && r2.min.y < max.y);
        }

        public override string ToString() => $"(Rectangle {id}: data {dataId} pos: ({x}, {y}) size: ({width} {height}))";
    }
}
