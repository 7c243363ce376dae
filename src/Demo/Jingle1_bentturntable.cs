/*
 * Renders a scene with one textured, morphing object into a multisampled framebuffer taken from
 * the inputs pins, and publishes a same-sized plain framebuffer on the outputs pins. Initialize
 * must run before Execute, since it points Jco at the platform resources and builds the root, both
 * cameras and the object. Each Execute copies the morph and camera inputs onto the nodes, then
 * updates and renders the root. It then copies the result into a session-cached output
 * framebuffer, which Shutdown releases by the same key.
 */
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Demo
{
    public class Jingle1_bentturntable
    {
        public IPlayerSession session;
        public ILog log;
        public PlatformUserData platform;

        private SceneNode[] cameras;
        private SceneObject root;
        
        private Framebuffer shadowFbo;

        private SceneNode cam1;
        private SceneNode cam2;
        private ObjectNode geo_turntable_merged;
        private const string RootShaderName = "phong_reflections";
        
        /// <summary>
        /// Last valid width-to-height ratio; kept when the framebuffer reports a zero size.
        /// </summary>
        private float aspectRatio = 16f/9f;
        
        /// <summary>
        /// Each pin's default fixes the type Execute reads it with: int for camidx, morphsrc and
        /// morphtarget, and float for morphblend.
        /// </summary>
        public Pins inputs = new Pins
        {
            { "fbo", new Pin<MultisampleFramebuffer>(null) },
            { "morphblend", 0.0f },
            { "morphsrc", 0 },
            { "morphtarget", 0 },
			
			{ "camidx", 0 }
        };
        
        public Pins outputs = new Pins
        {
            { "fbo", new Pin<Framebuffer>(null) },
        };
        
        private static readonly vec4 ClearColor = new vec4(1.0f, 1.0f, 0.0f, 1.0f);
        
        
        public void InitializeNodes() {
            // Its color texture goes into texture slot 2 of the object's model when that slot
            // exists.
            shadowFbo = Framebuffer.make(2048, 1536);
            
            root = Jco.MakeSceneObject( "Jingle1_bentturntable", RootShaderName );
			
            
            // RenderSceneTo replaces this every frame with a 24-degree projection at the
            // framebuffer's ratio.
            root.SetProjectionMatrix(mat4.perspective(45.0f, 16.0f / 9.0f, 1.0f, 10000.0f));
            root.SetViewMatrix(mat4.translate(0.0f, 0.0f, -800.0f));

            cam1 = Jco.NewCamera( root, "cam1" );
            cam1.amatrix = mat4.load(0.932318,-0.1013,0.347161,38.94344,0,0.959967,0.280115,30.66016,-0.361639,-0.261156,0.894994,-198.872,0,0,0,1);
            
            cam2 = Jco.NewCamera( root, "cam2" );
            cam2.amatrix = mat4.load(0.660392,0.208538,-0.721383,-82.84386,0,0.960665,0.277709,29.22351,0.750921,-0.183397,0.634416,-227.046,0,0,0,1);
            
            geo_turntable_merged = Jco.NewObject( root, "geo_turntable_merged", "geo_turntable_merged_obj", "mat_turntable_basecolor_tex" );
            geo_turntable_merged.amatrix = mat4.load(1,0,0,0,0,1,0,0,0,0,1,-300,0,0,0,1);
            geo_turntable_merged.color = vec4.make(1.0f,1.0f,1.0f,1.0f);
            geo_turntable_merged.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            geo_turntable_merged.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            geo_turntable_merged.model.setTextureIfExists( 2, shadowFbo.colorTexture );
            
            cameras = new SceneNode[]{
                cam1, 
                cam2, 
            };
        }
        
        public void Initialize() {
            Jco.Resources = platform.resources;
            
            InitializeNodes();
        }
        
        
        public void Execute( double time ) {
            MultisampleFramebuffer fbo = inputs.Get<MultisampleFramebuffer>( "fbo" );
            // Until a framebuffer arrives, nothing is rendered or published, so outputs keep their
            // previous value.
            if (fbo == null || cameras.Length == 0) {
                return;
            }
			
			int camidx = inputs.Get<int>( "camidx" );
			
			int morphsrc = inputs.Get<int>( "morphsrc" );
			int morphtarget = inputs.Get<int>( "morphtarget" );
			float morphblend = inputs.Get<float>( "morphblend" );
			
			geo_turntable_merged.SetPrimaryMorphKeyIndex(morphsrc);
			geo_turntable_merged.SetSecondaryMorphKeyIndex(morphtarget);
			geo_turntable_merged.morphProgress = morphblend;
            
            // camidx indexes cameras directly, so only 0 (cam1) and 1 (cam2) are valid.
            root.SetCamera(cameras[ camidx ]);
            
            root.Update( time );
            RenderSceneTo( fbo );
            
            Framebuffer outputFbo = GetOutputFramebuffer( fbo );
            fbo.blit( outputFbo );
            
            outputs[ "fbo" ] = outputFbo;
        }

        public void Shutdown() {
            session.Remove( "Jingle1_bentturntable_out_fbo");
        }

        private void RenderSceneTo(MultisampleFramebuffer inFbo) {
            inFbo.bind();
                inFbo.clear( ClearColor );
        
                // Guards the division: a 1920 by 1080 framebuffer gives 1.778, and a zero-sized
                // one keeps the previous ratio.
                if (inFbo.height > 0 && inFbo.width > 0) {
                    aspectRatio = (float) inFbo.width / (float) inFbo.height;
                }
                root.SetProjectionMatrix( mat4.perspective( 24.0f, aspectRatio, 1.0f, 10000.0f ) );
                root.Render();
            
            inFbo.unbind();
        }
        
        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo) {
            // The predicate recreates the cached framebuffer whenever the input size changes, and
            // the old one is discarded. The key must match the one Shutdown removes.
            return session.GetOrCreate<Framebuffer>( 
                "Jingle1_bentturntable_out_fbo", 
                () => Framebuffer.make( inFbo.width, inFbo.height ),
                fbo => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                fbo => {
                    fbo?.discard();
                });
        }
    }
}
