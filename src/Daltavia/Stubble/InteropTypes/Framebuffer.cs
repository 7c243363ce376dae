using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    /// <summary>
    /// Render target with a colour texture that shaders can sample, and optionally a depth
    /// buffer. Call discard on the GL thread when done.
    /// </summary>
    [ComVisible(false)]
    public class Framebuffer
    {
        public uint frameBuffer;
        public int width;
        public int height;
        public Texture colorTexture;
        private uint _depthBuffer;
        private readonly int[] _oldvp = new int[4];

        private bool WouldLeak => frameBuffer != 0U || _depthBuffer != 0U;

        /// <summary>
        /// Same deferred-discard scheme as the other GL objects. The colour texture has a finalizer
        /// of its own.
        /// </summary>
        ~Framebuffer()
        {
            if (WouldLeak && !DemoPlayer.Instance.RequestPreFrameExecution(discard))
            {
                DemoPlayer.Instance.Log?.Error($"Detected leaks while collecting instance of type {GetType()}:");
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Framebuffer, frameBuffer);
                OpenGL.GL.ReportAsLeakIfAvailable(OpenGL.ObjectType.Renderbuffer, _depthBuffer);
            }
        }

        /// <summary>
        /// A framebuffer with depth and a linearly filtered colour texture.
        /// </summary>
        public static Framebuffer make(int ww, int hh)
        {
            var f = new Framebuffer();
            f.initialize(ww, hh, true, true);
            return f;
        }

        /// <summary>
        /// Sizes below 1 are raised to 1. The framebuffer binding is reset to 0 afterwards, and an
        /// incomplete framebuffer throws.
        /// </summary>
        public void initialize(int ww, int hh, bool withDepth, bool linearFiltering)
        {
            if (ww < 1) ww = 1;
            if (hh < 1) hh = 1;
            width = ww;
            height = hh;

            colorTexture = Texture.make(ww, hh);
            if (!linearFiltering)
                colorTexture.setInterpolation(OpenGL.InterpolationMode.Nearest, OpenGL.InterpolationMode.Nearest);

            frameBuffer = OpenGL.GL.GenerateFramebuffer();
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, frameBuffer);
            OpenGL.GL.FramebufferTexture2D(OpenGL.FramebufferTarget.Framebuffer, OpenGL.FramebufferAttachment.ColorAttachment0, OpenGL.TextureTarget.Texture2D, colorTexture.tex, 0);
            if (withDepth)
            {
                _depthBuffer = OpenGL.GL.GenerateRenderbuffer();
                OpenGL.GL.BindRenderbuffer(OpenGL.RenderbufferTarget.Renderbuffer, _depthBuffer);
                OpenGL.GL.RenderbufferStorage(OpenGL.RenderbufferTarget.Renderbuffer, OpenGL.PixelInternalFormat.DepthComponent24, ww, hh);
                OpenGL.GL.BindRenderbuffer(OpenGL.RenderbufferTarget.Renderbuffer, 0);
                OpenGL.GL.FramebufferRenderbuffer(OpenGL.FramebufferTarget.Framebuffer, OpenGL.FramebufferAttachment.DepthAttachment, OpenGL.RenderbufferTarget.Renderbuffer, _depthBuffer);
            }

            var status = OpenGL.GL.CheckFramebufferStatus(OpenGL.FramebufferTarget.Framebuffer);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);
            if (status != OpenGL.FramebufferErrorCode.FramebufferComplete)
                throw new Exception("framebuffer incomplete");
        }

        /// <summary>
        /// Clears whatever framebuffer is bound, so call it after bind().
        /// </summary>
        public void clear(float r, float g, float b, float a)
        {
            OpenGL.GL.ClearColor(r, g, b, a);
            OpenGL.GL.Clear(OpenGL.ClearBufferMask.ColorBufferBit | OpenGL.ClearBufferMask.DepthBufferBit);
        }

        public void clear(vec4 color)
        {
            clear(color.x, color.y, color.z, color.w);
        }

        /// <summary>
        /// Saves the viewport for unbind and sets it to the whole framebuffer.
        /// </summary>
        public void bind()
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, frameBuffer);
            if (frameBuffer != 0)
            {
                OpenGL.GL.GetIntegerv(OpenGL.GetIntegerMode.Viewport, _oldvp);
                OpenGL.GL.Viewport(0, 0, width, height);
            }
        }

        public void unbind()
        {
            if (frameBuffer != 0)
            {
                OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);
                OpenGL.GL.Viewport(_oldvp[0], _oldvp[1], _oldvp[2], _oldvp[3]);
            }
        }

        /// <summary>
        /// Copies colour and depth into fb over this framebuffer's width x height rectangle.
        /// Read and draw bindings are left at 0.
        /// </summary>
        public void blit(Framebuffer fb)
        {
            blitTo(fb.frameBuffer);
        }

        /// <summary>
        /// Copies into the window's framebuffer.
        /// </summary>
        public void blit()
        {
            blitTo(0);
        }

        private void blitTo(uint target)
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, frameBuffer);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, target);
            OpenGL.GL.BlitFramebuffer(0, 0, width, height, 0, 0, width, height, OpenGL.ClearBufferMask.ColorBufferBit | OpenGL.ClearBufferMask.DepthBufferBit, OpenGL.TextureMinFilter.Nearest);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.ReadFramebuffer, 0);
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.DrawFramebuffer, 0);
        }

        /// <summary>
        /// Deletes the framebuffer, its depth buffer and its colour texture; repeated calls do
        /// nothing.
        /// </summary>
        public void discard()
        {
            OpenGL.GL.BindFramebuffer(OpenGL.FramebufferTarget.Framebuffer, 0);
            if (frameBuffer != 0U)
            {
                OpenGL.GL.DeleteFramebuffer(frameBuffer);
                frameBuffer = 0U;
            }
            if (_depthBuffer != 0U)
            {
                OpenGL.GL.DeleteRenderbuffer(_depthBuffer);
                _depthBuffer = 0U;
            }
            colorTexture?.discard();
        }
    }
}
