/*
 * Loads one shared settings asset through Addressables on first access or on Reload, and holds
 * tuning values for bridges, tiles and world orientation. GetRotation reads the shared instance,
 * not the object it is called on.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Tilemaps;

namespace ValdaLia
{
    [CreateAssetMenu(menuName = "Data/WorldGen/Settings")]
    public partial class WorldGenSettings : ScriptableObject
    {
        private const string ADDRESSABLES_PATH = "Assets/Data/settings-world-gen.asset";

        public Quaternion GetRotation()
        {
            Quaternion rotation = Quaternion.identity;

            // Scales rotationVector by groundAngle to get Euler degrees. For example, a
            // groundAngle of 30 with a rotationVector of (1,0,0) gives a 30-degree turn about X.
            rotation.eulerAngles = instance.groundAngle * instance.rotationVector;

            return rotation;
        }

        private static WorldGenSettings _instance;

        public static WorldGenSettings instance
        {
            get
            {
                // A failed load leaves _instance null, so every later access retries the load and
                // logs the error again.
                if (_instance == null)
                {
                    LoadInstance();
                }

                return _instance;
            }
        }

        public static void Reload()
        {
            LoadInstance();
        }

        private static void LoadInstance()
        {
            // WaitForCompletion blocks the calling thread until the asset has loaded, which makes
            // this lookup synchronous.
            _instance = Addressables.LoadAssetAsync<WorldGenSettings>(ADDRESSABLES_PATH).WaitForCompletion();

            if (_instance == null)
            {
                Debug.LogError($"The World Gen Settings file is missing! Expected it to be at addressables path {ADDRESSABLES_PATH}");
            }
		}

		[Header("Bridge")] 
        [Tooltip("How far along the bridge to blend biome tiles")]
        public float bridgePerlinTileBlendRatio = .3f;

        [Tooltip("Scale of perlin noise used to blend bridge tiles")]
        public float bridgePerlinTileBlendScale = .15f;

        [Tooltip("How far along the bridge to blend biome perlin values")]
        public float bridgePerlinValueBlendRatio = .3f;

        public float groundAngle;
        public string[] biomes;
        public string[] objectCategories;
        public string[] searchFolders;
        public TileBase[] waterTiles;
        public TileBase[] voidTiles;

        [Header("World Orientation")]
        public Tilemap.Orientation worldOrientation;
        public Vector3 rotationVector;
        public Vector3 forwardVector;
        public Vector3 leftVector;
        public Vector3 upVector;

        public float tileSize;

        public const int EMPTY_TILE = 0;
        /// <summary>
        /// Returned by WorldDatabase for unknown objects and anchors; real ids start at 0, so -1
        /// never matches one.
        /// </summary>
        public const int EMPTY_OBJECT = -1;
        public const int INVALID_PATH_ANCHOR = -1;
	}
}
