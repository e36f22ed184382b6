// Stand-in for the Unity engine's UnityEngine namespace; the engine is not rebuilt here.
// HashManage names the namespace and uses none of its types, so it is left empty.
namespace UnityEngine
{
}
