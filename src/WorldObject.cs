using GGUtil.Hash;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Tilemaps;
using GGUtil;
using GGUtil.Containers;
using ValdaLia.Tools;

namespace ValdaLia
{
    /// <summary>
    /// Editor and runtime description of a placeable object. Convert turns it into a
    /// WorldObjectStruct that owns two native arrays.
    /// </summary>
    [ExecuteInEditMode]
    public class WorldObject : MonoBehaviour, IConvertToStruct<WorldObjectStruct>, IAssetsComponent
    {
        public string assetsCompId => "worldobject";

        [Header("MetaData")]
        public Texture icon;
        public string biome;
        public string category;
        public bool snapToGrid = true;
        public ushort width = 1;
        public ushort height = 1;

        public bool pathsOverwriteMe;
        public bool overwriteGround;
        public TileBase groundTile;
        [Tooltip("Spawning on top of this ground tile is not allowed for this world object. Ignored by regions.")] 
        public TileBase[] bannedTiles;

        private string[] _categories
        {
            get { return WorldGenSettings.instance.objectCategories; }
        }

        private string[] _biomes
        {
            get { return WorldGenSettings.instance.biomes; }
        }
        public WorldObject[] variations;

        public bool isCollection;
        [Range(0,1), Tooltip("If it's a collection, what's the chance of something spawning? During world gen, does a dice role and doesn't spawn if the roll failes")] 
        public float collectionSpawnChance;
        public bool letMeSpawnOnVoid;

        public static bool snapEnabled = false;

        /// <summary>
        /// The returned struct owns variationArray and bannedTileArray, so the caller must Dispose
        /// it.
        /// </summary>
        public WorldObjectStruct Convert(Allocator allocator)
        {
            int selfId = WorldDatabase.GetObjectId(this);

            UnsafeNativeArray<int> variationArray;
            int offset = 0;
            float spawnChance = 1;
            // A plain object puts its own id at slot 0 followed by its variations; for example, 2
            // variations give a length of 3. A collection stores only its variations and uses
            // collectionSpawnChance.
            if (!isCollection)
            {
                variationArray = new UnsafeNativeArray<int>(variations.Length + 1, allocator, NativeArrayOptions.ClearMemory);
                variationArray[0] = selfId; // always include self as first variation
                offset++;
            }
            else
            {
                spawnChance = collectionSpawnChance;
                variationArray = new UnsafeNativeArray<int>(variations.Length, allocator, NativeArrayOptions.ClearMemory);
                // If we're a collection of things don't include ourself in ourself
            }
            for (int i = 0; i < variations.Length; i++)
            {
                // A null variation is stored as -1 instead of being skipped, so each entry keeps
                // its index.
                if (variations[i] != null)
                {
                    variationArray[i + offset] = WorldDatabase.GetObjectId(variations[i]);
                }
                else
                {
                    variationArray[i + offset] = WorldGenSettings.EMPTY_OBJECT;
                }
            }
            int tileID = WorldGenSettings.EMPTY_TILE;
            
            // Tile ids are looked up only in play mode; in the editor the ground tile id stays 0.
            if (overwriteGround && Application.isPlaying)
            {
                if (groundTile != null && Assets<TileBase>.TryGet(groundTile, out var tileInfo))
                    tileID = tileInfo.id;
                else
                    tileID = WorldGenSettings.EMPTY_TILE; // Ensure that we have SOME replacement ground tile even if the one intended was somehow not valid
                    
            }

            // Only a collection with no variations can reach this, because a plain object always
            // has at least its own id.
            if (variationArray.Length <= 0)
            {
                Debug.LogError("World Object: " + name + " has no variants to select from!");
            }

            int bannedTileId = WorldGenSettings.EMPTY_TILE;
            // bannedTiles must not be null, because its Length is read here.
            var bannedTileArray =
                new UnsafeNativeArray<int>(bannedTiles.Length, allocator, NativeArrayOptions.ClearMemory);
            
            for (int i = 0; i < bannedTiles.Length; i++)
            {
                var bannedTile = bannedTiles[i];

                // Outside play mode bannedTileId is never set, so every entry is written as 0.
                if (Application.isPlaying)
                {
                    if (bannedTile != null && Assets<TileBase>.TryGet(bannedTile, out var tileInfo))
                        bannedTileId = tileInfo.id;
                    else
                        bannedTileId = WorldGenSettings.EMPTY_TILE; // Ensure that we have SOME replacement ground tile even if the one intended was somehow not valid
                }

                bannedTileArray[i] = bannedTileId;
            }

            // Stays -1 when no PathAnchor component is on the same GameObject.
            int pathAnchorId = WorldGenSettings.INVALID_PATH_ANCHOR;
            var pathAnchor = GetComponent<PathAnchor>();
            if (pathAnchor != null)
            {
                pathAnchorId = WorldDatabase.GetPathAnchorId(pathAnchor);
            }

            return new WorldObjectStruct(selfId, isCollection, variationArray, width, height, pathsOverwriteMe, overwriteGround, tileID, bannedTileArray, spawnChance, pathAnchorId);
        }

