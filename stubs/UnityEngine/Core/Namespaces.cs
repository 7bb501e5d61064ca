// Stand-in for Unity namespaces the game names in using lines without calling into them.
namespace UnityEngine.UI { }
namespace UnityEngine.Assertions { }
namespace UnityEngine.Profiling { }
