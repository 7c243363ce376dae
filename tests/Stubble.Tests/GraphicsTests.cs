using OpenGL;
using Xunit;

namespace Stubble.Tests
{
    public class GraphicsTests
    {
        [Fact]
        public void RendererStartsAFrameThatClearsTheWindow()
        {
            var pixel = PlayerWindow.Run(() =>
            {
                PlayerWindow.Player.StartRendering(PlayerWindow.Width, PlayerWindow.Height);
                var clear = PlayerWindow.Pixel(10, 10);
                PlayerWindow.Player.EndRendering();
                return clear;
            });
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, pixel);
        }
    }
}
