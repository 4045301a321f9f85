// Stand-in for the Universal Render Pipeline's per-camera settings component.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
    }
}
