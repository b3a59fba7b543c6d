using GGAI;
using GGECS.UnityEGS;
using GGUtil;
using GGUtil.Containers;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Tilemaps;
using UnityEngine.Pool;
using UnityEditor;
using UnityEngine.SceneManagement;
using GGECS;
using GGECS.Components;
using GGECS.Systems;
using GGECS.Systems.Rebounders;
#if UNITY_EDITOR
using GGECS.UnityEGS.Editor;
using Utils.Pausing;
using GGECS.Systems.Dogmatics;
#endif

namespace ValdaLia.Tools
{
    public class StaticTileDirtyingHelper : MonoBehaviour
    {
        
    }
}
