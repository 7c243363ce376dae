/*
 * Tests for the scene graph and Player_UI. Nodes are built under a root that holds a
 * RenderContext. The tests check how node transforms and animators combine in a frame, how
 * animators ease over time, and how a particle system clones a prototype and later removes the
 * clones. One test renders Player_UI in the player window through the script host. Pixel counts
 * read back from the frame decide whether the subtitle and the bar were drawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Demo;
using Xunit;

namespace Stubble.Tests
{
    /// <summary>
    /// The rules the scene nodes rest on, and Player_UI in a frame of the player.
    /// </summary>
    public class SceneRulesTests
    {
        /// <summary>
        /// Only the root gets a RenderContext; NewNull attaches each further node under the parent
        /// it is given.
        /// </summary>
        private static SceneNode Root() => new SceneNode { name = "root", rendercontext = new RenderContext() };

        [Fact]
        public void NodesComposeTransformsApplyAnimatorsOncePerFrameAndFindByName()
        {
            var root = Root();
            // Positions are relative to the parent: the hand's own (0,5,0) lands at (10,5,0) under
            // the arm.
            var arm = Jco.NewNull(root, "arm");
            var hand = Jco.NewNull(arm, "hand");
            var thumb = Jco.NewNull(hand, "thumb");
            Jco.NewNull(root, "leg");
            arm.pos = vec4.make(10, 0, 0, 1);
            hand.pos = vec4.make(0, 5, 0, 1);
            var shared = new EjectAnimator { dpx = 1, csc = 1 };
            // recursively puts the same animator instance on the hand and on the thumb below it.
            hand.AddAnimator(shared, recursively: true);

            root.rendercontext.frame_index = 1;
            // The hand ends at x 11, its parent's 10 plus the animator's 1. The thumb adds its own
            // 1 to reach 12. Yet the shared animator has advanced only once in this frame, since
            // cpx is 1, not 2. The offset goes into the matrices, so hand.pos.x stays 0.
            root.Update(1.0);
            Assert.Equal(new[] { 11f, 5f, 0f }, new[] { hand.mmatrix.x.w, hand.mmatrix.y.w, hand.mmatrix.z.w });
            Assert.Equal(12f, thumb.mmatrix.x.w);
            Assert.Equal(1f, shared.cpx);
            Assert.Equal(0f, hand.pos.x);

            // The search includes the node itself and looks only down its own subtree, so "leg"
            // under the root is not found from the arm.
            Assert.Same(thumb, root.FindChildByName("thumb"));
            Assert.Same(root, root.FindChildByName("root"));
            Assert.Null(arm.FindChildByName("leg"));
            // Moving a node also takes it out of its old parent's children.
            thumb.ChangeParent(root);
            Assert.Empty(hand.children);
            Assert.Same(root, thumb.parent);
        }

        [Fact]
        public void AnimatorsEaseTowardsTheirTargets()
        {
            // Two 0.1 steps bring cpx from 0 to 0.19 towards tpx 1, as two steps that each close a
            // tenth of the remaining gap would: 0.1, then 0.1 + 0.9 × 0.1.
            var spassel = Jco.NewAnimatorSpassel(2, 0, 0, 0, 0, 0, 0, 10, 0, 0.9f);
            spassel.delay = 5;
            spassel.tpx = 1;
            spassel.Update(0.1);
            spassel.Update(0.1);
            Assert.Equal(0.19f, spassel.cpx, 5);

            var eject = Jco.NewAnimatorEject(1, 2, 0, 0, 0, 0, 10);
            // After one 0.1 step, speed dpy is 1 and position cpy is 0.1, which is the updated
            // speed times the step.
            eject.Update(0.1);
            Assert.Equal(1f, eject.dpy, 5);
            Assert.Equal(0.1f, eject.cpy, 5);

            var morph = (PoseMorphAnimator)Jco.NewAnimatorPosemorph("sit", 0.5f);
            var node = Jco.NewNull(Root(), "pelvis");
            node.pmatrices = new System.Collections.Generic.Dictionary<string, mat4> { ["sit"] = mat4.identity(), ["stand"] = mat4.translate(0, 10, 0) };
            // The sit pose is the identity and the stand pose is 10 up in y. Each Update and Apply
            // moves the blend halfway to the target: 0 to 5, then 5 to 7.5.
            morph.SetPose("stand", 0.5f);
            morph.Apply(node);
            // A pose asked for once blends on over the next frames.
            morph.Update(0);
            morph.Apply(node);
            Assert.Equal(5f, node.amatrix.y.w, 4);
            morph.Update(0);
            morph.Apply(node);
            Assert.Equal(7.5f, node.amatrix.y.w, 4);

            var delayed = new DelayedApplyAnimator(0.5f, 0.2f, 0);
            delayed.Trigger(0, 4, 0, 0, 0, 0);
            delayed.Update(0.1);
            var target = Jco.NewNull(Root(), "mouth");
            // Only 0.1 s has passed, so the triggered change is not applied yet.
            delayed.Apply(target);
            Assert.Equal(0f, target.pos.y);
            delayed.Update(0.15);
            delayed.Update(0.1);
            // After 0.35 s in all, y is 2, half of the triggered 4.
            delayed.Apply(target);
            Assert.Equal(2f, target.pos.y);
        }

        [Fact]
        public void ParticlesSpawnMoveScaleAndDieAfterTheirLifetime()
        {
            var root = Root();
            var emitter = Jco.NewNull(root, "emitter");
            var prototype = Jco.NewNull(root, "spark");
            Jco.NewNull(prototype, "glow");
            // The three delegates supply a value for each new particle. Building the system
            // disables the prototype, so only the clones take part in the scene.
            var particles = new ParticleSystem(emitter, prototype, () => vec4.make(1, 0, 0, 0), () => vec4.make(0, 1, 0, 0), () => vec4.zero())
            {
                rate = 4, lifetime = 1, startScale = 1, endScale = 3
            };
            Assert.False(prototype.enabled);
            // Nothing spawns before Start.
            particles.Update(0.1f);
            Assert.Empty(emitter.children);

            particles.Start();
            particles.Update(0.5f);
            // Each particle is a clone of the prototype with its children, named from the
            // prototype's name.
            var spark = emitter.children.Values.Single();
            Assert.StartsWith("spark_p", spark.name);
            Assert.True(spark.children.ContainsKey("glow"));
            Assert.Equal(new[] { 1f, 30f }, new[] { spark.pos.x, spark.pos.y });
            particles.Update(0.5f);
            // After another 0.5 s, the scale is 2, halfway from startScale 1 to endScale 3.
            Assert.Equal(2.0, spark.scale, 3);
            particles.Stop();
            // After Stop no new particles spawn. Once the lifetime of 1 s has passed, the spark is
            // removed from the emitter.
            particles.Update(0.6f);
            particles.Update(0.1f);
            Assert.Empty(emitter.children);
        }

        [WindowFact]
        public void PlayerUiShowsItsBarAndTheSubtitleAtTheDemoTime()
        {
            // The font file must sit in the working directory under the name the player loads it
            // by.
            string dir = StartTests.Folder("player-ui");
            // An icon font of Debian with glyphs at the code points of the player's icons.
            File.Copy("/usr/share/fonts/truetype/material-design-icons-iconfont/MaterialIcons-Regular.ttf", Path.Combine(dir, "kenney-icon-font.ttf"));
            File.WriteAllText(Path.Combine(dir, "en.srt"), "1\n00:00:01,000 --> 00:00:03,000\nHello subtitle\n");
            var subtitles = new SubtitleChoices
            {
                AllSubtitles = new[] { new SubtitleInformation { DisplayName = "Off" }, new SubtitleInformation { DisplayName = "English", Path = "en.srt" } }
            };
            subtitles.SelectedSubtitle = subtitles.GetSubtitleNamedOrDefault("English");
            // The scene runs with the test folder as its working directory, so the old one is
            // saved and restored in the finally block.
            string cwd = Environment.CurrentDirectory;
            var counts = PlayerWindow.Run(() =>
            {
                Environment.CurrentDirectory = dir;
                // The player asks for work before a frame through PreFrameExecutionRequested; the
                // loop runs the queued actions at the start of each frame.
                var queue = new System.Collections.Generic.Queue<Action>();
                Action<Action> enqueue = queue.Enqueue;
                var player = PlayerWindow.Player;
                player.PreFrameExecutionRequested += enqueue;
                try
                {
                    // A first mouse position at 0,0, so that only the later move at frame 2 counts
                    // as moving the mouse.
                    LuaPlatformTests.Raise(PlayerWindow.Form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
                    var scripts = PlayerWindow.NewScripts(subtitles);
                    // As Program sets the render size before the first frame.
                    player.RenderWidth = PlayerWindow.Width;
                    player.RenderHeight = PlayerWindow.Height;
                    scripts.AcceptNewCode("node = platform.csharp:create_node_from_type('Syvidor.Demo.Player_UI') node:initialize()");
                    // Paused at 2 s, inside the subtitle's 1–3 s span, so every frame should show
                    // it.
                    player.IsPaused = true;
                    player.Time = 2;
                    var found = new int[2][];
                    for (int frame = 0; frame < 4; frame++)
                    {
                        while (queue.Count > 0)
                            queue.Dequeue()();
                        if (frame == 2)
                            LuaPlatformTests.Raise(PlayerWindow.Form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 40, 40, 0));
                        player.StartRendering(PlayerWindow.Width, PlayerWindow.Height);
                        scripts.RunCode("node:execute(2)");
                        player.EndRendering();
                        // Frame 1 is measured before the mouse moves and frame 3 after it, into
                        // found[0] and found[1].
                        if (frame == 1 || frame == 3)
                            found[frame / 2] = Count();
                    }
                    scripts.RunCode("node:shutdown()");
                    return found;
                }
                finally
                {
                    player.PreFrameExecutionRequested -= enqueue;
                    Environment.CurrentDirectory = cwd;
                }
            });
            // [yellow subtitle pixels, white slider pixels] without and with the bar.
            Assert.True(counts[0][0] > 10, "subtitle drawn");
            Assert.Equal(0, counts[0][1]);
            Assert.True(counts[1][1] > 5, "bar drawn after the mouse moved");
            Assert.True(counts[1][0] > 10, "subtitle drawn above the bar");
        }

        /// <summary>
        /// Yellow pixels anywhere and white pixels in the bottom 75 rows of the frame just shown.
        /// </summary>
        private static int[] Count()
        {
            var frame = new byte[PlayerWindow.Width * PlayerWindow.Height * 4];
            // GL's ReadPixels fills rows from the bottom of the frame, so row < 75 picks the
            // bottom rows where the bar is.
            OpenGL.GL.ReadPixels(0, 0, PlayerWindow.Width, PlayerWindow.Height, OpenGL.PixelFormat.Rgba, OpenGL.PixelType.UnsignedByte, frame);
            var pixels = Enumerable.Range(0, frame.Length / 4).Select(i => new { row = i / PlayerWindow.Width, r = frame[i * 4], g = frame[i * 4 + 1], b = frame[i * 4 + 2] }).ToArray();
            return new[]
            {
                pixels.Count(p => p.r > 120 && p.g > 120 && p.b < 60),
                pixels.Count(p => p.row < 75 && p.r > 200 && p.g > 200 && p.b > 200)
            };
        }

        [Fact]
        public void UiTimeShowsMinutesAndSecondsWithoutHours()
        {
            // ToUiText is private, so the test reaches it through reflection.
            var toUiText = typeof(Player_UI).GetMethod("ToUiText", BindingFlags.NonPublic | BindingFlags.Static);
            // 3725.9 s is 62 min 5 s. The hours are left out and the minutes kept below 60, which
            // gives "02:05", and 59.99 truncates to 59 rather than rounding.
            Assert.Equal("02:05", toUiText.Invoke(null, new object[] { 3725.9 }));
            Assert.Equal("00:59", toUiText.Invoke(null, new object[] { 59.99 }));
        }
    }
}
