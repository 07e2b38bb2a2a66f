// Stand-in for the Unity engine: only the base class that the plug-in and the game's types derive from.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }
}
