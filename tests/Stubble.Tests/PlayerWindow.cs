using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using OpenGL;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Scripting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stubble.Tests
{
    /// <summary>
    /// A test that opens the player's window, which needs the native cimgui that ImGui.NET ships
    /// for linux-x64 only; elsewhere it is skipped with that reason.
    /// </summary>
    public sealed class WindowFactAttribute : FactAttribute
    {
        public WindowFactAttribute()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64)
                Skip = "ImGui.NET ships its native cimgui for linux-x64 only.";
        }
    }

    /// <summary>
    /// One window under Xvfb with the player joined to it as Program joins it (ScriptManager,
    /// FormsInputSource, StubbleRenderer, DemoPlayer), all on one thread that owns the GL context.
    /// Tests hand their GL work to Run.
    /// </summary>
    internal static class PlayerWindow
    {
        public const int Width = 320, Height = 180;
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly Lazy<bool> Started = new Lazy<bool>(Start);

        public static Form Form { get; private set; }
        public static FormsInputSource Input { get; private set; }
        public static ScriptManager Scripts { get; private set; }
        public static readonly List<string> Log = new List<string>();
        public static DemoPlayer Player => DemoPlayer.Instance;

        public static void Run(Action action)
        {
            _ = Started.Value;
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null)
                throw new AggregateException(failure);
        }

        public static T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// A fresh script state with the player's types registered, as a new demo gets.
        /// </summary>
        public static ScriptManager NewScripts(SubtitleChoices subtitles = null)
        {
            var log = new GenericLog(Add, Add, Add);
            Scripts = new ScriptManager(log);
            Player.Initialize(Scripts, log, Input, Player.Renderer, null, null, subtitles);
            return Scripts;
        }

        /// <summary>
        /// The RGBA bytes of one pixel of the bound framebuffer, counted from the bottom left.
        /// </summary>
        public static byte[] Pixel(int x, int y)
        {
            var pixel = new byte[4];
            GL.ReadPixels(x, y, 1, 1, OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, pixel);
            return pixel;
        }

        private static void Add(string line)
        {
            lock (Log)
                Log.Add(line);
        }

        private static bool Start()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Form = new Form { ClientSize = new Size(Width, Height), Text = "Stubble tests" };
                Form.Show();
                Application.DoEvents();
                Input = new FormsInputSource(Form);
                var renderer = new StubbleRenderer(Input, new GenericLog(Add, Add, Add), null);
                Player.Renderer = renderer;
                NewScripts();
                Player.RenderScale = new SizeF(1, 1);
                Player.InitializeRendering(Width, Height);
                ready.Set();
                while (true)
                {
                    if (Work.TryTake(out var action, 10))
                        action();
                    Application.DoEvents();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return true;
        }
    }
}
