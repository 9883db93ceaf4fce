// Stand-in for the engine's UI library (UnityEngine.UI): an Image that can be hidden, no drawing.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
    }
}
