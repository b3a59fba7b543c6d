// Stand-in for the third-party A* pathfinding library's namespace, which the sources only import.
namespace Pathfinding { }
