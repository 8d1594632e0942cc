// Stand-in for the game engine (Microsoft.Xna.Framework), which is not served for net48: only the
// members that the editor and the game stand-in use. Nothing is drawn.
namespace Microsoft.Xna.Framework
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Keeps the full screen flag only; there is no screen.
    /// </summary>
    public class GraphicsDeviceManager
    {
        public bool IsFullScreen { get; private set; }

        public void ToggleFullScreen()
        {
            IsFullScreen = !IsFullScreen;
        }
    }
}
