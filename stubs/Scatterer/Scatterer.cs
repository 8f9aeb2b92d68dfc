// Stand-in for the Scatterer add-on (not the real add-on): the marker class and the image
// smoothing that ValriNex resets after a long jump, holding the names it reaches by reflection.
using UnityEngine;

namespace Scatterer
{
    public class Scatterer : MonoBehaviour { }

    /// <summary>Image smoothing on a camera, which keeps what it blends with from frame to frame.</summary>
    public class TemporalAntiAliasing : MonoBehaviour
    {
        public Vector3d accumulatedFloatingOriginOffset;
        public int previousCameraFrame = -1;
        public bool firstFrame = true;
    }
}
