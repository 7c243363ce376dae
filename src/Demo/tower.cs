/*
 * Builds and renders a fixed 3D scene of a tower interior, an outside building, a runway, sixteen
 * preset cameras, a point light and a morph-animated figure, and passes the rendered image on
 * through pins. Initialize sets the resource source, builds the node tree through InitializeNodes,
 * adds the figure's meshes with ConstructKaiser, hides some groups and attaches one shared
 * animator to every camera. Execute then runs once per frame. It reads the input pins, eases the
 * arm morph, updates the tree, puts the first figure framebuffer's color texture on the monitor
 * meshes, renders into the input multisample framebuffer and blits the result into a
 * session-cached output framebuffer. platform must be set before Initialize and session before
 * Execute, and Shutdown drops the cached output buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;
using vec2 = Syvidor.Daltavia.Stubble.InteropTypes.vec2;
using vec3 = Syvidor.Daltavia.Stubble.InteropTypes.vec3;

namespace Syvidor.Demo
{
    /// <summary>
    /// Holds the scene graph and the per-frame state for one scene. Every node hangs below root,
    /// and Initialize and Execute find several groups again by name through tower.children, so the
    /// node names given in InitializeNodes also serve as lookup keys and must not be changed on one
    /// side only.
    /// </summary>
    public class Tower
    {
        #region scene_nodes
        /// <summary>
        /// The sixteen camera nodes in the order cam0 to cam15, filled at the end of
        /// InitializeNodes. The "cam" pin value is clamped into 0..Length-1 and used as the index
        /// into this array, both for positioning and for rendering.
        /// </summary>
        private SceneNode[] cameras;
        /// <summary>
        /// Top of the scene graph. Every node built in InitializeNodes is parented to it directly
        /// or through a group, and it carries the projection, view, render context and active
        /// camera used when rendering.
        /// </summary>
        private SceneObject root;
        /// <summary>
        /// Chairs mesh attached directly to root with its own turned and shifted transform. A
        /// second node with the same name is created under the furniture group; the two live under
        /// different parents, and only this one is kept in a field.
        /// </summary>
        private ObjectNode geo_airporttower_chairs;
        /// <summary>
        /// cam0 to cam15 are each created under root with a fixed transform, gathered into cameras
        /// in index order, and given the shared camSpassel animator in Initialize.
        /// </summary>
        private SceneNode cam0;
        private SceneNode cam1;
        private SceneNode cam2;
        private SceneNode cam3;
        private SceneNode cam4;
        private SceneNode cam5;
        private SceneNode cam6;
        private SceneNode cam7;
        private SceneNode cam8;
        private SceneNode cam9;
        private SceneNode cam10;
        private SceneNode cam11;
        private SceneNode cam12;
        private SceneNode cam13;
        private SceneNode cam14;
        private SceneNode cam15;
        /// <summary>
        /// Group holding the two exterior building meshes. Initialize sets it disabled right after
        /// the tree is built.
        /// </summary>
        private SceneNode airportbuilding;
        /// <summary>
        /// Group that applies one turn about the vertical axis plus an offset to the whole
        /// interior. Its children "kaiser_root", "devices", "furniture", "microphone", "windows",
        /// "hull" and "screens" are created in InitializeNodes, and some of them are looked up by
        /// these exact names elsewhere.
        /// </summary>
        private SceneNode tower;
        /// <summary>
        /// Group that offsets the three runway meshes as one unit.
        /// </summary>
        private SceneNode runway;
        /// <summary>
        /// Single white point light with both falloff terms set to zero in InitializeNodes.
        /// </summary>
        private LightNode light;

        #endregion scene_nodes

        /// <summary>
        /// Shader name handed to Jco.MakeSceneObject when the root is created.
        /// </summary>
        private const string RootShaderName = "phong_reflections";
        /// <summary>
        /// Keyed cache that holds the output framebuffer between frames. It must be assigned before
        /// Execute or Shutdown use it.
        /// </summary>
        public IPlayerSession session;
        public Syvidor.Daltavia.Stubble.ILog log;
        /// <summary>
        /// Supplies the resource set given to Jco in Initialize and the ElapsedSeconds clock used
        /// for the frame step, so it must be assigned before Initialize runs.
        /// </summary>
        public PlatformUserData platform;
        static readonly vec4 ClearColor = new vec4(1f, 0f, 0f, 1f);

        // cameras
        SpasselAnimatorC2 camSpassel;

        // transient state
        double lastTime;

        // kaiser morph animation
        private SceneNode kaiser;
        /// <summary>
        /// Smoothed per-frame change applied to the arm morph. It is kept between Execute calls so
        /// the easing carries momentum, and it starts at zero, so the first frame moves by a
        /// quarter of the proposed step.
        /// </summary>
        private float curArmRotDelta = 0;

        // general helper functions
        private void enableToonShading(SceneNode node)
        {
            // Only object nodes carry the toon factor. Group, camera and light nodes fail the cast
            // and are left untouched, but their children are still walked.
            ObjectNode onode = node as ObjectNode;
            if (onode != null)
            {
                // Writes the fixed factor 1.0 on each object node reached; nothing here turns it
                // back off.
                onode.toonShading = 1.0f;
            }
            // children yields key/value pairs, so the recursion goes through the Value of each
            // entry and visits the whole subtree depth first; a leaf simply has nothing to loop
            // over.
            foreach (var child in node.children)
            {
                enableToonShading(child.Value);
            }
        }

        /// <summary>
        /// Returns min when val is below min, max when it is above, and val otherwise.
        /// </summary>
        private int Clamp(int val, int min, int max)
        {
            // For example, Clamp(20, 0, 15) gives 15 and Clamp(-1, 0, 15) gives 0, which is how
            // Execute keeps a camera index inside the sixteen entries.
            return (val < min) ? min : ((val > max) ? max : val);
        }

        /// <summary>
        /// Drives the figure's morphs. armSwing goes to body, coat, handsfeet and pantsboots; vowel
        /// goes to head, moustache, mouth, teeth and tongue. Both values pass through unclamped, and
        /// Execute's easing can hand in values past the target.
        /// </summary>
        void AnimateKaiser(float armSwing, float vowel)
        {
            // Each child is looked up by the name ConstructKaiser gave it. This must therefore run
            // only after Initialize has built the figure, and renaming a mesh there makes the
            // lookup or the cast fail here.
            var onode = kaiser.children["geo_kaiser_body"] as ObjectNode;
            // The body mesh is disabled in ConstructKaiser, yet its morphProgress is still written
            // here and read back by Execute as the current arm position. It therefore acts as the
            // stored arm state between frames.
            onode.morphProgress = armSwing;

            // Coat, handsfeet and pantsboots receive exactly the body's value, so all four
            // arm-swing meshes stay in step.
            onode = kaiser.children["geo_kaiser_coat"] as ObjectNode;
            onode.morphProgress = armSwing;

            onode = kaiser.children["geo_kaiser_handsfeet"] as ObjectNode;
            onode.morphProgress = armSwing;

            onode = kaiser.children["geo_kaiser_pantsboots"] as ObjectNode;
            onode.morphProgress = armSwing;

            // The five face meshes share one vowel value taken straight from the "mouth" pin, with
            // no easing.
            onode = kaiser.children["geo_kaiser_head"] as ObjectNode;
            onode.morphProgress = vowel;

            onode = kaiser.children["geo_kaiser_moustache"] as ObjectNode;
            onode.morphProgress = vowel;

            onode = kaiser.children["geo_kaiser_mouth"] as ObjectNode;
            onode.morphProgress = vowel;

            onode = kaiser.children["geo_kaiser_teeth"] as ObjectNode;
            onode.morphProgress = vowel;

            onode = kaiser.children["geo_kaiser_tongue"] as ObjectNode;
            onode.morphProgress = vowel;
        }

        #region scene
        /// <summary>
        /// Input pins with their defaults. Only "fbo" gates rendering: while it is null, Execute
        /// returns at once. "cam" picks the camera index, and "camx", "camy" and "camz" overwrite
        /// that camera's position each frame. "camfov" is the first argument of the per-frame
        /// perspective matrix, "arms" is the target of the eased arm morph, and "mouth" goes
        /// straight to the face morph. Of the three figure framebuffers, Execute reads
        /// "fbokaiser1".
        /// </summary>
        public Pins inputs = new Pins
        {
            ["fbo"] = new Pin<MultisampleFramebuffer>(null),
            ["fbokaiser1"] = new Pin<Framebuffer>(null),
            ["fbokaiser2"] = new Pin<Framebuffer>(null),
            ["fbokaiser3"] = new Pin<Framebuffer>(null),
            ["cam"] = new Pin<int>(0),
            ["camx"] = new Pin<float>(0f),
            ["camy"] = new Pin<float>(0f),
            ["camz"] = new Pin<float>(0f),
            ["camfov"] = new Pin<float>(24f),
            ["arms"] = new Pin<float>(0f),
            ["mouth"] = new Pin<float>(0f),
        };

        /// <summary>
        /// Output pin whose "fbo" entry is replaced each frame with the session-cached
        /// single-sample framebuffer that the rendered image is blitted into.
        /// </summary>
        public Pins outputs = new Pins
        {
            ["fbo"] = new Pin<Framebuffer>(null),
        };

        private Random rnd = new Random();
        /// <summary>
        /// Adds thirteen meshes under the given node, all with the same black color, black specular
        /// and white ambient. Nine get two morph keys: body, coat, handsfeet and pantsboots use the
        /// arm swing pair, and head, moustache, mouth, teeth and tongue use the "closed" and "a"
        /// pair, matching the two groups AnimateKaiser drives. Column, eyes, helmet and lashes have
        /// no morph keys.
        /// </summary>
        void ConstructKaiser(SceneNode kaiserRootNode)
        {
            // The value named diffuse is written into ambient for every part below, while color
            // and specular are both black with a fourth component of 1.
            var defaultDiffuse = vec4.make(1f, 1f, 1f, 1f);
            var defaultSpecular = vec4.make(0f, 0f, 0f, 1f);
            var defaultColor = vec4.make(0f, 0f, 0f, 1f);
            {
                // The body mesh is built like the others but set disabled at the end of this
                // block. It still holds the arm morph value that Execute reads back each frame.
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_body", "geo_kaiser_body_obj", "mat_kaiser_body_jpg");
                // The body's key pair is the same one the coat, handsfeet and pantsboots use, so a
                // single morphProgress value means the same pose on all four.
                node.SetPrimaryMorphKey("arm_swing_a");
                node.SetSecondaryMorphKey("arm_swing_b");
                // An explicit identity matrix, so the part sits exactly at the figure root; the
                // same identity is written out for most of the parts below.
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
                // Hides only the body mesh from rendering; AnimateKaiser and Execute keep using
                // its morphProgress.
                node.enabled = false;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_coat", "geo_kaiser_coat_obj", "mat_kaiser_coat_jpg");
                node.SetPrimaryMorphKey("arm_swing_a");
                node.SetSecondaryMorphKey("arm_swing_b");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_column", "geo_kaiser_column_obj", "mat_kaiser_column_jpg");
                // The column is the one part given a pure rotation about the vertical axis instead
                // of the identity.
                node.amatrix = mat4.rotatey(-1.8849556f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_eyes", "geo_kaiser_eyes_obj", "mat_kaiser_eyes_jpg");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_handsfeet", "geo_kaiser_handsfeet_obj", "mat_kaiser_handsfeet_jpg");
                node.SetPrimaryMorphKey("arm_swing_a");
                node.SetSecondaryMorphKey("arm_swing_b");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                // The head carries the "closed" and "a" pair shared with the moustache, mouth,
                // teeth and tongue, so the single vowel value moves all five together.
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_head", "geo_kaiser_head_obj", "mat_kaiser_head_jpg");
                node.SetPrimaryMorphKey("closed");
                node.SetSecondaryMorphKey("a");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                // The texture name here is "mat_kaiser_hat_jpg" while the mesh is named helmet;
                // both strings are kept exactly as written.
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_helmet", "geo_kaiser_helmet_obj", "mat_kaiser_hat_jpg");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_lashes", "geo_kaiser_lashes_obj", "mat_kaiser_lashes_jpg");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_moustache", "geo_kaiser_moustache_obj", "mat_kaiser_moustache_jpg");
                node.SetPrimaryMorphKey("closed");
                node.SetSecondaryMorphKey("a");
                // Uniform scale of 0.1 on the moustache, unlike the identity used for the other
                // face parts.
                node.amatrix = mat4.scale(0.1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_mouth", "geo_kaiser_mouth_obj", "mat_kaiser_mouth_jpg");
                node.SetPrimaryMorphKey("closed");
                node.SetSecondaryMorphKey("a");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_pantsboots", "geo_kaiser_pantsboots_obj", "mat_kaiser_pantsboots_jpg");
                node.SetPrimaryMorphKey("arm_swing_a");
                node.SetSecondaryMorphKey("arm_swing_b");
                // The signed zeros leave this equal to the identity.
                node.amatrix = mat4.load(
                    +1f, -0.0f, +0.0f, 0.0f,
                    0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, -0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_teeth", "geo_kaiser_teeth_obj", "mat_kaiser_teeth_jpg");
                node.SetPrimaryMorphKey("closed");
                node.SetSecondaryMorphKey("a");
                node.amatrix = mat4.load(
                    +1f, +0.0f, +0.0f, 0.0f,
                    +0.0f, +1f, -0.0f, 0.0f,
                    +0.0f, +0.0f, +1f, 0.0f,
                    +0f, +0f, +0f, 1f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
            {
                var node = Jco.NewObject(kaiserRootNode, "geo_kaiser_tongue", "geo_kaiser_tongue_obj", "mat_kaiser_tongue_jpg");
                node.SetPrimaryMorphKey("closed");
                node.SetSecondaryMorphKey("a");
                // The tongue is shifted 6.8 units along y relative to the figure root.
                node.amatrix = mat4.translate(0.0f, 6.8f, 0.0f);
                node.color = defaultColor;
                node.specular = defaultSpecular;
                node.ambient = defaultDiffuse;
            }
        }

        /// <summary>
        /// Builds the whole static scene under a fresh root: the exterior chairs, sixteen cameras,
        /// the exterior building, the tower group with its interior subgroups, the runway and the
        /// light, and finally fills cameras. The figure's meshes are not made here; only the empty
        /// "kaiser_root" group is, and Initialize fills it afterwards. Jco.Resources must already
        /// be set, which Initialize does first.
        /// </summary>
        public void InitializeNodes()
        {
            #region root_node
            // The root must exist first, because every later node is created with it or one of its
            // descendants as parent.
            root = Jco.MakeSceneObject("Tower", RootShaderName, true);
            // Starting projection only. RenderSceneTo replaces it every frame with one built from
            // the "camfov" pin, the framebuffer aspect ratio, and near and far planes of 20 and
            // 100000.
            root.SetProjectionMatrix(mat4.perspective(45f, 1.77777779f, 1f, 10000.0f));
            root.SetViewMatrix(mat4.translate(0f, 0f, -800f));
            #endregion root_node
            {
                // As in the pure translation loaded for the runway below, the fourth value of each
                // of the first three rows is the offset. Here the chairs sit about 20411 units
                // along negative x and 4079 units up.
                geo_airporttower_chairs = Jco.NewObject(root, "geo_airporttower_chairs", "geo_airporttower_chairs_obj", "_empty_texture");
                geo_airporttower_chairs.amatrix = mat4.load(
                    -0.4226183, 0f /******/, +0.9063078 /******/, -20410.94 /**/,
                    +0f /**********/, +1f /******/, +0f /**********/, +4079.137 /**/,
                    -0.9063078, +0f /******/, -0.4226183 /******/, +47.02372 /**/,
                    +0f /**********/, +0f /******/, +0f /**********/, +1f /**/);
                // Color and specular are set per mesh throughout this method; ambient is black for
                // every scene mesh except the four screens.
                geo_airporttower_chairs.color = vec4.make(0.3215686, 0.2592651, 0.1929412, 1f);
                geo_airporttower_chairs.specular = vec4.make(0.45f, 0.45f, 0.45f, 25.6f);
                geo_airporttower_chairs.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                // Camera matrices hold a rotation in the upper three-by-three block and the camera
                // offset in the fourth column. cam0 sits far apart from cam1 to cam15, at about
                // -12024 in z against offsets near zero to -1500 for the others.
                cam0 = Jco.NewCamera(root, "cam0");
                cam0.amatrix = mat4.load(
                    -0.9686768, +0.0000000 /**/, -0.2483236 /**/, -21157.15 /**/,
                    +0.0000000, +1.0000000 /**/, +0.0000000 /**/, +3393.879 /**/,
                    +0.2483236, +0.0000000 /**/, -0.9686768 /**/, -12024.38 /**/,
                    +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
            }
            {
                // cam1 to cam15 all sit between roughly -19100 and -19960 in x and between 4128
                // and 4530 in y, close to the tower group's own offset.
                cam1 = Jco.NewCamera(root, "cam1");
                cam1.amatrix = mat4.load(
                    -0.9923943, -0.0030541, -0.1230609, -19739.06 /**/,
                    +0.0000000, +0.9996925, -0.0248118, +4158.069 /**/,
                    +0.1230990, -0.0246226, -0.9920891, -1497.915 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                // cam2 reuses cam1's rotation exactly and differs only in its offset, mostly in z:
                // -397.982 against -1497.915, about 1100 units further along.
                cam2 = Jco.NewCamera(root, "cam2");
                cam2.amatrix = mat4.load(
                    -0.9923943, -0.0030541, -0.1230609, -19546.21 /**/,
                    +0.0000000, +0.9996925, -0.0248118, +4146.355 /**/,
                    +0.1230990, -0.0246226, -0.9920891, -397.982 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam3 = Jco.NewCamera(root, "cam3");
                cam3.amatrix = mat4.load(
                    -0.9997884, +0.0003450, +0.0205846, -19515.72 /**/,
                    +0.0000000, +0.9998598, -0.0167381, +4194.451 /**/,
                    -0.0205882, -0.0167352, -0.9996475, -218.6149 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam4 = Jco.NewCamera(root, "cam4");
                // cam4 to cam11 keep a zero first entry in the second row like the other cameras
                // and differ in heading and small tilts; their offsets stay within a few hundred
                // units of each other.
                cam4.amatrix = mat4.load(
                    -0.9862000, -0.0104185, +0.1652307, -19460.80 /**/,
                    +0.0000000, +0.9980182, +0.0629262, +4163.309 /**/,
                    -0.1655587, +0.0620573, -0.9842451, -640.6342 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam5 = Jco.NewCamera(root, "cam5");
                cam5.amatrix = mat4.load(
                    -0.1168316, -0.1032789, +0.9877670, -19094.28 /**/,
                    +0.0000000, +0.9945775, +0.1039908, +4202.523 /**/,
                    -0.9931518, +0.0121498, -0.1161990, -92.56403 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam6 = Jco.NewCamera(root, "cam6");
                cam6.amatrix = mat4.load(
                    -0.4523970, +0.1304597, +0.8822233, -19347.82 /**/,
                    +0.0000000, +0.9892419, -0.1462849, +4160.280 /**/,
                    -0.8918176, -0.0661790, -0.4475300, -127.078 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam7 = Jco.NewCamera(root, "cam7");
                cam7.amatrix = mat4.load(
                    -0.6311869, +0.0958459, +0.7696861, -19438.37 /**/,
                    +0.0000000, +0.9923357, -0.1235723, +4186.164 /**/,
                    -0.7756311, -0.0779970, -0.6263495, -114.4218 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +0.9999999 /**/);
            }
            {
                cam8 = Jco.NewCamera(root, "cam8");
                cam8.amatrix = mat4.load(
                    -0.3721674, +0.0588093, +0.9263017, -19470.51 /**/,
                    +0.0000000, +0.9979911, -0.0633597, +4195.653 /**/,
                    -0.9281662, -0.0235816, -0.3714213, -65.60198 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam9 = Jco.NewCamera(root, "cam9");
                // cam9 and cam13 have positive z offsets, near 52, putting them on the opposite
                // side of zero from most of the others.
                cam9.amatrix = mat4.load(
                    +0.5831855, +0.0195350, +0.8121050, -19370.35 /**/,
                    +0.0000000, +0.9997111, -0.0240480, +4128.014 /**/,
                    -0.8123404, +0.0140239, +0.5830159, +51.83598 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam10 = Jco.NewCamera(root, "cam10");
                // cam10 sits highest of the group, at y 4529.975, and its second-row middle value
                // of 0.667 is the smallest among the cameras.
                cam10.amatrix = mat4.load(
                    -0.9385203, -0.2572844, +0.2301858, -19327.80 /**/,
                    +0.0000000, +0.6667689, +0.7452636, +4529.975 /**/,
                    -0.3452262, +0.6994446, -0.6257756, -384.4468 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +0.9999999 /**/);
            }
            {
                cam11 = Jco.NewCamera(root, "cam11");
                cam11.amatrix = mat4.load(
                    -0.9577198, -0.0338404, +0.2857043, -19349.71 /**/,
                    +0.0000000, +0.9930593, +0.1176203, +4189.217 /**/,
                    -0.2877016, +0.1126470, -0.9510721, -388.3571 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam12 = Jco.NewCamera(root, "cam12");
                cam12.amatrix = mat4.load(
                    -0.5853324, -0.0580520, -0.8087125, -19772.79 /**/,
                    +0.0000000, +0.9974326, -0.0715993, +4128.087 /**/,
                    +0.8107931, -0.0419090, -0.5838304, -329.4753 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam13 = Jco.NewCamera(root, "cam13");
                // cam13, cam14 and cam15 share a pattern of positive first and third entries in
                // the first column and offsets from about -3 to 279 in z.
                cam13.amatrix = mat4.load(
                    +0.3198764, +0.4603471, -0.8281058, -19952.16 /**/,
                    +0.0000000, +0.8740283, +0.4858750, +4409.178 /**/,
                    +0.9474591, -0.1554196, +0.2795807, +52.86528 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam14 = Jco.NewCamera(root, "cam14");
                cam14.amatrix = mat4.load(
                    +0.5216864, +0.3282861, -0.7874468, -19895.94 /**/,
                    +0.0000000, +0.9230009, +0.3847978, +4375.285 /**/,
                    +0.8531382, -0.2007437, +0.4815164, +278.6855 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
            }
            {
                cam15 = Jco.NewCamera(root, "cam15");
                cam15.amatrix = mat4.load(
                    +0.4134675, +0.2659225, -0.8708216, -19563.50 /**/,
                    +0.0000000, +0.9564010, +0.2920559, +4170.665 /**/,
                    +0.9105187, -0.1207556, +0.3954402, -3.465651 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +0.9999999 /**/);
            }
            {
                // Identity group; the two meshes below carry the actual offsets and share one
                // orientation.
                airportbuilding = Jco.NewNull(root, "airportbuilding");
                airportbuilding.amatrix = mat4.load(
                    +1.0000000, +0.0000000, +0.0000000, +0.0000000,
                    +0.0000000, +1.0000000, +0.0000000, +0.0000000,
                    +0.0000000, +0.0000000, +1.0000000, +0.0000000,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000);
                {
                    // Rows two and three send local z to y and local y to negative z, a quarter
                    // turn about x that many meshes in this method reuse. The spelling "airtport"
                    // appears in both the node name and the model name and is kept as written.
                    var child = Jco.NewObject(airportbuilding, "geo_airtportbuilding_ext", "geo_airtportbuilding_ext_obj", "_empty_texture");
                    child.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, -29301.92 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +647.8318 /**/,
                        +0.0000000, -1.0000000, +0.0000000, +21462.68 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    child.color = vec4.make(0.2588235, 0.4078431, 0.4941176, 1f);
                    child.specular = vec4.make(0.747f, 0.747f, 0.747f, 12.8f);
                    child.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // Same placement as the lower exterior mesh except the y offset, 1304.27
                    // against 647.8318.
                    var child = Jco.NewObject(airportbuilding, "geo_airtportbuilding_ext_top", "geo_airtportbuilding_ext_top_obj", "_empty_texture");
                    child.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, -29301.92 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +1304.27 /**/,
                        +0.0000000, -1.0000000, +0.0000000, +21462.68 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    child.color = vec4.make(0.2117647, 0.2235294, 0.2274510, 1f);
                    child.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    child.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
            }

            // A turn about the vertical axis, since the y row stays 0, 1, 0, plus an offset close
            // to the exterior chairs' position. Everything parented to tower moves and turns with
            // it.
            tower = Jco.NewNull(root, "tower");
            tower.amatrix = mat4.load(
                         -0.4226183, +0.0000000 /**/, +0.9063078, -20422.93 /**/,
                         +0.0000000, +1.0000000 /**/, +0.0000000, +0.00000000 /**/,
                         -0.9063078, +0.0000000 /**/, -0.4226183, +65.87562 /**/,
                         +0.0000000, +0.0000000 /**/, +0.0000000, +1.0000000 /**/);

            #region kaiser
            // A uniform scale of 1.33 combined with a small turn about y. The first row's length
            // is sqrt(1.3249390² + 0.1159165²) ≈ sqrt(1.75547 + 0.01344) ≈ 1.33, equal to the y
            // diagonal. The group starts empty, and Initialize fetches it by the name
            // "kaiser_root" to add the figure meshes.
            var kaiserRootNode = Jco.NewNull(tower, "kaiser_root");
            kaiserRootNode.amatrix = mat4.load(
                +1.3249390, +0.0000000 /**/, -0.1159165 /**/, -278.6587 /***/,
                +0.0000000, +1.3300000 /**/, +0.0000000 /**/, +4000.000 /***/,
                +0.1159165, +0.0000000 /**/, +1.3249390 /**/, +850.5909 /***/,
                +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /***/);
            #endregion kaiser

            #region keyboard_child
            // The variable is keyboard_child but the node name is "devices", and any lookup
            // through tower.children has to use that name.
            var keyboard_child = Jco.NewNull(tower, "devices");
            keyboard_child.amatrix = mat4.load(
                +1f, +0f, +0f, 0f,
                +0f, +1f, +0f, 0f,
                +0f, +0f, +1f, 0f,
                +0f, +0f, +0f, +1f);
            {
                // One variable holds the keyboard group first and is then reassigned to the
                // instrument group. Each nested block attaches its meshes to whichever group child
                // points to at that moment.
                SceneNode child;
                {
                    // Quarter-turn group whose four children carry small local offsets of a few
                    // tens of units.
                    child = Jco.NewNull(keyboard_child, "geo_airporttower_keyboard");
                    child.amatrix = mat4.load(
                        -0.9848077, -0.1736482, +0.0000000, -242.2591 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +4101.109 /**/,
                        -0.1736482, +0.9848077, +0.0000000, +979.9274 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    {
                        var node = Jco.NewObject(child, "geo_airporttower_paper", "geo_airporttower_paper_obj", "_empty_texture");
                        node.amatrix = mat4.load(
                            +1.0000000, +0.0000000, +0.0000000, -0.6636270 /**/,
                            +0.0000000, +1.0000000, +0.0000000, +13.42459 /**/,
                            +0.0000000, +0.0000000, +1.0000000, +14.61670 /**/,
                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                        node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                        node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                        node.ambient = vec4.make(0f, 0f, 0f, 1f);
                    }
                    {
                        // keyboard_003 adds its own quarter turn about x on top of its group,
                        // while keyboard_002 next to it, with nearly the same offset, keeps the
                        // identity rotation.
                        var node = Jco.NewObject(child, "geo_airporttower_keyboard_003", "geo_airporttower_keyboard_003_obj", "_empty_texture");
                        node.amatrix = mat4.load(
                            +1.0000000, +0.0000000, +0.0000000, +16.89343 /**/,
                            +0.0000000, +0.0000000, -1.0000000, +2.625122 /**/,
                            +0.0000000, +1.0000000, +0.0000000, +4.795166 /**/,
                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                        node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                        node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                        node.ambient = vec4.make(0f, 0f, 0f, 1f);
                    }
                    {
                        var node = Jco.NewObject(child, "geo_airporttower_keyboard_002", "geo_airporttower_keyboard_002_obj", "_empty_texture");
                        node.amatrix = mat4.load(
                            +1.0000000, +0.0000000, +0.0000000, +16.95694 /**/,
                            +0.0000000, +1.0000000, +0.0000000, +2.698669 /**/,
                            +0.0000000, +0.0000000, +1.0000000, +4.828857 /**/,
                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                        node.color = vec4.make(0.3700000, 0.3761900, 0.5000000, 1f);
                        node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                        node.ambient = vec4.make(0f, 0f, 0f, 1f);
                    }
                    {
                        var node = Jco.NewObject(child, "geo_airporttower_keyboard_001", "geo_airporttower_keyboard_001_obj", "_empty_texture");
                        // The first two rows swap x and y with a sign change, a quarter turn about
                        // z, unlike the other keyboard meshes.
                        node.amatrix = mat4.load(
                            +0.0000000, +1.0000000, +0.0000000, +0.370148 /**/,
                            -1.0000000, +0.0000000, +0.0000000, -6.216064 /**/,
                            +0.0000000, +0.0000000, +1.0000000, -7.936768 /**/,
                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                        node.color = vec4.make(0.2400000, 0.2181818, 0.1745455, 1f);
                        node.specular = vec4.make(0.315f, 0.315f, 0.315f, 12.8f);
                        node.ambient = vec4.make(0f, 0f, 0f, 1f);
                    }
                }
                // Reassigning child here moves the following meshes under the instrument group
                // rather than the keyboard group.
                child = Jco.NewNull(keyboard_child, "geo_airporttower_instrument");
                child.amatrix = mat4.load(
                                 -0.2588190, -0.9659258, +0.0000000, -820.6450 /**/,
                                 +0.0000000, +0.0000000, +1.0000000, +4097.037 /**/,
                                 -0.9659258, +0.2588190, +0.0000000, +592.7615 /**/,
                                 +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                {
                    // Buttons a, b and c share the same y and z offsets and differ only in x
                    // (-17.85, -9.58 and -1.10), which lines them up in a row.
                    var node = Jco.NewObject(child, "geo_airporttower__button_c", "geo_airporttower__button_c_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, -1.095306 /**/,
                        +0.0000000, +1.0000000, +0.0000000, -6.145752 /**/,
                        +0.0000000, +0.0000000, +1.0000000, -8.952881 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.65098040, 0.53019600, 0.42313700, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(child, "geo_airporttower__001", "geo_airporttower__001_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, +0.0000000 /**/,
                        +0.0000000, +1.0000000, +0.0000000, +11.57751 /**/,
                        +0.0000000, +0.0000000, +1.0000000, -20.40332 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.17000000, 0.17000000, 0.17000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(child, "geo_airporttower__002", "geo_airporttower__002_obj", "_empty_texture");
                    // __002 and __003 have nearly equal offsets but tilt about x in opposite
                    // senses, as the swapped positions of 0.1736482 and 0.9848077 in rows two and
                    // three show.
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, +18.97546 /**/,
                        +0.0000000, +0.1736482, -0.9848077, +5.3573000 /**/,
                        +0.0000000, +0.9848077, +0.1736482, +16.03369 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(child, "geo_airporttower__003", "geo_airporttower__003_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, +19.03894 /**/,
                        +0.0000000, +0.9848077, +0.1736482, +5.435547 /**/,
                        +0.0000000, -0.1736482, +0.9848077, +16.05371 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.3700000, 0.3761900, 0.5000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(child, "geo_airporttower__button_a", "geo_airporttower__button_a_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, -17.84567 /**/,
                        +0.0000000, +1.0000000, +0.0000000, -6.145752 /**/,
                        +0.0000000, +0.0000000, +1.0000000, -8.952881 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.65098040, 0.53019600, 0.42313700, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(child, "geo_airporttower__button_b", "geo_airporttower__button_b_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, -9.579529 /**/,
                        +0.0000000, +1.0000000, +0.0000000, -6.145752 /**/,
                        +0.0000000, +0.0000000, +1.0000000, -8.952881 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
            }
            #endregion keyboard_child

            #region furniture
            // Identity group; its meshes carry their own offsets and inherit only tower's
            // transform.
            var furniture = Jco.NewNull(tower, "furniture");
            furniture.amatrix = mat4.load(
                +1f, +0f, +0f, 0f,
                +0f, +1f, +0f, 0f,
                +0f, +0f, +1f, 0f,
                +0f, +0f, +0f, +1f);
            {
                {
                    // Only the figure's table is turned; the other furniture meshes keep identity
                    // rotation with offsets.
                    var node = Jco.NewObject(furniture, "geo_airporttower_table_kaiser", "geo_airporttower_table_kaiser_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +0.9205046, +0.3907311, +0.0000000, -316.0301 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +4001.470 /**/,
                        +0.3907311, -0.9205046, +0.0000000, +948.4343 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.67058824, 0.67058824, 0.67058824, 1f);
                    node.specular = vec4.make(0.45f, 0.45f, 0.45f, 25.6f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // Uses the texture "tables_amb_tex", where most meshes here use
                    // "_empty_texture".
                    var node = Jco.NewObject(furniture, "geo_airporttower_tables", "geo_airporttower_tables_obj", "tables_amb_tex");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, +6.108223 /**/,
                        +0.0000000, +1.0000000, +0.0000000, +4039.654 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +41.40939 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.67058824, 0.67058824, 0.67058824, 1f);
                    node.specular = vec4.make(0.45f, 0.45f, 0.45f, 25.6f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                // Named the same as the root-level chairs node but created under furniture, with
                // identity rotation and local offsets; this node is kept only in the local
                // variable.
                var chairs = Jco.NewObject(furniture, "geo_airporttower_chairs", "geo_airporttower_chairs_obj", "_empty_texture");
                chairs.amatrix = mat4.load(
                    1.0000000, +0.0000000, +0.0000000, +12.01691 /**/,
                    0.0000000, +1.0000000, +0.0000000, +4079.137 /**/,
                    0.0000000, +0.0000000, +1.0000000, +18.83705 /**/,
                    0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                chairs.color = vec4.make(0.32156862, 0.25926510, 0.19294120, 1f);
                chairs.specular = vec4.make(0.45f, 0.45f, 0.45f, 25.6f);
                chairs.ambient = vec4.make(0f, 0f, 0f, 1f);
                {
                    // "amb_monitors_tex" is the texture name here, again instead of
                    // "_empty_texture".
                    var node = Jco.NewObject(furniture, "geo_airporttower_monitor_frames", "geo_airporttower_monitor_frames_obj", "amb_monitors_tex");
                    node.amatrix = mat4.load(
                        +1.0000000, +0.0000000, +0.0000000, +8.3221530 /**/,
                        +0.0000000, +1.0000000, +0.0000000, +4104.630 /**/,
                        +0.0000000, +0.0000000, +1.0000000, +44.49969 /**/,
                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.14117647, 0.14902000, 0.14902000, 1f);
                    node.specular = vec4.make(0.45f, 0.45f, 0.45f, 25.6f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
            }
            #endregion furniture

            #region microphone
            // Group turned about the vertical axis and placed beside the figure root, near y 4000.
            // Its three parts share the same specular settings.
            var microphone = Jco.NewNull(tower, "microphone");
            microphone.amatrix = mat4.load(
                         -0.5242360, +0.0000000 /**/, +0.8515730 /**/, -244.9986 /**/,
                         +0.0000000, +1.0000000 /**/, +0.0000000 /**/, +4000.786 /**/,
                         -0.8515730, +0.0000000 /**/, -0.5242360 /**/, +901.6692 /**/,
                         +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
            {
                var node = Jco.NewObject(microphone, "geo_airporttower_microphone_base", "geo_airporttower_microphone_base_obj", "_empty_texture");
                // The base's rotation mixes a turn with the y/z swap, while the mesh and stand
                // below use the plain swap.
                node.amatrix = mat4.load(
                    +0.9659270, -0.0000000, -0.2588190, +14.73646 /**/,
                    +0.2588190, -0.0000000, +0.9659270, +176.9514 /**/,
                    +0.0000000, -1.0000000, -0.0000000, -3.892607 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                node.color = vec4.make(0.05882353, 0.05882353, 0.05882353, 1f);
                node.specular = vec4.make(0.297f, 0.297f, 0.297f, 29.44f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                var node = Jco.NewObject(microphone, "geo_airporttower_microphone_mesh", "geo_airporttower_microphone_mesh_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +1.0000000, +0.0000000, +0.0000000, +25.82748 /**/,
                    +0.0000000, +0.0000000, +1.0000000, +179.9824 /**/,
                    +0.0000000, -1.0000000, +0.0000000, -3.894316 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                node.color = vec4.make(0.48627451, 0.48627451, 0.48627451, 1f);
                node.specular = vec4.make(0.297f, 0.297f, 0.297f, 29.44f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                var node = Jco.NewObject(microphone, "geo_airporttower_microphone_stand", "geo_airporttower_microphone_stand_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +1.0000000, +0.0000000, +0.0000000, -10.24494 /**/,
                    +0.0000000, +0.0000000, +1.0000000, +87.54308 /**/,
                    +0.0000000, -1.0000000, +0.0000000, -9.870837 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                node.color = vec4.make(0.05882353, 0.05882353, 0.05882353, 1f);
                node.specular = vec4.make(0.297f, 0.297f, 0.297f, 29.44f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            #endregion microphone

            #region windows
            // Both glass meshes hang here, and Initialize disables this group through its name
            // "windows".
            var windows = Jco.NewNull(tower, "windows");
            windows.amatrix = mat4.load(
                +1f, +0f, +0f, 0f,
                +0f, +1f, +0f, 0f,
                +0f, +0f, +1f, 0f,
                +0f, +0f, +0f, +1f);
            {
                // Interior and exterior glass use the same transform and material values and
                // differ only in mesh.
                var node = Jco.NewObject(windows, "geo_airporttower_glass_int", "geo_airporttower_glass_int_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +1.0000000, +0.0000000, +0.0000000, +0.0000000 /***/,
                    +0.0000000, +0.0000000, +1.0000000, +4000.000 /***/,
                    +0.0000000, -1.0000000, +0.0000000, +0.0000000 /***/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /***/);
                node.color = vec4.make(0.6901961, 0.7019608, 0.7019608, 1f);
                // The fourth specular component here, 125.44, is the largest of any material in
                // the scene; the first three stay an equal grey as elsewhere.
                node.specular = vec4.make(0.27f, 0.27f, 0.27f, 125.44f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                var node = Jco.NewObject(windows, "geo_airporttower_glass_ext", "geo_airporttower_glass_ext_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +1.0000000, +0.0000000, +0.0000000, +0.0000000 /***/,
                    +0.0000000, +0.0000000, +1.0000000, +4000.000 /***/,
                    +0.0000000, -1.0000000, +0.0000000, +0.0000000 /***/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /***/);
                node.color = vec4.make(0.6901961, 0.7019608, 0.7019608, 1f);
                node.specular = vec4.make(0.27f, 0.27f, 0.27f, 125.44f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            #endregion windows

            #region hull
                     // Identity group for the cables, machines, doors, base, antennae, ground and
                     // frame.
                     var hull = Jco.NewNull(tower, "hull");
            hull.amatrix = mat4.load(
                         +1f, +0f, +0f, 0f,
                         +0f, +1f, +0f, 0f,
                         +0f, +0f, +1f, 0f,
                         +0f, +0f, +0f, 1f);
            {
                {
                    // The two cables share one rotation and differ in offset and colour.
                    var node = Jco.NewObject(hull, "geo_airporttower_cable_001", "geo_airporttower_cable_001_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +0.9396930, +0.3420200 /**/, +0.0000000, -129.8419 /**/,
                        +0.0000000, +0.0000000 /**/, +1.0000000, +4001.076 /**/,
                        +0.3420200, -0.9396930 /**/, +0.0000000, +540.2268 /**/,
                        +0.0000000, +0.0000000 /**/, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.3645490, 0.6509800, 0.5545850, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(hull, "geo_airporttower_cable_002", "geo_airporttower_cable_002_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                        +0.9396930, +0.3420200 /**/, +0.0000000, -145.0840 /**/,
                        +0.0000000, +0.0000000 /**/, +1.0000000, +4001.076 /**/,
                        +0.3420200, -0.9396930 /**/, +0.0000000, +582.1040 /**/,
                        +0.0000000, +0.0000000 /**/, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.6509800, 0.3360780, 0.2929410, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                // The variable name differs from the node name "geo_airporttower_machine_c"; name
                // lookups must use the node name.
                var geo_airporttower_chain = Jco.NewNull(hull, "geo_airporttower_machine_c");
                geo_airporttower_chain.amatrix = mat4.load(
                    +0.7832490, +0.6217080, +0.0000000, -332.1975 /**/,
                    +0.0000000, +0.0000000, +1.0000000, +4111.009 /**/,
                    +0.6217080, -0.7832490, +0.0000000, +444.6493 /**/,
                    +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                {
                    // machine_b_005 and machine_b_006 hang under this machine_c group, not under
                    // the machine_b group built further down.
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_b_005", "geo_airporttower_machine_b_005_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.014851 /**/,
                                        +0.0000000, +0.0000000, -1.0000000, -37.98189 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, -22.55225 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_b_006", "geo_airporttower_machine_b_006_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.262379 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, -37.69545 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -22.42139 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.3700000, 0.3761900, 0.5000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // machine_c_001, _002, _004 and _006 share one transform and differ only in
                    // mesh and colour.
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_001", "geo_airporttower_machine_c_001_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.011551 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +15.19177 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -109.9331 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.1700000, 0.1700000, 0.1700000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_002", "geo_airporttower_machine_c_002_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.011551 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +15.19177 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -109.9331 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.25882350, 0.25882350, 0.25882350, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // machine_c_003 and _005 share the quarter turn and differ in x offset by
                    // about 50 units (-25.68 against 24.80).
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_003", "geo_airporttower_machine_c_003_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, -25.67691 /**/,
                                        +0.0000000, +0.0000000, -1.0000000, -35.11969 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +68.59814 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.65098040, 0.53019600, 0.42313700, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_004", "geo_airporttower_machine_c_004_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.011551 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +15.19177 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -109.9331 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.25882350, 0.25882350, 0.25882350, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_005", "geo_airporttower_machine_c_005_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +24.80136 /**/,
                                        +0.0000000, +0.0000000, -1.0000000, -35.11963 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +68.59814 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.1700000, 0.1700000, 0.1700000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_chain, "geo_airporttower_machine_c_006", "geo_airporttower_machine_c_006_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.011551 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +15.19177 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -109.9331 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.25882350, 0.25882350, 0.25882350, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                // This group uses the same rotation as the two cables, with its own offset.
                var geo_airporttower_machine_b = Jco.NewNull(hull, "geo_airporttower_machine_b");
                geo_airporttower_machine_b.amatrix = mat4.load(
                                                     +0.9396930, +0.3420200 /**/, +0.0000000 /**/, -235.0879 /**/,
                                                     +0.0000000, +0.0000000 /**/, +1.0000000 /**/, +4111.076 /**/,
                                                     +0.3420200, -0.9396930 /**/, +0.0000000 /**/, +547.0966 /**/,
                                                     +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
                {
                    // machine_b_001 to _003 share one transform and differ in mesh and colour;
                    // _004 adds a quarter turn.
                    var node = Jco.NewObject(geo_airporttower_machine_b, "geo_airporttower_machine_b_001", "geo_airporttower_machine_b_001_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +64.46918 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +76.75775 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -110.0000 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.17000000, 0.17000000, 0.17000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_machine_b, "geo_airporttower_machine_b_002", "geo_airporttower_machine_b_002_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +64.46918 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +76.75775 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -110.0000 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.3700000, 0.3761900, 0.5000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_machine_b, "geo_airporttower_machine_b_003", "geo_airporttower_machine_b_003_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +64.46918 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +76.75775 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -110.0000 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.25882350, 0.25882350, 0.25882350, 1f);
                    node.specular = vec4.make(0.414f, 0.414f, 0.414f, 39.68f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_machine_b, "geo_airporttower_machine_b_004", "geo_airporttower_machine_b_004_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +99.82733 /**/,
                                        +0.0000000, +0.0000000, -1.0000000, +25.33569 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, -10.62500 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                // Group placed at about y 4061 with the y/z swap and a slight turn.
                var geo_airporttower_machine_a = Jco.NewNull(hull, "geo_airporttower_machine_a");
                geo_airporttower_machine_a.amatrix = mat4.load(
                                                     +0.9994514, +0.0331245 /**/, +0.0000000, +4.558429 /**/,
                                                     +0.0000000, +0.0000000 /**/, +1.0000000, +4061.115 /**/,
                                                     +0.0331245, -0.9994514 /**/, +0.0000000, +551.7531 /**/,
                                                     +0.0000000, +0.0000000 /**/, +0.0000000, +1.0000000 /**/);
                {
                    var node = Jco.NewObject(geo_airporttower_machine_a, "geo_airporttower_machine_a_001", "geo_airporttower_machine_a_001_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, -0.2380370 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +8.5534670 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -60.03833 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.3700000, 0.3761900, 0.5000000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_machine_a, "geo_airporttower_machine_a_002", "geo_airporttower_machine_a_002_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, -0.2380370 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +8.5534670 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, -60.03833 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.1700000, 0.1700000, 0.1700000, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(geo_airporttower_machine_a, "geo_airporttower_machine_a_003", "geo_airporttower_machine_a_003_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +27.24744 /**/,
                                        +0.0000000, +0.0000000, -1.0000000, -41.80017 /**/,
                                        +0.0000000, +1.0000000, +0.0000000, +16.70337 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.9098039, 0.9098039, 0.9098039, 1f);
                    node.specular = vec4.make(0.18f, 0.18f, 0.18f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // This block, and the ones after it, attach to hull itself rather than to
                    // machine_a, even though they sit inside its braces.
                    var node = Jco.NewObject(hull, "geo_airporttower_door_upper", "geo_airporttower_door_upper_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                            +1.0000000, +0.0000000, +0.0000000, +431.7020 /**/,
                                            +0.0000000, +0.0000000, +1.0000000, +4100.162 /**/,
                                            +0.0000000, -1.0000000, +0.0000000, -42.51965 /**/,
                                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.47451000, 0.58823500, 0.58823500, 1f);
                    node.specular = vec4.make(0f, 0f, 0f, 1f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // Base and ground use textures named with "amb" instead of "_empty_texture";
                    // the base has no offset at all.
                    var node = Jco.NewObject(hull, "geo_airporttower_base", "geo_airporttower_base_obj", "towerbase_amb_tex");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.0000000 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, +0.0000000 /**/,
                                        +0.0000000, -1.0000000, +0.0000000, +0.0000000 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.58800000, 0.58800000, 0.58800000, 1f);
                    node.specular = vec4.make(0f, 0f, 0f, 1f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // The antennae sit highest among the hull parts, at 4666.989.
                    var node = Jco.NewObject(hull, "geo_airporttower_antennae", "geo_airporttower_antennae_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +1004.6290 /**/,
                                        +0.0000000, +0.0000000, +1.0000000, +4666.989 /**/,
                                        +0.0000000, -1.0000000, +0.0000000, -1011.357 /**/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.6901961, 0.7019608, 0.7019608, 1f);
                    node.specular = vec4.make(0.378f, 0.378f, 0.378f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // The two doors share x and z offsets and differ in height: 4100.162 for the
                    // upper against 99.99902 for the lower, about 4000 units apart.
                    var node = Jco.NewObject(hull, "geo_airporttower_door_lower", "geo_airporttower_door_lower_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                            +1.0000000, +0.0000000, +0.0000000, +431.7020 /**/,
                                            +0.0000000, +0.0000000, +1.0000000, +99.99902 /**/,
                                            +0.0000000, -1.0000000, +0.0000000, -42.51965 /**/,
                                            +0.0000000, +0.0000000, +0.0000000, +1.0000000 /**/);
                    node.color = vec4.make(0.47451000, 0.58823500, 0.58823500, 1f);
                    node.specular = vec4.make(0f, 0f, 0f, 1f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    // Ground and frame share the 4000 height also used by the two glass meshes.
                    var node = Jco.NewObject(hull, "geo_airporttower_ground", "geo_airporttower_ground_obj", "towerground_amb_tex");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.0000000 /***/,
                                        +0.0000000, +0.0000000, +1.0000000, +4000.000 /***/,
                                        +0.0000000, -1.0000000, +0.0000000, +0.0000000 /***/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /***/);
                    node.color = vec4.make(0.26666700, 0.27058800, 0.27058800, 1f);
                    node.specular = vec4.make(0.378f, 0.378f, 0.378f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
                {
                    var node = Jco.NewObject(hull, "geo_airporttower_frame", "geo_airporttower_frame_obj", "_empty_texture");
                    node.amatrix = mat4.load(
                                        +1.0000000, +0.0000000, +0.0000000, +0.0000000 /***/,
                                        +0.0000000, +0.0000000, +1.0000000, +4000.000 /***/,
                                        +0.0000000, -1.0000000, +0.0000000, +0.0000000 /***/,
                                        +0.0000000, +0.0000000, +0.0000000, +1.0000000 /***/);
                    node.color = vec4.make(0.26666700, 0.27058800, 0.27058800, 1f);
                    node.specular = vec4.make(0.378f, 0.378f, 0.378f, 12.8f);
                    node.ambient = vec4.make(0f, 0f, 0f, 1f);
                }
            }
            #endregion hull

            #region screens
            // Group for the four monitor meshes. Initialize and Execute reach them through
            // tower.children["screens"] by exact name, to set the overlay parameter once and the
            // texture every frame.
            var screens = Jco.NewNull(tower, "screens");
            screens.amatrix = mat4.load(
                +1f, +0f, +0f, 0f,
                +0f, +1f, +0f, 0f,
                +0f, +0f, +1f, 0f,
                +0f, +0f, +0f, +1f);
            {
                // The three figure screens share one rotation and differ only in x and z offsets;
                // their height of 4107.364 is close to the figure root's 4000.
                var node = Jco.NewObject(screens, "geo_airporttower_monitor_screen_kaiser1", "geo_airporttower_monitor_screen_kaiser1_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    -0.9063078, +0.3461881 /**/, +0.2424043 /**/, -193.7733 /**/,
                    +0.0000000, +0.5735761 /**/, -0.8191526 /**/, +4107.364 /**/,
                    -0.4226183, -0.7424041 /**/, -0.5198368 /**/, +1059.153 /**/,
                    +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
                // White color and ambient with black specular, the same values on all four
                // screens, unlike the black ambient used for every other mesh.
                node.color = vec4.make(1f, 1f, 1f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(1f, 1f, 1f, 1f);
            }
            {
                var node = Jco.NewObject(screens, "geo_airporttower_monitor_screen_kaiser2", "geo_airporttower_monitor_screen_kaiser2_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    -0.9063078, +0.3461881 /**/, +0.2424043 /**/, -263.8143 /**/,
                    +0.0000000, +0.5735761 /**/, -0.8191526 /**/, +4107.364 /**/,
                    -0.4226183, -0.7424041 /**/, -0.5198368 /**/, +1014.833 /**/,
                    +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
                node.color = vec4.make(1f, 1f, 1f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(1f, 1f, 1f, 1f);
            }
            {
                var node = Jco.NewObject(screens, "geo_airporttower_monitor_screen_kaiser3", "geo_airporttower_monitor_screen_kaiser3_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    -0.9063078, +0.3461881 /**/, +0.2424043 /**/, -348.5355 /**/,
                    +0.0000000, +0.5735761 /**/, -0.8191526 /**/, +4107.364 /**/,
                    -0.4226183, -0.7424041 /**/, -0.5198368 /**/, +990.3929 /**/,
                    +0.0000000, +0.0000000 /**/, +0.0000000 /**/, +1.0000000 /**/);
                node.color = vec4.make(1f, 1f, 1f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(1f, 1f, 1f, 1f);
            }
            {
                // The combined screens mesh keeps the identity rotation with offsets close to the
                // monitor frames mesh.
                var node = Jco.NewObject(screens, "geo_airporttower_monitor_screens", "geo_airporttower_monitor_screens_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +1f, +0f, +0f, +8.322028 /**/,
                    +0f, +1f, +0f, +4098.067 /**/,
                    +0f, +0f, +1f, +44.11598 /**/,
                    +0f, +0f, +0f, +1f /**/);
                node.color = vec4.make(1f, 1f, 1f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(1f, 1f, 1f, 1f);
            }
            #endregion screens

            #region runway
            // Pure translation group; its fourth column moves the whole runway by -29100, -558 and
            // 26240.
            runway = Jco.NewNull(root, "runway");
            runway.amatrix = mat4.load(
                +1f, +0f, +0f, -29100f,
                +0f, +1f, +0f, -558f,
                +0f, +0f, +1f, +26240f,
                +0f, +0f, +0f, +1f);
            {
                var node = Jco.NewObject(runway, "mod_runway_concrete", "mod_runway_concrete_obj", "_empty_texture");
                // Every runway mesh is scaled by 2.54 on each axis and gets the same quarter turn
                // about x as the building meshes.
                node.amatrix = mat4.load(
                    +2.54000f, +0.00000f /******/, +0.00000f /******/, +23838.64 /**/,
                    +0.00000f, +0.00000f /******/, +2.54000f /******/, +0.000000 /**/,
                    +0.00000f, -2.54000f /******/, +0.00000f /******/, +5562.931 /**/,
                    +0.00000f, +0.00000f /******/, +0.00000f /******/, +1.000000 /**/);
                node.color = vec4.make(0.65098039f, 0.62745098f, 0.54901961f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                // The three layers stack at 0, 5 and 10 in the second row's offset: concrete, then
                // asphalt, then stripes. The stripes also use a different horizontal offset.
                var node = Jco.NewObject(runway, "mod_runway_stripes", "mod_runway_stripes_obj", "_empty_texture");
                node.amatrix = mat4.load(
                                   +2.54000f, +0.00000f /*******/, +0.00000f /******/, +29396.34 /**/,
                                   +0.00000f, +0.00000f /*******/, +2.54000f /******/, +10.00000 /**/,
                                   +0.00000f, -2.54000f /*******/, +0.00000f /******/, -31658.87 /**/,
                                   +0.00000f, +0.00000f /*******/, +0.00000f /******/, +1.000000 /**/);
                node.color = vec4.make(0.96078431f, 0.96078431f, 0.96078431f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            {
                var node = Jco.NewObject(runway, "mod_runway_asphalt", "mod_runway_asphalt_obj", "_empty_texture");
                node.amatrix = mat4.load(
                    +2.54000f, +0.00000f /******/, +0.00000f /******/, +23838.64 /***/,
                    +0.00000f, +0.00000f /******/, +2.54000f /******/, +5.000000 /***/,
                    +0.00000f, -2.54000f /******/, +0.00000f /******/, +5562.931 /***/,
                    +0.00000f, +0.00000f /******/, +0.00000f /******/, +1.0000000 /***/);
                node.color = vec4.make(0.07843137f, 0.09019608f, 0.09019608f, 1f);
                node.specular = vec4.make(0f, 0f, 0f, 1f);
                node.ambient = vec4.make(0f, 0f, 0f, 1f);
            }
            #endregion runway

            // Point light placed 13700 up and -15869.94 along z from the root.
            light = Jco.NewPointlight(root, "light");
            light.amatrix = mat4.load(
                                  +1f /***/, +0f /***/, +0f /***/, +0f /**/,
                                  +0f /***/, +1f /***/, +0f /***/, +13700f /**/,
                                  +0f /***/, +0f /***/, +1f /***/, -15869.94 /**/,
                                  +0f /***/, +0f /***/, +0f /***/, +1f /**/);
            light.color = vec4.make(1f, 1f, 1f, 1f);
            // Both falloff terms are zero, so only the white color is set beyond the position.
            light.lin_falloff = 0f;
            light.quad_falloff = 0f;

            // The order here defines what each "cam" pin value selects: 0 picks cam0 and 15 picks
            // cam15.
            cameras = new[]{cam0, cam1, cam2, cam3, cam4, cam5, cam6, cam7, cam8, cam9, cam10, cam11, cam12, cam13, cam14, cam15}.ToArray();
        }

        /// <summary>
        /// Must run once, after platform is assigned and before any Execute, because Execute reads
        /// kaiser and cameras and both are set only along this path.
        /// </summary>
        public void Initialize()
        {
            // Set before any node is created; RenderSceneTo later takes the sky cubemap from the
            // same Jco.Resources.
            Jco.Resources = platform.resources;
            // Builds the tree; the four screen lookups that follow depend on the names it uses.
            InitializeNodes();
            (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser1"] as ObjectNode).model.setParamIfExists(Model.Param.enable_image_overlay, 2.0f);
            (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser2"] as ObjectNode).model.setParamIfExists(Model.Param.enable_image_overlay, 2.0f);
            (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser3"] as ObjectNode).model.setParamIfExists(Model.Param.enable_image_overlay, 2.0f);
            (tower.children["screens"].children["geo_airporttower_monitor_screens"] as ObjectNode).model.setParamIfExists(Model.Param.enable_image_overlay, 2.0f);
            // Picked up by name after InitializeNodes created the empty group. ConstructKaiser
            // then fills it, after the screens have already received the overlay parameter.
            kaiser = tower.children["kaiser_root"];
            ConstructKaiser(kaiser);
            // Disables the glass group and the exterior building group; their nodes still exist
            // and keep their settings.
            tower.children["windows"].enabled = false;
            airportbuilding.enabled = false;
            // The same sixteen cameras as the cameras array, in the same order, collected here
            // only to attach the animator.
            List<SceneNode> nodes = new List<SceneNode> { cam0, cam1, cam2, cam3, cam4, cam5, cam6, cam7, cam8, cam9, cam10, cam11, cam12, cam13, cam14, cam15 };
            // One animator instance is created for all sixteen cameras. The three 5.0f * 0.001f
            // arguments each come to 0.005, and 0.0f * 0.001f comes to 0.
            camSpassel = Jco.NewAnimatorSpasselC2(1.0f, 1.0f, 0.0f, 5.0f * 0.001f, 5.0f * 0.001f, 5.0f * 0.001f, 0.0f * 0.001f, 0.1f, 0.1f, 0.9f, 0.9f);
            foreach (var cam in nodes)
            {
                // Every camera gets the same instance, so any state it holds is shared across
                // them.
                cam.AddAnimator(camSpassel, false);
            }
        }

        /// <summary>
        /// Starts at 1.77777779, which is 16/9, and is replaced by the input framebuffer's width
        /// over height whenever both sizes are positive; otherwise the last value stays.
        /// </summary>
        private float aspectRatio = 1.77777779f;
        /// <summary>
        /// Runs one frame. Without an input framebuffer it returns early and touches neither
        /// outputs nor lastTime. Otherwise it applies the camera and morph inputs, advances the
        /// scene by the measured step, updates the screen textures, renders with the selected
        /// camera and publishes the result.
        /// </summary>
        public void Execute(double time)
        {
            // Read first, because everything after it renders into this buffer.
            var inFbo = inputs.Get<MultisampleFramebuffer>("fbo");
            // The early return also skips the lastTime update, so the first rendered frame after a
            // pause measures the whole gap.
            if (inFbo == null || cameras.Length == 0)
                return;
            // Step since the previous rendered frame. On the first call lastTime is 0, so the step
            // equals all of ElapsedSeconds. Abs keeps the step positive if the clock value ever
            // moves back.
            var gdt = System.Math.Abs(platform.ElapsedSeconds - lastTime);
            // Stored right away so the next frame measures from this call.
            lastTime = platform.ElapsedSeconds;

            #region use_camera_file
            {
                // With sixteen cameras, a "cam" pin of 20 becomes 15 and -1 becomes 0.
                var index = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
                var cam = cameras[index];

                #region camera_controller
                // Only the selected camera's pos is written; the other cameras keep whatever pos
                // they last had.
                cam.pos.x = inputs.Get<float>("camx");
                cam.pos.y = inputs.Get<float>("camy");
                cam.pos.z = inputs.Get<float>("camz");

                // Easing: proposed overshoots the remaining distance by 10 percent, and each frame
                // keeps 75 percent of the old delta and blends in 25 percent of proposed. From
                // rest at 0 with target 1, the morph goes to 0.275, 0.6806, 1.0727, 1.3467 and
                // 1.4569, then turns back to 1.4139. The step counts frames, not gdt.
                var linchpin = 1.1f;
                var spring = 0.75f;
                var targetRot = inputs.Get<float>("arms");
                // The current arm position is read back from the body mesh, which holds the value
                // AnimateKaiser wrote on the previous frame.
                var curRot = (kaiser.children["geo_kaiser_body"] as ObjectNode).morphProgress;
                var proposed = (targetRot - curRot) * linchpin;
                // With target equal to current and delta already 0, both terms are 0, so a settled
                // figure stays still.
                curArmRotDelta = (curArmRotDelta * spring) + ((1f - spring) * proposed);

                // The eased arm value and the raw mouth pin value go to the two morph groups.
                AnimateKaiser(curRot + curArmRotDelta, inputs.Get<float>("mouth"));
                #endregion camera_controller
            }
            #endregion use_camera_file
            #region update_root_node_state
            {
                // The frame index is advanced once per rendered frame, before the update.
                root.rendercontext.frame_index++;
                // Receives the measured step in seconds.
                root.Update(gdt);
            }
            #endregion update_root_node_state
            #region kaiser_screens
            {
                // Only the first figure framebuffer is applied, and its color texture goes to all
                // four screen meshes. When the pin is null, the screens keep the texture last set.
                var k1 = inputs.Get<Framebuffer>("fbokaiser1");
                if (k1 != null)
                {
                    (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser1"] as ObjectNode).model.setTextureIfExists(0, k1.colorTexture);
                    (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser2"] as ObjectNode).model.setTextureIfExists(0, k1.colorTexture);
                    (tower.children["screens"].children["geo_airporttower_monitor_screen_kaiser3"] as ObjectNode).model.setTextureIfExists(0, k1.colorTexture);
                    (tower.children["screens"].children["geo_airporttower_monitor_screens"] as ObjectNode).model.setTextureIfExists(0, k1.colorTexture);
                }
            }
            #endregion kaiser_screens
            {
                // Recomputed with the same clamp, so it selects the camera whose position was just
                // written.
                var index = Clamp(inputs.Get<int>("cam"), 0, cameras.Length - 1);
                var cam = cameras[index];
                // The camera must be set on root before RenderSceneTo draws.
                root.SetCamera(cam);
                RenderSceneTo(inFbo);
                // Fetched after rendering; it is sized to match the input framebuffer.
                var outFbo = GetOutputFramebuffer(inFbo);
                // Copies the multisample image into the single-sample buffer, which is what the
                // output pin publishes.
                inFbo.blit(outFbo);
                // The same cached buffer is handed out across frames until the input size changes.
                this.outputs["fbo"] = outFbo;
            }
        }

        /// <summary>
        /// Removes the cached output framebuffer entry stored under the key GetOutputFramebuffer
        /// uses.
        /// </summary>
        public void Shutdown()
        {
            // The key must stay identical to the one in GetOutputFramebuffer, or the entry is not
            // found.
            session.Remove("Tower_out_fbo");
        }
        #endregion scene

        #region helpers
        /// <summary>
        /// Renders the scene into the given multisample framebuffer. All steps run between bind and
        /// unbind, so clearing, environment and scene drawing all target it.
        /// </summary>
        private void RenderSceneTo(MultisampleFramebuffer inFbo)
        {
            inFbo.bind();
            // Guards the division: a 1920 by 1080 buffer gives 1920 / 1080 ≈ 1.7778, while a zero
            // width or height leaves the previous ratio in place.
            if (inFbo.height > 0 && inFbo.width > 0)
            {
                aspectRatio = inFbo.width / (float)inFbo.height;
            }
            // Clears to opaque black before the environment is drawn.
            inFbo.clear(0.0f, 0.0f, 0.0f, 1);
            // The sky cubemap is fetched by name from resources on every call.
            var cubemapTexture = Jco.Resources.GetTexture("cubemap_sky");
            // The environment is drawn before root.Render, so the scene geometry goes in after it.
            root.RenderEnvironment(cubemapTexture);
            // Rebuilt each frame from the "camfov" pin, the current ratio and near and far planes
            // of 20 and 100000, in place of the 1 to 10000 range set in InitializeNodes.
            root.SetProjectionMatrix(mat4.perspective(inputs.Get<float>("camfov"), aspectRatio, 20.0f, 100000.0f));
            root.Render();
            // Unbound only after the scene render, so nothing else draws into the buffer between
            // these steps.
            inFbo.unbind();
        }

        /// <summary>
        /// Returns the output buffer cached in the session under "Tower_out_fbo". The factory makes
        /// a buffer the size of the input, the second delegate reports a cached one as stale when
        /// it is null or its width or height differs, and the third discards the old one,
        /// tolerating null.
        /// </summary>
        private Framebuffer GetOutputFramebuffer(MultisampleFramebuffer inFbo)
        {
            // For example, if the input grows from 1280 by 720 to 1920 by 1080, the staleness
            // check returns true for the cached 1280 by 720 buffer, while an unchanged size
            // returns false and keeps it.
            return session.GetOrCreate(
                "Tower_out_fbo",
                () => Framebuffer.make(inFbo.width, inFbo.height),
                (fbo) => fbo == null || fbo.width != inFbo.width || fbo.height != inFbo.height,
                (fbo) => fbo?.discard());
        }
        #endregion helpers
    }
}
