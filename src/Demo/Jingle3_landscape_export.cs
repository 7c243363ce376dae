/*
 * Renders a two-object landscape with a point light into a multisample framebuffer supplied on the
 * "fbo" input pin, then copies the result into a session-cached framebuffer published on the "fbo"
 * output pin. Initialize points Jco at the platform resources and then builds the scene graph
 * once; Execute runs every frame and does nothing until an input buffer arrives. Each frame first
 * renders the light's view into shadowFbo, whose color texture both models sample, and then
 * renders the scene. Shutdown removes the cached output buffer under the same session key that
 * GetOutputFramebuffer uses.
 */
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
    public class Jingle3_landscape_export
    {
        #region node declarations

        /// <summary>
        /// Execute only ever renders through cameras[0]; the array holds just the one camera,
        /// filled at the end of InitializeNodes.
        /// </summary>
        private SceneNode[] cameras;
        private SceneObject root;
        /// <summary>
        /// Written from the light every frame in Execute and read back by both models through
        /// texture slot 2.
        /// </summary>
        private Framebuffer shadowFbo;
        private SceneNode camera;
        private ObjectNode landscape;
        private ObjectNode manytrees;
        private LightNode light;
        #endregion

        #region initialization

        private const string RootShaderName = "phong_reflections";
        public void InitializeNodes()
        {
            // The size is fixed and does not follow the size of the input or output buffer.
            shadowFbo = Framebuffer.make(2048, 1536);
            {
                root = Jco.MakeSceneObject("Jingle3_landscape_export", RootShaderName, true);
                // This 45 degree projection only lasts until the first frame, because
                // RenderSceneTo replaces it every frame with a 24 degree one at the current aspect
                // ratio.
                root.SetProjectionMatrix(mat4.perspective(45, 16.0f/9.0f, 1, 10000));
                root.SetViewMatrix(mat4.translate(0, 0, -800));
                {
                    camera = Jco.NewCamera(root, "camera");
                    camera.amatrix = mat4.load( -0.66502, 0.024524, -0.746423, -3300.111, 0, 0.999461, 0.032838, 151.1509, 0.746825, 0.021838, -0.664662, -1762.407, 0.0, 0.0, 0.0, 1.0 );
                }
                {
                    landscape = Jco.NewObject(root, "landscape", "Landscape_obj", "_empty_texture");
                        landscape.amatrix = mat4.load( 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 );
                        landscape.color = vec4.make(0.192053, 0.26, 0.1872, 1.0);
                        landscape.specular = vec4.make(0.0, 0.0, 0.0, 0.0);
                        landscape.ambient = vec4.make(0.0, 0.0, 0.0, 1.0);
                        // Binds the shadow buffer's color texture to slot 2 of the model, so the
                        // model sees whatever the last RenderCubeMap call wrote there.
                        landscape.model.setTextureIfExists(2, shadowFbo.colorTexture);
                }
                {
                    manytrees = Jco.NewObject(root, "manytrees", "manytrees_obj", "_empty_texture");
                        manytrees.amatrix = mat4.load( 1.0, 0.0, 0.0, 9.283059, 0.0, 1.0, 0.0, 42.3577, 0.0, 0.0, 1.0, 3.064489, 0.0, 0.0, 0.0, 1.0 );
                        manytrees.color = vec4.make(0.2112, 0.32, 0.2112, 1.0);
                        manytrees.specular = vec4.make(0.0, 0.0, 0.0, 0.0);
                        manytrees.ambient = vec4.make(0.0, 0.0, 0.0, 1.0);
                        manytrees.model.setTextureIfExists(2, shadowFbo.colorTexture);
                }
            }
            {
                light = Jco.NewPointlight(root, "light");
                light.amatrix = mat4.load( 1.0, 0.0, 0.0, -2780, 0.0, 1.0, 0.0, 810, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 );
                light.color = vec4.make(1.0, 1.0, 1.0, 1.0);
                // With both falloff terms at zero, the light's strength does not change with
                // distance.
                light.lin_falloff = 0.0f;
                light.quad_falloff = 0.0f;
            }
            cameras = new SceneNode[] { camera };
        }
        // DemoEngine variables
        public Syvidor.Daltavia.Stubble.Runtime.IPlayerSession session;
        public Syvidor.Daltavia.Stubble.ILog log;
        public Syvidor.Daltavia.Stubble.InteropTypes.PlatformUserData platform;

        public void Initialize()
        {
            // This is assigned before InitializeNodes because the node factories in Jco are
            // reached through it.
            Jco.Resources = platform.resources;

            InitializeNodes();
        }

        public void Execute(double time)
        {
            var inFbo = this.inputs.Get<MultisampleFramebuffer>("fbo");
            // A frame with no input buffer produces no output, and outputs["fbo"] keeps its
            // previous value.
            if (inFbo == null || cameras.Length == 0)
                return;

            root.SetCamera(cameras[0]);
            root.Update(time);
            // The shadow pass has to come before RenderSceneTo so that the models sample this
            // frame's light view and not the previous frame's.
            root.RenderCubeMap(light, shadowFbo, "depthonly", null, 1.0f);
            RenderSceneTo(inFbo);
            var outFbo = GetOutputFramebuffer(inFbo);
            // The multisample scene is blitted into a plain Framebuffer, which is the type the
            // output pin declares.
            inFbo.blit(outFbo);
            outputs["fbo"] = outFbo;
        }

        public void Shutdown()
        {
            // The key must match the one built in GetOutputFramebuffer exactly, or the cached
            // buffer stays in the session.
            session.Remove("Jingle3_landscape_export" + "_out_fbo");
        }

        private void RenderSceneTo(MultisampleFramebuffer inFbo)
        {
            inFbo.bind();
            inFbo.clear(ClearColor);
            // A zero-sized buffer keeps the previous aspect ratio and avoids dividing by zero; for
            // example, 1920x1080 gives 1.777.
            if (inFbo.height > 0 && inFbo.width > 0)
                this.aspectRatio = (float)inFbo.width / (float)inFbo.height;
            root.SetProjectionMatrix(mat4.perspective(24, aspectRatio, 1, 10000));
            root.Render();
            inFbo.unbind();
        }

        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
        {
            // The third lambda returns true when the cached buffer is null or its size differs
            // from inFbo, for example after a resize from 1920x1080 to 1280x720, and the fourth
            // discards the old buffer.
            return session.GetOrCreate(
                "Jingle3_landscape_export" + "_out_fbo",
                () => Framebuffer.make(inFbo.width, inFbo.height),
                (fbo) => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                (fbo) => { fbo?.discard(); }
            );
        }

        #endregion

        #region constants

        /// <summary>
        /// Each frame starts from an opaque white background before the scene is drawn.
        /// </summary>
        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 1.0f, 1.0f);

        #endregion

        #region variables

        /// <summary>
        /// This starts at 16:9 so that the first frame has a usable value if the input buffer has a
        /// zero dimension.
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
