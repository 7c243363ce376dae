/*
 * Typed OpenGL tokens: each member equals the GL constant of the same name, so a member can be
 * cast to the integer that GL calls expect. Each enum holds only the tokens this program uses.
 * Some values repeat across enums because GL uses one token for more than one purpose.
 */
using System;

namespace OpenGL
{
    public enum BeginMode
    {
        Triangles = 0x0004,
        Quads = 0x0007
    }

    public enum ShaderType
    {
        FragmentShader = 0x8B30,
        VertexShader = 0x8B31
    }

    public enum ShaderParameter
    {
        CompileStatus = 0x8B81,
        InfoLogLength = 0x8B84
    }

    public enum ProgramParameter
    {
        LinkStatus = 0x8B82,
        /// <summary>
        /// This is the same token as ShaderParameter.InfoLogLength, because GL uses one constant to
        /// query the log length of both shaders and programs.
        /// </summary>
        InfoLogLength = 0x8B84,
        ActiveUniforms = 0x8B86,
        ActiveAttributes = 0x8B89
    }

    public enum TextureTarget
    {
        Texture2D = 0x0DE1
    }

    public enum TextureUnit
    {
        Texture0 = 0x84C0
    }

    public enum TextureParameterName
    {
        TextureMagFilter = 0x2800,
        TextureMinFilter = 0x2801,
        TextureWrapS = 0x2802,
        TextureWrapT = 0x2803,
        /// <summary>
        /// This token comes from the anisotropic filtering extension, not core GL, so it works only
        /// where the driver offers that extension. The upper limit is read through
        /// GetIntegerMode.MaxTextureMaxAnisotropyExt.
        /// </summary>
        TextureMaxAnisotropyExt = 0x84FE
    }

    public enum PixelInternalFormat
    {
        /// <summary>
        /// Shares its value with PixelFormat.Rgba. As an internal format it leaves the storage
        /// precision to the driver, while Rgba8 asks for eight bits per channel.
        /// </summary>
        Rgba = 0x1908,
        Rgba8 = 0x8058,
        DepthComponent24 = 0x81A6,
        CompressedRgba = 0x84EE
    }

    public enum PixelFormat
    {
        DepthComponent = 0x1902,
        Rgba = 0x1908,
        Bgra = 0x80E1
    }

    public enum PixelType
    {
        UnsignedByte = 0x1401,
        Float = 0x1406
    }

    /// <summary>
    /// Texture filters: Mip is linear filtering between linearly filtered mipmaps.
    /// </summary>
    public enum InterpolationMode
    {
        Nearest = 0x2600,
        Linear = 0x2601,
        Mip = 0x2703
    }

    public enum WrapMode
    {
        Repeat = 0x2901,
        Clamp = 0x812F
    }

    public enum GetIntegerMode
    {
        BlendDst = 0x0BE0,
        BlendSrc = 0x0BE1,
        /// <summary>
        /// Viewport returns four integers (x, y, width, height), so a query for it needs room for
        /// four values; the other members here return one.
        /// </summary>
        Viewport = 0x0BA2,
        TextureBinding2D = 0x8069,
        ActiveTexture = 0x84E0,
        VertexArrayBinding = 0x85B5,
        MaxTextureMaxAnisotropyExt = 0x84FF,
        ArrayBufferBinding = 0x8894,
        CurrentProgram = 0x8B8D
    }

    /// <summary>
    /// Mixes buffer targets (ArrayBuffer, ElementArrayBuffer) with usage hints (StreamDraw,
    /// StaticDraw), which GL takes as different arguments of its buffer calls.
    /// </summary>
    public enum VertexBufferObject
    {
        ArrayBuffer = 0x8892,
        ElementArrayBuffer = 0x8893,
        StreamDraw = 0x88E0,
        StaticDraw = 0x88E4
    }

    public enum PointerType
    {
        UnsignedByte = 0x1401,
        Float = 0x1406
    }

    public enum DrawElementsType
    {
        UnsignedShort = 0x1403,
        UnsignedInt = 0x1405
    }

    public enum EnableCap
    {
        CullFace = 0x0B44,
        DepthTest = 0x0B71,
        Blend = 0x0BE2,
        ScissorTest = 0x0C11,
        DebugOutput = 0x92E0
    }

    /// <summary>
    /// Byte-sized to match GLboolean, which GL defines as an unsigned char, so a value can be read
    /// from or written to GL's one-byte booleans.
    /// </summary>
    public enum Boole : byte
    {
        False = 0,
        True = 1
    }

    public enum BlendCap
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 0x0302,
        OneMinusSrcAlpha = 0x0303,
        DstColor = 0x0306
    }

    /// <summary>
    /// Members combine with bitwise OR: DepthBufferBit | ColorBufferBit is 0x4100 and clears both
    /// buffers in one call.
    /// </summary>
    [Flags]
    public enum ClearBufferMask
    {
        DepthBufferBit = 0x0100,
        ColorBufferBit = 0x4000
    }

    public enum FramebufferTarget
    {
        ReadFramebuffer = 0x8CA8,
        DrawFramebuffer = 0x8CA9,
        Framebuffer = 0x8D40
    }

    public enum FramebufferAttachment
    {
        ColorAttachment0 = 0x8CE0,
        DepthAttachment = 0x8D00
    }

    public enum FramebufferErrorCode
    {
        FramebufferComplete = 0x8CD5
    }

    public enum RenderbufferTarget
    {
        Renderbuffer = 0x8D41
    }

    public enum TextureMinFilter
    {
        Nearest = 0x2600,
        Linear = 0x2601
    }

    public enum GenerateMipmapTarget
    {
        Texture2D = 0x0DE1
    }

    /// <summary>
    /// Object namespaces as the debug output names them.
    /// </summary>
    public enum ObjectType
    {
        Texture = 0x1702,
        Buffer = 0x82E0,
        Shader = 0x82E1,
        Program = 0x82E2,
        /// <summary>
        /// Framebuffer and Renderbuffer reuse the FramebufferTarget.Framebuffer and
        /// RenderbufferTarget.Renderbuffer tokens, as GL does when it names these object kinds.
        /// </summary>
        Framebuffer = 0x8D40,
        Renderbuffer = 0x8D41
    }

    public enum DebugSource
    {
        Api = 0x8246,
        WindowSystem = 0x8247,
        ShaderCompiler = 0x8248,
        ThirdParty = 0x8249,
        Application = 0x824A,
        Other = 0x824B
    }

    public enum DebugType
    {
        Error = 0x824C,
        DeprecatedBehavior = 0x824D,
        UndefinedBehavior = 0x824E,
        Portability = 0x824F,
        Performance = 0x8250,
        Other = 0x8251,
        Marker = 0x8268,
        PushGroup = 0x8269,
        PopGroup = 0x826A
    }

    public enum DebugSeverity
    {
        Notification = 0x826B,
        High = 0x9146,
        Medium = 0x9147,
        Low = 0x9148
    }
}
