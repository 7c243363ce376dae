/*
 * Composites up to three full-screen quad layers into the framebuffer on the "fbo" input pin and
 * publishes a session-cached copy of it on the "fbo" output pin. Initialize builds two models that
 * share the quad mesh and the overlay shader. Execute clears the input buffer to black and then
 * draws, in order, the background buffer, the additional overlay buffer and one named overlay
 * texture chosen by the "index" pin. The first two layers both reuse backQuad, with its parameters
 * and texture 0 set again before each render; quad is used only for the named overlay.
 */
using System;
using System.Linq;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
    public class common_overlayrenderer
    {
        // DemoEngine variables
        public Syvidor.Daltavia.Stubble.Runtime.IPlayerSession session;
        public Syvidor.Daltavia.Stubble.ILog log;
        public Syvidor.Daltavia.Stubble.InteropTypes.PlatformUserData platform;

        private Model quad;
        private Model backQuad;


        public void Initialize()
        {
            var whiteTexture = Jco.Resources.GetTexture("white");
            // Both models start with four white textures and identity matrices; Execute replaces
            // only texture 0 and parameters 0 to 2.
            backQuad = Model.make(Jco.Resources.GetMesh("quad"), Jco.Resources.GetShader("overlayshader"),
                new Texture[] { whiteTexture, whiteTexture, whiteTexture, whiteTexture },
                new float[] { 1, 1, 1, 1, 0, 1, 1, 0, 0 },
                new mat4[] {
                    mat4.identity(),
                    mat4.identity(),
                    mat4.identity(),
                    mat4.identity(),
                },
                false,
                2);
            quad = Model.make(Jco.Resources.GetMesh("quad"), Jco.Resources.GetShader("overlayshader"),
                new Texture[] { whiteTexture, whiteTexture, whiteTexture, whiteTexture },
                new float[] { 1, 1, 1, 1, 0, 1, 1, 0, 0 },
                new mat4[] {
                    mat4.identity(),
                    mat4.identity(),
                    mat4.identity(),
                    mat4.identity(),
                },
                false,
                2);
        }

        public void Execute(double time)
        {
            var inFbo = inputs.Get<Framebuffer>("fbo");
            var inBkFbo = inputs.Get<Framebuffer>("backgroundFbo");
            var OvlFbo = inputs.Get<Framebuffer>("addOvlFbo");

            // With no target buffer nothing is drawn, and the output pin keeps its last buffer.
            if (inFbo == null)
                return;
            inFbo.bind();
            inFbo.clear(0, 0, 0, 1);

            if (inBkFbo != null)
            {
                // Parameter 1 becomes the height ratio when the background is no taller than the
                // target, for example 540/1080 = 0.5; otherwise it is -1.
                if((inFbo.height > 0) && (inBkFbo.height > 0) && (inBkFbo.height <= inFbo.height))
                    backQuad.setParam(1, inBkFbo.height / (float)inFbo.height);
                else
                    backQuad.setParam(1, -1);

                backQuad.setParam(0, 1);
                backQuad.setParam(2, 1);

                backQuad.tex[0] = inBkFbo.colorTexture;
                backQuad.render();
            }

            if (OvlFbo != null)
            {
                // The fallback here is 1, not the -1 the background branch uses, so an overlay
                // taller than the target is drawn differently.
                if ((inFbo.height > 0) && (OvlFbo.height > 0) && (OvlFbo.height <= inFbo.height))
                    backQuad.setParam(1, OvlFbo.height / (float)inFbo.height);
                else
                    backQuad.setParam(1, 1);

                backQuad.setParam(0, 1);
                // The blend comes from the "addOvlFboBlend" pin, which defaults to 0.
                backQuad.setParam(2, inputs.Get<float>("addOvlFboBlend"));

                backQuad.tex[0] = OvlFbo.colorTexture;
                backQuad.render();
            }

            // Index must lie between 0 and 5 for the six names in overlays; with the default pins,
            // index 0 draws "spacepigs" with alpha 0.
            if (inputs.Get<int>("index") >= 0 && inputs.Get<int>("index") < overlays.Length)
            {
                quad.setParam(0, 1);
                quad.setParam(1, -1);
                quad.setParam(2, inputs.Get<float>("alpha"));

                // The texture is fetched by name from Jco.Resources every frame.
                quad.tex[0] = Jco.Resources.GetTexture(overlays[System.Math.Min(overlays.Length - 1, inputs.Get<int>("index"))]);
                quad.render();
            }
            // Unbinding happens before the blit, so the copy reads the finished composite.
            inFbo.unbind();
            var outFbo = GetOutputFramebuffer(inFbo);
            inFbo.blit(outFbo);
            outputs["fbo"] = outFbo;
        }

        public void Shutdown()
        {
            
        }

        private Framebuffer GetOutputFramebuffer(Framebuffer inFbo)
        {
            // The cached buffer is rebuilt when it is null or its size differs from inFbo, and the
            // old one is discarded.
            return session.GetOrCreate(
                "common_overlayrenderer" + "_out_fbo",
                () => Framebuffer.make(inFbo.width, inFbo.height),
                (fbo) => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                (fbo) => { fbo?.discard(); }
            );
        }

        /// <summary>
        /// The order of these names defines the meaning of the "index" pin.
        /// </summary>
        private string[] overlays = new string[] { "spacepigs", "mashprompt", "blackout", "meanwhile", "meanwhile_future", "creditsoverlay" };

        public Pins inputs = new Pins()
        {
            { "fbo", new Pin<Framebuffer> (null) },
            { "index", 0 },
            { "alpha", 0.0f },
            { "zoom", 0 },
            { "backgroundFbo", new Pin<Framebuffer> (null) },
            { "addOvlFbo", new Pin<Framebuffer> (null) },
            { "addOvlFboBlend", 0.0f },
        };

        public Pins outputs = new Pins()
        {
            { "fbo", new Pin<Framebuffer> (null) }
        };
    }
}
