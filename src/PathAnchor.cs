/*
 * Defines a scene component that marks where paths may start, and its value-only struct form.
 * Convert resolves the assigned PathType to its database id and copies the search distances, cost
 * cutoff and connection limit.
 */
using System;
using AOT;
using GGECS;
using GGECS.Hooks;
using GGECS.UnityEGS;
using GGUtil;
using ValdaLia.Tools;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace ValdaLia
{
    public class PathAnchor : MonoBehaviour, IConvertToStruct<PathAnchorStruct>, IAssetsComponent
    {
        public PathType pathType;
        /// <summary>
        /// Defaults to 500 when the component is first added.
        /// </summary>
        public float terminateIfCostExceeds = 500f;
        public float minSearchDistance;
        public float maxSearchDistance;
        public int maxConnections;
        /// <summary>
        /// Fixed key "pathanchor" for this component's asset registration.
        /// </summary>
        public string assetsCompId => "pathanchor";
        
        
        #region Methods
        public PathAnchorStruct Convert(Allocator allocator)
        {
            return new PathAnchorStruct()
            {
                pathTypeId = WorldDatabase.GetPathTypeId(pathType),
                minSearchDistance = minSearchDistance,
                maxSearchDistance = maxSearchDistance,
                terminateIfCostExceeds = terminateIfCostExceeds,
                maxConnections = maxConnections
            };
        }
        #endregion
    }
    public struct PathAnchorStruct : IDisposable
    {
        public int pathTypeId;
        public float minSearchDistance;
        public float maxSearchDistance;
        public float terminateIfCostExceeds;
        public int maxConnections;
        /// <summary>
        /// Every field is a plain value, so there is nothing to free. Dispose exists only to fit
        /// the disposable conversion pattern.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
