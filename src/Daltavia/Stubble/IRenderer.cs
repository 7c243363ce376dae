using System;

namespace Syvidor.Daltavia.Stubble
{
    public enum RendererKind
    {
        Classic,
        VeldridGl
    }

    /// <summary>
    /// Owns the GL context of the render window and frames each drawn picture.
    /// </summary>
    public interface IRenderer
    {
        bool CanRender { get; }
        void Initialize(int width, int height);
        void Shutdown();
        void Invoke(Action action);
        void StartFrame(int viewportWidth, int viewportHeight, bool renderOk = true);
        void EndFrame();
    }
}
