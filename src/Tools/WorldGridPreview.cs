using Unity.Collections;
using GGUtil.Containers;
using Unity.Jobs;
using UnityEditor;
using UnityEngine;

namespace ValdaLia.Tools
{
    public partial class WorldGridPreview : EditorWindow
    {
        
    }
}
