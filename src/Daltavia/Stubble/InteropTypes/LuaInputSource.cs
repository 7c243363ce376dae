using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    /// <summary>
    /// The render window's keyboard and mouse as scripts and nodes read them (platform.input).
    /// </summary>
    [ComVisible(false)]
    public class LuaInputSource
    {
        private readonly IInputSource _inputSource;
        private readonly PlatformUserData _platform;

        public LuaInputSource(IInputSource inputSource, PlatformUserData platform)
        {
            _inputSource = inputSource;
            _platform = platform;
        }

        /// <summary>
        /// key is a code of the keys table, such as keys.A.
        /// </summary>
        public bool is_key_down(int key) => _inputSource.IsKeyDown((Keys)key);

        public bool is_left_mouse_down => (_inputSource.MouseButtons & MouseButtons.Left) != 0;

        /// <summary>
        /// The mouse position relative to the window: (0,0) top left, (1,1) bottom right.
        /// </summary>
        public vec2 mouse_pos
        {
            get
            {
                var location = _inputSource.MouseLocation;
                var size = _platform.resolution;
                return vec2.make(size.x > 0 ? location.X / size.x : 0, size.y > 0 ? location.Y / size.y : 0);
            }
        }
    }
}
