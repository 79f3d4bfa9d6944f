// Stand-in for the ProRender engine's camera system (LANLETRA.ProRender.Engine.Cameras): it records the active camera type.
namespace LANLETRA.ProRender.Engine.Cameras
{
    public enum CameraType
    {
        Camera
    }

    public class RprCameraSystem
    {
        internal RprCameraSystem()
        {
        }

        // Null until the plug-in sets it.
        public CameraType? ActiveCameraType { get; private set; }

        public void SetActiveCameraType(CameraType type)
        {
            ActiveCameraType = type;
        }
    }
}
