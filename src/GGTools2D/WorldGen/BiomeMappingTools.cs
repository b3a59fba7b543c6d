/*
 * Declares an editor window shell for biome mapping and a small record, ExceptionStat, that pairs
 * an object type number with two integer grid points and a selector for how the points are joined.
 */
using System;
using GGUtil;
using UnityEditor;
using UnityEditor.Tilemaps;
using UnityEngine;
using Sirenix.OdinInspector;
using UnityEditor.Rendering;
using Sirenix.OdinInspector.Editor;
using Sirenix.Utilities.Editor;
using GGTools2D.Editor;
using Unity.Entities;
using GGECS;
using GGECS.UnityEGS;
using GGECS.Networking;
using ValdaLia;
using GGUtil.Containers;
using UnityEngine.Tilemaps;
using Pathfinding;
using Unity.Mathematics;
using Random = System.Random;

namespace GGTools2D.WorldGen
{
    public partial class BiomeMapper: OdinEditorWindow
    {
       
    }

    class ParseObjectsPerTileJob : MonoBehaviour
    {
        
    }
    
    class GetWalkableTilesPerTileJob : MonoBehaviour
    {
        
    }

    /// <summary>
    /// Plain data holder. source and end are integer grid coordinates, and alg picks one of the two
    /// joining methods listed beside it.
    /// </summary>
    class ExceptionStat
    {
        public int exceptionObjectType;
        public int2 source;
        public int2 end;
        public int alg; // 0 - line | 1 - path
    }
}
