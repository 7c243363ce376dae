/*
 * Builds a fixed scene of textured planes, text objects and four cameras, then renders it each
 * frame into the multisample framebuffer from the "fbo" input pin. Initialize must run before
 * Execute, because it hands the platform resources to Jco and creates every node that Execute
 * uses. Each Execute reads the other pins to pick a camera, place it and show or hide a group of
 * planes. It then renders and blits the result into a framebuffer kept in the player session under
 * "Bordcomputer_out_fbo", which it puts on the output pin. Shutdown removes that same session
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using InteropTypes = Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Demo
{
    /// <summary>
    /// platform must be assigned before Initialize, and session before the first Execute that gets
    /// a framebuffer, because both are used without null checks.
    /// </summary>
    public class Bordcomputer
    {
        public IPlayerSession session;
        public ILog log;
        public InteropTypes.PlatformUserData platform;

        /// <summary>
        /// Opaque black, used by RenderSceneTo to clear the input framebuffer before drawing.
        /// </summary>
        static readonly InteropTypes.vec4 ClearColor = new InteropTypes.vec4(0.0f, 0.0f, 0.0f, 1.0f);

        /// <summary>
        /// Vertical field of view used by RenderSceneTo on every frame, in place of the 45-degree
        /// projection set in InitializeNodes.
        /// </summary>
        private const float frustumFovDegrees = 33.0f;

        // That's a 16X9
        private float aspectRatio = 16f / 9.0f;

        // for deltaTime
        private double lastTime = 0.0;

        private const string RootShaderName = "phong_reflections";

        /// <summary>
        /// A null "fbo" makes Execute return without drawing. "bordcam" picks the camera, and
        /// "bordidx", "bordval" and "bordval2" drive the per-camera changes in Execute.
        /// </summary>
        public Pins inputs = new Pins
        {
            ["fbo"] = new Pin<InteropTypes.MultisampleFramebuffer>(null),
            ["bordcam"] = new Pin<int>(0),
            ["bordidx"] = new Pin<int>(0),
            ["bordval"] = new Pin<float>(0),
            ["bordval2"] = new Pin<float>(0),
        };

        /// <summary>
        /// Receives the plain framebuffer that Execute blits into at the end of each rendered
        /// frame.
        /// </summary>
        public Pins outputs = new Pins
        {
            ["fbo"] = new Pin<InteropTypes.Framebuffer>(null)

        };



        private SceneObject root;
        private ObjectNode bordcomputerplane43_1;
        private ObjectNode bordcomputerplane43_2;
        private ObjectNode bordcomputerplane43_3;
        private ObjectNode text_plusone;
        private ObjectNode text_totalscore;
        private ObjectNode birdyplane;
        /// <summary>
        /// Holds cam0 to cam3 in order, so the clamped "bordcam" value is an index into this array.
        /// </summary>
        private SceneNode[] cameras;
        private SceneNode cam0;
        private SceneNode cam1;
        private SceneNode cam2;
        private SceneNode cam3;
        private SceneNode mcas1;
        /// <summary>
        /// Six black planes at cam2's x offset. While cam2 is selected, Execute shows or hides each
        /// one by comparing "bordidx" with its own threshold.
        /// </summary>
        private ObjectNode mcashideplane1A;
        private ObjectNode mcashideplane1B;
        private ObjectNode mcashideplane1C;
        private ObjectNode mcashideplane13;
        private ObjectNode mcashideplane12;
        private ObjectNode mcashideplane11;
        private ObjectNode mcasblinkplane1;
        #region 
        /// <summary>
        /// Creates every node as a child of root and gives each one a fixed transform and colours.
        /// Execute uses these fields without null checks, so this must complete first.
        /// </summary>
        public void InitializeNodes()
        {
            root = Jco.MakeSceneObject("Bordcomputer", RootShaderName, true);
            // The view is pulled back 800 units along z. The projection set here is replaced on
            // every render.
            root.SetProjectionMatrix(InteropTypes.mat4.perspective(45, 1.7777778f, 1.000000f, 10000.000000f));
            root.SetViewMatrix(InteropTypes.mat4.translate(0.000000f, 0.000000f, -800.000000f));
            bordcomputerplane43_1 = Jco.NewObject(root, "bordcomputerplane43_1", "bordcomputerplane43_obj", "_empty_texture", null);
            // The 16 values read as four rows ending in 0 0 0 1, so the 4th, 8th and 12th
            // arguments are the x, y and z offsets: this plane is scaled by 2 and sits at (0, 0,
            // -1000).
            bordcomputerplane43_1.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 2.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 2.000000f, -1000.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            bordcomputerplane43_1.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_1.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_1.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_2 = Jco.NewObject(root, "bordcomputerplane43_2", "bordcomputerplane43_obj", "mcas1_tex", null);
            // The negative y scale mirrors this plane vertically. It sits at x 1000, the same x as
            // cam2 and the hiding planes.
            bordcomputerplane43_2.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -2.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 2.000000f, -1000.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            bordcomputerplane43_2.color = InteropTypes.vec4.make(1.000000f, 1.000000f, 1.000000f, 1f);
            bordcomputerplane43_2.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_2.ambient = InteropTypes.vec4.make(1.000000f, 1.000000f, 1.000000f, 1f);
            bordcomputerplane43_3 = Jco.NewObject(root, "bordcomputerplane43_3", "bordcomputerplane43_obj", "bombs_tex", null);
            bordcomputerplane43_3.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 2000.000000f, 0.000000f, -2.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 2.000000f, -1000.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            bordcomputerplane43_3.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_3.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            bordcomputerplane43_3.ambient = InteropTypes.vec4.make(0.800000f, 0.800000f, 0.800000f, 1.000000f);
            text_plusone = Jco.NewObject(root, "text_plusone", "text_plusone_obj", "_empty_texture", null);
            text_plusone.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, -13.490500f, 0.000000f, 0.000000f, 1.000000f, -90.500000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            text_plusone.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            text_plusone.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            text_plusone.ambient = InteropTypes.vec4.make(0.960784f, 0.960784f, 0.960784f, 1.000000f);
            text_totalscore = Jco.NewObject(root, "text_totalscore", "text_totalscore_obj", "_empty_texture", null);
            text_totalscore.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, -34.898290f, 0.000000f, 0.000000f, 1.000000f, -70.500000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            text_totalscore.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            text_totalscore.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            text_totalscore.ambient = InteropTypes.vec4.make(0.960784f, 0.960784f, 0.960784f, 1.000000f);
            birdyplane = Jco.NewObject(root, "birdyplane", "birdyplane_obj", "pixelbird2_tex", null);
            birdyplane.amatrix = InteropTypes.mat4.load(0.000000f, -3.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, -3.000000f, 20.854040f, 3.000000f, 0.000000f, 0.000000f, -100.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            birdyplane.color = InteropTypes.vec4.make(0.800000f, 0.800000f, 0.800000f, 1.000000f);
            birdyplane.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            birdyplane.ambient = InteropTypes.vec4.make(1.000000f, 1.000000f, 1.000000f, 1f);
            // The cameras differ only in translation: cam0 at x -1000, cam1 at (0, 20, -5), cam2
            // at x 1000 and cam3 at x 2000.
            cam0 = Jco.NewCamera(root, "cam0");
            cam0.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, -1000.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            cam1 = Jco.NewCamera(root, "cam1");
            cam1.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 20.000000f, 0.000000f, 0.000000f, 1.000000f, -5.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            cam2 = Jco.NewCamera(root, "cam2");
            cam2.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            cam3 = Jco.NewCamera(root, "cam3");
            cam3.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 2000.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcas1 = Jco.NewNull(root, "mcas1");
            mcas1.amatrix = InteropTypes.mat4.load(1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f, 0.000000f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane1A = Jco.NewObject(root, "mcashideplane1A", "mcashideplane1A_obj", "_empty_texture", null);
            // Every hiding plane has x scale 2 and z -992.6615, which is 7.3385 units nearer zero
            // than the textured planes at -1000. They differ only in y scale and y offset, here
            // -0.5 and 33.39442.
            mcashideplane1A.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.500000f, 0.000000f, 33.394420f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane1A.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1A.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1A.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1B = Jco.NewObject(root, "mcashideplane1B", "mcashideplane1B_obj", "_empty_texture", null);
            mcashideplane1B.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.200000f, 0.000000f, -76.605580f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane1B.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1B.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1B.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1C = Jco.NewObject(root, "mcashideplane1C", "mcashideplane1C_obj", "_empty_texture", null);
            mcashideplane1C.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.400000f, 0.000000f, -206.605600f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane1C.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1C.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane1C.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane13 = Jco.NewObject(root, "mcashideplane13", "mcashideplane13_obj", "_empty_texture", null);
            mcashideplane13.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.200000f, 0.000000f, 138.684800f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane13.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane13.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane13.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane12 = Jco.NewObject(root, "mcashideplane12", "mcashideplane12_obj", "_empty_texture", null);
            mcashideplane12.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.150000f, 0.000000f, 192.507400f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane12.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane12.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane12.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane11 = Jco.NewObject(root, "mcashideplane11", "mcashideplane11_obj", "_empty_texture", null);
            mcashideplane11.amatrix = InteropTypes.mat4.load(2.000000f, 0.000000f, 0.000000f, 1000.000000f, 0.000000f, -0.150000f, 0.000000f, 237.961600f, 0.000000f, 0.000000f, 2.000000f, -992.661500f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcashideplane11.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane11.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcashideplane11.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcasblinkplane1 = Jco.NewObject(root, "mcasblinkplane1", "mcasblinkplane1_obj", "_empty_texture", null);
            mcasblinkplane1.amatrix = InteropTypes.mat4.load(0.190000f, 0.000000f, 0.000000f, 677.474700f, 0.000000f, 2.000000f, 0.000000f, -200.000000f, 0.000000f, 0.000000f, 2.000000f, -947.341300f, 0.000000f, 0.000000f, 0.000000f, 1.000000f);
            mcasblinkplane1.color = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcasblinkplane1.specular = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            mcasblinkplane1.ambient = InteropTypes.vec4.make(0.000000f, 0.000000f, 0.000000f, 1f);
            // Built last so it holds the camera nodes already created. Its order decides which pin
            // value selects which camera.
            cameras = new SceneNode[]
            {
                cam0,
                cam1,
                cam2,
                cam3,
            };

        }
        #endregion

        /// <summary>
        /// Inclusive bounds, e.g. Clamp(7, 0, 3) gives 3 and Clamp(-2, 0, 3) gives 0.
        /// </summary>
        private int Clamp(int val, int min, int max)
        {
            if (val < min) return min;
            else if (val > max) return max;
            return val;
        }

        /// <summary>
        /// Jco.Resources is assigned from the platform before any node is created.
        /// </summary>
        public void Initialize()
        {
            Jco.Resources = platform.resources;
            InitializeNodes();
        }

        /// <summary>
        /// The time argument goes only to root.Update, while elapsed time is read from the
        /// platform.
        /// </summary>
        public void Execute(double time)
        {
            var inFbo = inputs.Get<InteropTypes.MultisampleFramebuffer>("fbo");

            // When there is no input framebuffer, nothing is drawn and outputs keeps whatever it
            // held from the last completed frame.
            if (inFbo == null || cameras.Length == 0)
            {
                return;
            }

            // lastTime tracks platform.ElapsedSeconds across calls. diff is the absolute gap since
            // the previous call that got past the check above.
            double diff = System.Math.Abs(platform.ElapsedSeconds - lastTime);
            lastTime = platform.ElapsedSeconds;

            // Out-of-range values are pulled into the array, e.g. "bordcam" 9 selects cam3 and -1
            // selects cam0.
            var cameraNumber = Clamp(inputs.Get<int>("bordcam"), 0, cameras.Length - 1);
            var cameraNode = cameras[cameraNumber];
            // Only cam1 takes its pos.y from "bordval" and its pos.z from "bordval2".
            if(cameraNumber == 1)
            {
                cameraNode.pos.y = inputs.Get<float>("bordval");
                cameraNode.pos.z = inputs.Get<float>("bordval2");
            }
            else
            {
                // Any other selected camera has pos y and z reset to zero. cam1 keeps its last pin
                // values until it is selected again.
                cameraNode.pos.y = 0;
                cameraNode.pos.z = 0;
            }

            // This block runs only for cam2, so the enabled flags it sets stay unchanged while
            // another camera is active.
            if (cameraNumber == 2)
            {
                var sceneSwitchIdx = inputs.Get<int>("bordidx");
                // Thresholds 0 to 5 hide the planes one by one as "bordidx" grows. For example, 2
                // hides planes 11 and 12 and shows 13, 1A, 1B and 1C; 6 or more hides all six, and
                // 0 or less shows all of them.
                mcashideplane11.enabled = (sceneSwitchIdx <= 0);
                mcashideplane12.enabled = (sceneSwitchIdx <= 1);
                mcashideplane13.enabled = (sceneSwitchIdx <= 2);
                mcashideplane1A.enabled = (sceneSwitchIdx <= 3);
                mcashideplane1B.enabled = (sceneSwitchIdx <= 4);
                mcashideplane1C.enabled = (sceneSwitchIdx <= 5);
                // Shown only while "bordval" is above 0.5.
                mcasblinkplane1.enabled = (inputs.Get<float>("bordval") > 0.5f);
            }

            // The frame counter is advanced before Update, and the camera is set after it, once
            // the positions and flags above are in place.
            root.rendercontext.frame_index++;
            root.Update(time);
            root.SetCamera(cameras[cameraNumber]);

            RenderSceneTo(inFbo);

            var outFbo = GetOutputFramebuffer(inFbo);
            // Resolves the multisample image into the plain framebuffer, which
            // GetOutputFramebuffer keeps at inFbo's size.
            inFbo.blit(outFbo);

            outputs["fbo"] = outFbo;
        }

        /// <summary>
        /// Uses the same key string as GetOutputFramebuffer, so the two must match.
        /// </summary>
        public void Shutdown()
        {
            session.Remove("Bordcomputer_out_fbo");
        }

        /// <summary>
        /// Binds, clears, draws the whole scene and unbinds, so inFbo is left unbound on return.
        /// </summary>
        private void RenderSceneTo(InteropTypes.MultisampleFramebuffer inFbo)
        {
            inFbo.bind();
            inFbo.clear(ClearColor);
            // The aspect ratio follows the framebuffer, e.g. 1280x720 gives 1.7778. A zero width
            // or height keeps the previous ratio, which starts at 16/9, rather than producing zero
            // or infinity.
            if (inFbo.height > 0 && inFbo.width > 0) aspectRatio = (float)inFbo.width / inFbo.height;
            root.SetProjectionMatrix(InteropTypes.mat4.perspective(frustumFovDegrees, aspectRatio, 1, 10000));
            root.Render();
            inFbo.unbind();
        }

        /// <summary>
        /// Passes GetOrCreate three things under a fixed key: a factory that makes a framebuffer at
        /// inFbo's size, a test that is true when the stored one is null or its size differs from
        /// inFbo, and a callback that discards a given framebuffer.
        /// </summary>
        private InteropTypes.Framebuffer GetOutputFramebuffer(InteropTypes.MultisampleFramebuffer inFbo)
        {
            var outputFboKey = "Bordcomputer_out_fbo";
            var outputFbo = session.GetOrCreate(outputFboKey, () => InteropTypes.Framebuffer.make(inFbo.width, inFbo.height),
                (fbo) => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                (fbo) => { fbo?.discard(); });
            return outputFbo;
        }
        
        Random rnd = new Random();
        List<int> marimbaMapping = new List<int>();
    }
}
