/*
 * Picks the renderer for a configured kind: VeldridGl gets the Veldrid renderer and any other kind
 * gets the Stubble renderer, which is the only one that receives choice.
 */
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class RendererFactory
    {
        public static IRenderer Create(RendererKind kind, IInputSource inputSource, ILog log, SettingsChoice choice = null)
        {
            if (kind == RendererKind.VeldridGl) return new VeldridRenderer(inputSource, log);
            return new StubbleRenderer(inputSource, log, choice);
        }
    }
}
