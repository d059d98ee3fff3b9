// Stand-in for the UnityEngine engine's VR settings (not the real engine); the host sets whether a
// headset is present.
namespace UnityEngine.VR
{
    public static class VRSettings
    {
        public static bool enabled { get; set; }
        public static bool showDeviceView { get; set; } = true;
        public static int eyeTextureWidth { get; } = 1280;
        public static int eyeTextureHeight { get; } = 1440;
    }

    public static class VRDevice
    {
        public static bool isPresent { get; set; }
    }
}
