// Stand-in for Unity namespaces the game names in using lines without calling into them: each holds the one
// type Unity is best known for there, with no members, so the namespace exists for the using line.
namespace UnityEngine.UI { public class Graphic : MonoBehaviour { } }
namespace UnityEngine.Assertions { public static class Assert { } }
namespace UnityEngine.Profiling { public static class Profiler { } }
