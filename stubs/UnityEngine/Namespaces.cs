// A plain stand-in for Unity's UnityEngine.UI and UnityEngine.Rendering namespaces, written for this
// project, not Unity's code: the game's sources name them in `using` lines only, so each holds one
// internal placeholder type for the namespace to exist.
namespace UnityEngine.UI {
	internal static class Placeholder {
	}
}

namespace UnityEngine.Rendering {
	internal static class Placeholder {
	}
}
