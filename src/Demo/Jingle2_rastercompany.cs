/*
 * Renders a textured logo plane and several opaque black planes into a multisampled framebuffer
 * from the inputs pins, and publishes a same-sized plain copy on the outputs pins. Initialize
 * points Jco at the platform resources and builds the root, one fixed camera and the planes, so it
 * must run before Execute. Each Execute moves the row planes and sets two planes' alpha from the
 * float inputs. It then updates and renders the root and copies the image into a session-cached
 * framebuffer, which Shutdown removes by key.
 */
using System.Collections.Generic;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Demo
{
    public class Jingle2_rastercompany
    {
        public IPlayerSession session;
        public ILog log;
        public PlatformUserData platform;

        private SceneNode[] cameras;
        private SceneObject root;
        
        private Framebuffer shadowFbo;

        private SceneNode cam1;
        
        private ObjectNode j1hideplane1;
        private ObjectNode j1hiderow1;
        private ObjectNode j1hiderow2;
        private ObjectNode j1hideplane2;
		private ObjectNode j1hideplane3;
        private ObjectNode j1logoplane;
        private const string RootShaderName = "phong_reflections";
        
        /// <summary>
        /// Last valid aspect ratio; kept if the framebuffer reports zero width or height.
        /// </summary>
        private float aspectRatio = 16f/9f;
        
        /// <summary>
        /// All five control pins default to 0.0f, so Execute reads each of them as float.
        /// </summary>
        public Pins inputs = new Pins
        {
            { "fbo", new Pin<MultisampleFramebuffer>(null) },
			
            { "rowidx", 0.0f },
            { "rowprogressleft", 0.0f },
            { "rowprogressright", 0.0f },
            { "namefade", 0.0f },
            { "subtextfade", 0.0f }
        };
        
        public Pins outputs = new Pins
        {
            { "fbo", new Pin<Framebuffer>(null) },
        };
        
        private static readonly vec4 ClearColor = new vec4(1.0f, 0.0f, 0.0f, 1.0f);
        
        
        public void InitializeNodes() {
            shadowFbo = Framebuffer.make(2048, 1536);
            
            root = Jco.MakeSceneObject( "Jingle2_rastercompany", RootShaderName );
			
            
            root.SetProjectionMatrix(mat4.perspective(45.0f, 16.0f / 9.0f, 1.0f, 10000.0f));
            root.SetViewMatrix(mat4.translate(0.0f, 0.0f, -800.0f));
            

            cam1 = Jco.NewCamera( root, "cam1" );
            // Identity matrix. As the only entry in cameras, cam1 is used on every frame.
            cam1.amatrix = mat4.load(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
            

            // Textured with raster_company_tex; the planes below use _empty_texture and are
            // colored opaque black.
            j1logoplane = Jco.NewObject( root, "j1logoplane", "j1logoplane_obj", "raster_company_tex" );
            j1logoplane.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, -1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, -2000.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1logoplane.color = vec4.make(1.0f,1.0f,1.0f,1.0f);
            j1logoplane.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1logoplane.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            // As for every object here, shadowFbo's color texture goes into model texture slot 2
            // only if that slot exists.
            j1logoplane.model.setTextureIfExists( 2, shadowFbo.colorTexture );


            // Same matrix as the logo, except -1990 in place of -2000 in the twelfth value.
            j1hideplane1 = Jco.NewObject( root, "j1hideplane1", "j1hideplane1_obj", "_empty_texture" );
            j1hideplane1.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, -1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, -1990.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1hideplane1.color = vec4.make(0.0f,0.0f,0.0f,1.0f);
            j1hideplane1.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane1.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane1.model.setTextureIfExists( 2, shadowFbo.colorTexture );

            // Created under j1hideplane1 rather than root, together with j1hiderow2. Its matrix
            // differs from the identity only by the -10 in the eighth value; j1hiderow2's differs
            // by -20.
            j1hiderow1 = Jco.NewObject( j1hideplane1, "j1hiderow1", "j1hiderow1_obj", "_empty_texture" );
            j1hiderow1.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, -10.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1hiderow1.color = vec4.make(0.0f,0.0f,0.0f,1.0f);
            j1hiderow1.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hiderow1.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hiderow1.model.setTextureIfExists( 2, shadowFbo.colorTexture );

            j1hiderow2 = Jco.NewObject( j1hideplane1, "j1hiderow2", "j1hiderow2_obj", "_empty_texture" );
            j1hiderow2.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, -20.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1hiderow2.color = vec4.make(0.0f,0.0f,0.0f,1.0f);
            j1hiderow2.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hiderow2.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hiderow2.model.setTextureIfExists( 2, shadowFbo.colorTexture );


            j1hideplane2 = Jco.NewObject( root, "j1hideplane2", "j1hideplane2_obj", "_empty_texture" );
            j1hideplane2.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, -1.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, -1990.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1hideplane2.color = vec4.make(0.0f,0.0f,0.0f,1.0f);
            j1hideplane2.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane2.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane2.model.setTextureIfExists( 2, shadowFbo.colorTexture );

            j1hideplane3 = Jco.NewObject( root, "j1hideplane3", "j1hideplane3_obj", "_empty_texture" );
            // Differs from j1hideplane2 only by the -80 in the eighth value.
            j1hideplane3.amatrix = mat4.load(1.0f, 0.0f, 0.0f, 0.0f, 0.0f, -1.0f, 0.0f, -80.0f, 0.0f, 0.0f, 1.0f, -1990.0f, 0.0f, 0.0f, 0.0f, 1.0f);
            j1hideplane3.color = vec4.make(0.0f,0.0f,0.0f,1.0f);
            j1hideplane3.specular = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane3.ambient = vec4.make(0.0f,0.0f,0.0f,0.0f);
            j1hideplane3.model.setTextureIfExists( 2, shadowFbo.colorTexture );


            cameras = new SceneNode[]{
                cam1 
            };
        }
        
        public void Initialize() {
            Jco.Resources = platform.resources;
            
            InitializeNodes();
        }
        
        
        public void Execute( double time ) {
            MultisampleFramebuffer fbo = inputs.Get<MultisampleFramebuffer>( "fbo" );
            // Without a framebuffer nothing is drawn, and outputs keep their last value.
            if (fbo == null || cameras.Length == 0) {
                return;
            }



			// All node inputs are written before root.Update and Render run in this call.
			j1hideplane1.pos.y = inputs.Get<float>( "rowidx" );

            j1hiderow1.pos.x = inputs.Get<float>( "rowprogressleft" );
            // Negated so that equal inputs move the two rows in opposite x directions: 0.5 gives
            // +0.5 for j1hiderow1 and -0.5 for j1hiderow2.
            j1hiderow2.pos.x = inputs.Get<float>( "rowprogressright" )*-1;

			
			
            // Overwrites the fourth (alpha) component of the opaque black set at startup. A fade
            // input of 0 gives alpha 0, and 1 restores the original 1.
            j1hideplane2.color.w = inputs.Get<float>( "namefade" );
            j1hideplane3.color.w = inputs.Get<float>( "subtextfade" );
            
            root.SetCamera(cameras[ 0 ]);
            
            root.Update( time );
            RenderSceneTo( fbo );
            
            Framebuffer outputFbo = GetOutputFramebuffer( fbo );
            fbo.blit( outputFbo );
            
            outputs[ "fbo" ] = outputFbo;
        }

        public void Shutdown() {
            session.Remove( "Jingle2_rastercompany_out_fbo");
        }

        private void RenderSceneTo(MultisampleFramebuffer inFbo) {
            inFbo.bind();
                inFbo.clear( ClearColor );
        
                // Skips the division for a zero-sized framebuffer; 1280 by 720 gives 1.778.
                if (inFbo.height > 0 && inFbo.width > 0) {
                    aspectRatio = (float) inFbo.width / (float) inFbo.height;
                }
                // Replaces the 45-degree projection set in InitializeNodes with a 22.481-degree
                // one on each render.
                root.SetProjectionMatrix( mat4.perspective( 22.481, aspectRatio, 1.0, 10000.0 ) );
                root.Render();
            
            inFbo.unbind();
        }
        
        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo) {
            // Recreated, with the old one discarded, whenever the input framebuffer's size differs
            // from the cached one. The key matches the one Shutdown removes.
            return session.GetOrCreate<Framebuffer>( 
                "Jingle2_rastercompany_out_fbo", 
                () => Framebuffer.make( inFbo.width, inFbo.height ),
                fbo => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                fbo => {
                    fbo?.discard();
                });
        }
    }
}
