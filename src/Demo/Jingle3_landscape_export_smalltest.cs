using System.Numerics;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Demo
{
    public partial class Jingle3_landscape_export_smalltest
    {
        public IPlayerSession session;
        public ILog log;
        public PlatformUserData platform;

        private const string RootShaderName = "phong_reflections";

        private SceneObject root;
        private SceneNode cloner;
        /// <summary>
        /// The active camera; the cameras array below holds the alternatives.
        /// </summary>
        private SceneNode camera;
        private SceneNode[] cameras;
        private ObjectNode plane;
        private LightNode light;
        /// <summary>
        /// Shadow buffer for the light above.
        /// </summary>
        private Framebuffer shadowFbo;
    }
}
