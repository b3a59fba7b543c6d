/*
 * Pairs two island circles with a caller-supplied distance between them; GetPoints returns the two
 * circle positions as the bridge endpoints.
 */
using Unity.Mathematics;

namespace ValdaLia {
    internal struct BridgeStruct
    {
        public float distance;
        
        public IslandCircle a;
        public IslandCircle b;

        public BridgeStruct(float distance, IslandCircle a, IslandCircle b)
        {
            this.distance = distance;
            this.a = a;
            this.b = b;
        }

        internal BridgePoints GetPoints()
        {
            return new BridgePoints() {
                p1 = a.position,
                p2 = b.position,
            };
        }
    }
}
