/*
 * Renders a scene into the multisample framebuffer on the "fbo" input pin and publishes a copy on
 * the "fbo" output pin. Initialize must run before Execute: it sets the resource source and builds
 * the nodes and a 2048x1536 shadow buffer. Each Execute updates the root with the time, draws a
 * depth-only cube map from the light, renders the scene into the input buffer, then blits it into
 * an output buffer held by the session. Shutdown removes that session entry.
 */
using System.Numerics;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;
using System.Collections.Generic;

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
        private SceneNode camera;
        private SceneNode[] cameras;
        private ObjectNode plane;
        private LightNode light;
        private Framebuffer shadowFbo;

        #region initialization

        /// <summary>
        /// Recurses through children; a child that is not an ObjectNode is skipped along with its
        /// whole subtree.
        /// </summary>
        private void enableToonShading(ObjectNode node)
        {
            node.toonShading = 1;
            foreach (var pair in node.children)
                if (pair.Value is ObjectNode)
                    enableToonShading((ObjectNode)pair.Value);
        }

        /// <summary>
        /// The scene export that wrote this method is missing; it builds, as the export names
        /// them, the nodes the class declares: the root, its camera, the plane, the cloner, the
        /// light and the shadow buffer the light's cube map is drawn into.
        /// </summary>
        public void InitializeNodes()
        {
            shadowFbo = Framebuffer.make(2048, 1536);
            root = Jco.MakeSceneObject("Jingle3_landscape_export_smalltest", RootShaderName, true);
            camera = Jco.NewCamera(root, "camera");
            plane = Jco.NewObject(root, "plane", "plane_obj", "_empty_texture");
            cloner = Jco.NewNull(root, "cloner");
            light = Jco.NewPointlight(root, "light");
            // Execute always renders through the first entry, so this array must stay non-empty.
            cameras = new SceneNode[] { camera };
        }

        public void Initialize()
        {
            Jco.Resources = platform.resources;
            InitializeNodes();
        }

        public void Execute(double time)
        {
            var inFbo = this.inputs.Get<MultisampleFramebuffer>("fbo");
            // With no input buffer the frame is skipped and the output pin keeps whatever it held
            // before.
            if (inFbo == null || cameras.Length == 0)
                return;

            root.SetCamera(cameras[0]);
            root.Update(time);
            // The light's depth pass runs before RenderSceneTo, so the main pass each frame
            // follows it.
            root.RenderCubeMap(light, shadowFbo, "depthonly", null, 1.0f);
            RenderSceneTo(inFbo);
            var outFbo = GetOutputFramebuffer(inFbo);
            inFbo.blit(outFbo);
            outputs["fbo"] = outFbo;
        }

        public void Shutdown()
        {
            session.Remove("Jingle3_landscape_export_smalltest" + "_out_fbo");
        }

        private void RenderSceneTo(MultisampleFramebuffer inFbo)
        {
            inFbo.bind();
            inFbo.clear(ClearColor);
            // A zero-sized buffer keeps the previous ratio instead of dividing by zero; 1920x1080
            // gives about 1.78.
            if (inFbo.height > 0 && inFbo.width > 0)
                this.aspectRatio = (float)inFbo.width / (float)inFbo.height;
            root.SetProjectionMatrix(mat4.perspective(24.0f, aspectRatio, 1.0f, 20000.0f));
            root.Render();
            inFbo.unbind();
        }

        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
        {
            // The session reuses the stored buffer unless the input size changed, e.g. 1280x720 to
            // 1920x1080, in which case the old one is discarded and a new one made.
            return session.GetOrCreate(
                "Jingle3_landscape_export_smalltest" + "_out_fbo",
                () => Framebuffer.make(inFbo.width, inFbo.height),
                (fbo) => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                (fbo) => { fbo?.discard(); }
            );
        }

        #endregion

        #region constants

        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);

        #endregion

        #region variables

        /// <summary>
        /// Used until the first input with a non-zero size arrives.
        /// </summary>
        private float aspectRatio = 16.0f / 9.0f;

        #endregion

        public Syvidor.Daltavia.Stubble.Pins inputs = new Syvidor.Daltavia.Stubble.Pins()
        {
            { "fbo", new Syvidor.Daltavia.Stubble.Pin<MultisampleFramebuffer>(null) },
        };

        public Syvidor.Daltavia.Stubble.Pins outputs = new Syvidor.Daltavia.Stubble.Pins()
        {
            { "fbo", new Syvidor.Daltavia.Stubble.Pin<Framebuffer>(null) },
        };
    }
}
