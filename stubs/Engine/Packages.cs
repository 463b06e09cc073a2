// Stand-ins for two engine packages the game uses: TextMesh Pro's alignment options, and Cinemachine's
// virtual camera, whose PreviousStateIsValid = false makes it cut to the next view instead of blending.
namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
}

namespace Cinemachine
{
    public class CinemachineVirtualCamera : UnityEngine.MonoBehaviour
    {
        public bool PreviousStateIsValid { get; set; } = true;
    }
}