        public int GetId()
        {
            return WorldDatabase.GetObjectId(this);
        }

        /// <summary>
        /// Reports whether this object's runtime type is RegionData.
        /// </summary>
        public bool IsRegion()
        {
            return this is RegionData;
        }
    }

    public struct WorldObjectStruct : System.IDisposable, ICustomChecksum
    {
        public WorldObjectStruct(
            int id, 
            bool isCollection, 
            UnsafeNativeArray<int> variations, 
            ushort width, 
            ushort height, 
            bool pathsOverwriteMe, 
            bool overwriteGround, 
            int tileID, 
            UnsafeNativeArray<int> bannedTiles, 
            float spawnChance, 
            int pathAnchorId)
        {
            this.id = id;
            this.width = width;
            this.height = height;
            this.pathsOverwriteMe = pathsOverwriteMe;
            this.overwriteGround = overwriteGround;
            this.tileID = tileID;
            this.variations = variations;
            this.bannedTiles = bannedTiles;
            this.isCollection = isCollection;
            this.spawnChance = spawnChance;
            this.pathAnchorId = pathAnchorId;
        }

        /// <summary>
        /// Always true for a non-collection. For a collection, the roll passes when it is at or
        /// below spawnChance, so 0 can still pass on an exact 0 roll and 1 always passes.
        /// </summary>
        public bool RollDiceForSpawn(ref Unity.Mathematics.Random r)
        {
            // NextFloat already returns a value in [0,1), so the modulo leaves it unchanged.
            float f = r.NextFloat() % 1;
            return !isCollection || f <= spawnChance;
        }

        /// <summary>
        /// ID for this world object.
        /// </summary>
        public int id;
        /// <summary>
        /// Width in units.
        /// This is in world space NOT isometric cells!
        /// 1 unit == 1 cell if we have a 45deg x axis and 30deg y axis.
        /// </summary>
        public ushort width;
        /// <summary>
        /// Height in units.
        /// This is in world space NOT isometric cells!
        /// 1 unit == 1 cell if we have a 45deg x axis and 30deg y axis.
        /// </summary>
        public ushort height;
        /// <summary>
        /// Whether or not this object will overwrite the ground beneath it.
        /// </summary>
        public bool overwriteGround;
        /// <summary>
        /// Whether or not paths overwrite this world object on placement.
        /// </summary>
        public bool pathsOverwriteMe;
        /// <summary>
        /// Id of the tile that will be used to overwrite the ground.
        /// </summary>
        public int tileID;
        /// <summary>
        /// Alternate ids that can be chosen from as long as they can fit within the desired area.
        /// </summary>
        public UnsafeNativeArray<int> variations;
        /// <summary>
        /// List of tiles that this object may not be placed on
        /// </summary>
        public UnsafeNativeArray<int> bannedTiles;
        /// <summary>
        /// Set to 1 for non-collections and to collectionSpawnChance for collections.
        /// </summary>
        public float spawnChance;

        /// <summary>
        /// If this world object is a collection, it means that it contains other objects and should 
        /// perform a dice roll to determine whether that objects spawns or not.
        /// </summary>
        public bool isCollection;
        
        /// <summary>
        /// Left out of the checksum, so a change here does not change GetChecksum.
        /// </summary>
        public int pathAnchorId;

        /// <summary>
        /// Disposes both native arrays without checking IsCreated, so disposing a
        /// default-constructed struct is not guarded.
        /// </summary>
        public void Dispose()
        {
            variations.Dispose();
            bannedTiles.Dispose();
        }

        public uint GetChecksum()
        {
            return GGHash.Combine(
                id.CalculateChecksum(),
                width.CalculateChecksum(),
                height.CalculateChecksum(),
                overwriteGround.CalculateChecksum(),
                pathsOverwriteMe.CalculateChecksum(),
                tileID.CalculateChecksum(),
                variations.CalculateChecksum(),
                bannedTiles.CalculateChecksum(),
                isCollection.CalculateChecksum(),
                spawnChance.CalculateChecksum()
            );
        }
    }
}
