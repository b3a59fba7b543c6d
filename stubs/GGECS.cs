// Stand-in for the maker's in-house ECS library (GGECS) and its AI library (GGAI): only what this
// project's sources call or name. The checksum tracer is a debugging aid of the real library; here
// it records nothing.
namespace GGECS.GGDebug
{
    public struct ChecksumBurstTracerHelper
    {
        public static ChecksumBurstTracerHelper Get() => default;
    }
}

namespace GGECS.TypeAliases
{
    /// <summary>Only named by an alias in the sources.</summary>
    public struct Location { }
}

namespace GGECS { }
namespace GGECS.BlittableClasses { }
namespace GGECS.Components { }
namespace GGECS.Components.Physics { }
namespace GGECS.Hooks { }
namespace GGECS.Networking { }
namespace GGECS.SystemGroups { }
namespace GGECS.Systems { }
namespace GGECS.Systems.Rebounders { }
namespace GGECS.UnityEGS { }
namespace GGAI { }
namespace GGTools2D.Editor { }
