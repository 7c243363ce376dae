/*
 * Draws Dear ImGui through ImGui.NET with OpenGL, fed each frame from an ImGuiContext snapshot of
 * the window. Init creates the single ImGui context, the shader program, the buffers and the font
 * texture, and Shutdown tears them down again; both are guarded by whether _context is set. Each
 * frame, NewFrame queues size, time, focus and mouse input and starts the frame; widgets are then
 * issued through the thin wrappers and PlayerSlider; finally Render ends the frame and replays its
 * draw lists. Render saves the GL state it changes and restores it afterwards. The static fields
 * are shared by all of these calls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using OpenGL;
using Syvidor.Daltavia.Stubble.Services.Interop;
using N = ImGuiNET;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// What the renderer knows of the window for one ImGui frame.
    /// </summary>
    [ComVisible(false)]
    public class ImGuiContext
    {
        /// <summary>
        /// Width and Height become io.DisplaySize in NewFrame, and Render reads that size back to
        /// build its projection and scissor rectangles.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Sent to ImGui as a focus event on every NewFrame.
        /// </summary>
        public bool IsWindowFocused { get; set; }
        /// <summary>
        /// Left, middle, right, then the two extra buttons.
        /// </summary>
        public bool[] MouseDown { get; set; }
        /// <summary>
        /// Passed unchanged as the mouse position event, so it must be in the same space as Width
        /// and Height.
        /// </summary>
        public Point MouseLocation { get; set; }
    }

    /// <summary>
    /// The player's immediate-mode GUI: Dear ImGui through ImGui.NET, drawn with OpenGL into the
    /// render window at the end of each frame. Init, NewFrame and Render run on the GL thread with
    /// the context current.
    /// </summary>
    [ComVisible(false)]
    public static class ImGui
    {
        /// <summary>
        /// GLSL 1.30 vertex stage: transforms the 2D position by ProjMtx and passes UV and colour
        /// through to the fragment stage.
        /// </summary>
        private const string VertexShaderSource = @"#version 130
uniform mat4 ProjMtx;
in vec2 Position;
in vec2 UV;
in vec4 Color;
out vec2 Frag_UV;
out vec4 Frag_Color;
void main()
{
    Frag_UV = UV;
    Frag_Color = Color;
    gl_Position = ProjMtx * vec4(Position.xy, 0, 1);
}";

        /// <summary>
        /// Multiplies the vertex colour by the bound texture's sample. For glyphs the font atlas
        /// supplies the alpha.
        /// </summary>
        private const string FragmentShaderSource = @"#version 130
uniform sampler2D Texture;
in vec2 Frag_UV;
in vec4 Frag_Color;
out vec4 Out_Color;
void main()
{
    Out_Color = Frag_Color * texture(Texture, Frag_UV.st);
}";

        /// <summary>
        /// 8 bytes of float position, 8 of float UV and 4 colour bytes make 20; Render's attribute
        /// offsets 0, 8 and 16 follow this layout.
        /// </summary>
        private const int VertexSize = 20; // ImDrawVert: pos, uv, packed colour

        /// <summary>
        /// Non-zero exactly between Init and Shutdown; both methods check it, so repeated calls to
        /// either do nothing.
        /// </summary>
        private static IntPtr _context;
        /// <summary>
        /// Measures the time between NewFrame calls. Init restarts it, so the first frame's delta
        /// counts from Init.
        /// </summary>
        private static readonly Stopwatch FrameClock = new Stopwatch();
        /// <summary>
        /// GL object names. Zero means none exists; DeleteDeviceObjects sets them all back to zero,
        /// and CreateFontsTexture uses that to decide whether an old texture must be freed.
        /// </summary>
        private static uint _program, _vertexShader, _fragmentShader, _vertexArray, _vertexBuffer, _indexBuffer, _fontTexture;
        /// <summary>
        /// Uniform and attribute locations looked up once after linking in CreateDeviceObjects and
        /// reused on every Render.
        /// </summary>
        private static int _projectionLocation, _textureLocation, _positionLocation, _uvLocation, _colorLocation;
        /// <summary>
        /// Static, so once EnableCenteredText runs, every Text call in every window is centred
        /// until DisableCenteredText.
        /// </summary>
        private static bool _centeredText;

        public static ImGuiIO IO { get; } = new ImGuiIO();
        public static ImGuiStyle Style { get; } = new ImGuiStyle();

        #region Lifetime

        /// <summary>
        /// Creates the GUI context for the window and its GL objects. Does nothing while a context
        /// exists.
        /// </summary>
        public static void Init(IntPtr windowHandle)
        {
            // Keeps the first context when Init is called again, so GL objects are never created
            // twice.
            if (_context != IntPtr.Zero)
                return;
            _context = N.ImGui.CreateContext();
            // The context must be current before GetIO and GetMainViewport, which act on the
            // current context.
            N.ImGui.SetCurrentContext(_context);
            var io = N.ImGui.GetIO();
            io.BackendFlags |= N.ImGuiBackendFlags.HasMouseCursors;
            var viewport = N.ImGui.GetMainViewport();
            viewport.PlatformHandleRaw = windowHandle;
            N.ImGui.StyleColorsDark();
            // The default font must be in the atlas before CreateFontsTexture builds and uploads
            // it.
            io.Fonts.AddFontDefault();
            CreateDeviceObjects();
            CreateFontsTexture();
            FrameClock.Restart();
        }

        public static void Shutdown()
        {
            if (_context == IntPtr.Zero)
                return;
            // GL objects are deleted while the GL context can still be used, before the ImGui
            // context goes away.
            DeleteDeviceObjects();
            N.ImGui.DestroyContext(_context);
            _context = IntPtr.Zero;
            // The unmanaged buffers in ImFontAtlas.UnownedFontData are freed only after
            // DestroyContext. The list is then cleared so they can't be freed a second time.
            ImFontAtlas.UnownedFontData.ForEach(Marshal.FreeHGlobal);
            ImFontAtlas.UnownedFontData.Clear();
        }

        /// <summary>
        /// Builds the font atlas and uploads it as the font texture, replacing the one before.
        /// </summary>
        public static void CreateFontsTexture()
        {
            var fonts = N.ImGui.GetIO().Fonts;
            // Builds the atlas if needed and returns its RGBA pixels, 4 bytes per pixel, width x
            // height.
            fonts.GetTexDataAsRGBA32(out IntPtr pixels, out int width, out int height);
            // Rebuilding the fonts frees the old texture first, so repeated calls don't leave
            // unused textures behind.
            if (_fontTexture != 0)
                GL.DeleteTextures(1, new[] { _fontTexture });
            var textures = new uint[1];
            GL.GenTextures(1, textures);
            _fontTexture = textures[0];
            var lastTexture = new int[1];
            // Saves the current 2D binding and restores it after the upload, so the caller's
            // texture stays bound.
            GL.GetIntegerv(GetIntegerMode.TextureBinding2D, lastTexture);
            GL.BindTexture(TextureTarget.Texture2D, _fontTexture);
            GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)InterpolationMode.Linear);
            GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)InterpolationMode.Linear);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            GL.BindTexture(TextureTarget.Texture2D, (uint)lastTexture[0]);
            // Draw commands that use the font carry this texture name as TextureId, which Render
            // binds before drawing.
            fonts.SetTexID((IntPtr)_fontTexture);
        }

        #endregion

        #region Frame

        public static void NewFrame(ImGuiContext context)
        {
            var io = N.ImGui.GetIO();
            io.DisplaySize = new System.Numerics.Vector2(context.Width, context.Height);
            // ImGui requires a positive delta, so two NewFrame calls within one clock tick give
            // 0.0001 s instead of 0.
            io.DeltaTime = Math.Max((float)FrameClock.Elapsed.TotalSeconds, 1e-4f);
            FrameClock.Restart();
            // These are queued input events; ImGui applies them when NewFrame is called below, so
            // that call must come last.
            io.AddFocusEvent(context.IsWindowFocused);
            io.AddMousePosEvent(context.MouseLocation.X, context.MouseLocation.Y);
            // One event per entry of MouseDown, with the array index used as the ImGui button
            // number; the array must be set.
            for (int button = 0; button < context.MouseDown.Length; button++)
                io.AddMouseButtonEvent(button, context.MouseDown[button]);
            N.ImGui.NewFrame();
        }

        /// <summary>
        /// Ends the frame and draws it into the bound framebuffer. The GL state it touches is put
        /// back afterwards, so the state the player's objects remember stays true.
        /// </summary>
        public static void Render()
        {
            // Ends the ImGui frame even when nothing is drawn below, so the next NewFrame starts
            // cleanly.
            N.ImGui.Render();
            var drawData = N.ImGui.GetDrawData();
            int width = (int)drawData.DisplaySize.X, height = (int)drawData.DisplaySize.Y;
            // A minimised window gives zero size; the method returns before touching any GL state,
            // so nothing needs restoring.
            if (width <= 0 || height <= 0)
                return;

            // Four ints because GetIntegerv may write several values for some queries; only the
            // first is read for these single-value ones.
            var state = new int[4];
            GL.GetIntegerv(GetIntegerMode.CurrentProgram, state);
            int lastProgram = state[0];
            GL.GetIntegerv(GetIntegerMode.ActiveTexture, state);
            var lastActiveTexture = (TextureUnit)state[0];
            // Unit 0 is made active before its binding is read, so the saved texture is the one
            // the draw loop overwrites. The previous active unit is restored at the end.
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.GetIntegerv(GetIntegerMode.TextureBinding2D, state);
            int lastTexture = state[0];
            GL.GetIntegerv(GetIntegerMode.ArrayBufferBinding, state);
            int lastArrayBuffer = state[0];
            GL.GetIntegerv(GetIntegerMode.VertexArrayBinding, state);
            int lastVertexArray = state[0];
            GL.GetIntegerv(GetIntegerMode.BlendSrc, state);
            var lastBlendSrc = (BlendCap)state[0];
            GL.GetIntegerv(GetIntegerMode.BlendDst, state);
            var lastBlendDst = (BlendCap)state[0];
            var lastViewport = new int[4];
            GL.GetIntegerv(GetIntegerMode.Viewport, lastViewport);
            bool lastBlend = GL.IsEnabled(EnableCap.Blend), lastCullFace = GL.IsEnabled(EnableCap.CullFace);
            bool lastDepthTest = GL.IsEnabled(EnableCap.DepthTest), lastScissorTest = GL.IsEnabled(EnableCap.ScissorTest);

            // ImGui's triangles need alpha blending, must not be culled or depth tested, and rely
            // on the scissor test for clipping.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendCap.SrcAlpha, BlendCap.OneMinusSrcAlpha);
            GL.Disable(EnableCap.CullFace);
            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.ScissorTest);
            GL.Viewport(0, 0, width, height);

            // Orthographic projection from ImGui's display rectangle to clip space, written column
            // by column with y flipped. For example, with l 0, r 800, t 0, b 600, x 0 maps to -1,
            // x 800 to 1, y 0 to +1 (top) and y 600 to -1.
            float l = drawData.DisplayPos.X, r = l + drawData.DisplaySize.X, t = drawData.DisplayPos.Y, b = t + drawData.DisplaySize.Y;
            var projection = new[]
            {
                2f / (r - l), 0, 0, 0,
                0, 2f / (t - b), 0, 0,
                0, 0, -1, 0,
                (r + l) / (l - r), (t + b) / (b - t), 0, 1
            };
            GL.UseProgram(_program);
            // The sampler reads texture unit 0, which was made active above.
            GL.Uniform1i(_textureLocation, 0);
            GL.UniformMatrix4fv(_projectionLocation, 1, Boole.False, projection);
            GL.BindVertexArray(_vertexArray);
            GL.BindBuffer(VertexBufferObject.ArrayBuffer, _vertexBuffer);
            // The element buffer binding is stored in the bound vertex array, so restoring the
            // vertex array also restores it.
            GL.BindBuffer(VertexBufferObject.ElementArrayBuffer, _indexBuffer);
            GL.EnableVertexAttribArray(_positionLocation);
            GL.EnableVertexAttribArray(_uvLocation);
            GL.EnableVertexAttribArray(_colorLocation);
            GL.VertexAttribPointer(_positionLocation, 2, PointerType.Float, 0, VertexSize, 0);
            GL.VertexAttribPointer(_uvLocation, 2, PointerType.Float, 0, VertexSize, 8);
            // The colour attribute is normalised (the 1 argument), so its bytes 0..255 arrive in
            // the shader as 0..1.
            GL.VertexAttribPointer(_colorLocation, 4, PointerType.UnsignedByte, 1, VertexSize, 16);

            for (int n = 0; n < drawData.CmdListsCount; n++)
            {
                var commands = drawData.CmdListsRange[n];
                // Each draw list's vertices and 16-bit indices are uploaded again into the same
                // two buffers with StreamDraw before its commands are drawn.
                GL.BufferData(VertexBufferObject.ArrayBuffer, commands.VtxBuffer.Size * VertexSize, commands.VtxBuffer.Data, VertexBufferObject.StreamDraw);
                GL.BufferData(VertexBufferObject.ElementArrayBuffer, commands.IdxBuffer.Size * sizeof(ushort), commands.IdxBuffer.Data, VertexBufferObject.StreamDraw);
                for (int i = 0; i < commands.CmdBuffer.Size; i++)
                {
                    var command = commands.CmdBuffer[i];
                    if (command.UserCallback != IntPtr.Zero)
                        continue;
                    var clip = command.ClipRect;
                    // ClipRect holds min x, min y, max x and max y; an empty or inverted rectangle
                    // draws nothing, so it is skipped.
                    if (clip.Z <= clip.X || clip.W <= clip.Y)
                        continue;
                    // GL's scissor origin is bottom-left. For example, with height 600, t 0 and a
                    // clip from y 20 to 100, the box starts at y 500 and is 80 high.
                    GL.Scissor((int)(clip.X - l), (int)(height - (clip.W - t)), (int)(clip.Z - clip.X), (int)(clip.W - clip.Y));
                    GL.BindTexture(TextureTarget.Texture2D, (uint)command.TextureId);
                    // IdxOffset counts indices, so it is multiplied by 2 bytes per index to give
                    // the byte offset into the element buffer.
                    GL.DrawElements(BeginMode.Triangles, (int)command.ElemCount, DrawElementsType.UnsignedShort, (int)command.IdxOffset * sizeof(ushort));
                }
            }

            // Puts back everything saved above, so GL objects elsewhere in the player still see
            // the state they set.
            GL.BindVertexArray((uint)lastVertexArray);
            GL.BindBuffer(VertexBufferObject.ArrayBuffer, (uint)lastArrayBuffer);
            GL.BindTexture(TextureTarget.Texture2D, (uint)lastTexture);
            GL.ActiveTexture(lastActiveTexture);
            GL.UseProgram((uint)lastProgram);
            GL.BlendFunc(lastBlendSrc, lastBlendDst);
            SetEnabled(EnableCap.Blend, lastBlend);
            SetEnabled(EnableCap.CullFace, lastCullFace);
            SetEnabled(EnableCap.DepthTest, lastDepthTest);
            SetEnabled(EnableCap.ScissorTest, lastScissorTest);
            GL.Viewport(lastViewport[0], lastViewport[1], lastViewport[2], lastViewport[3]);
        }

        #endregion

        #region Widgets

        /// <summary>
        /// The local enums are cast to ImGui.NET's by numeric value, so their members must keep
        /// ImGui.NET's numbering.
        /// </summary>
        public static bool Begin(string name, ref bool open, ImGuiWindowFlags flags) => N.ImGui.Begin(name, ref open, (N.ImGuiWindowFlags)flags);
        public static void End() => N.ImGui.End();
        public static void SetNextWindowBgAlpha(float alpha) => N.ImGui.SetNextWindowBgAlpha(alpha);
        public static void SetWindowPos(ImVec2 pos, ImGuiCond cond) => N.ImGui.SetWindowPos(pos, (N.ImGuiCond)cond);
        public static void SetWindowSize(ImVec2 size, ImGuiCond cond) => N.ImGui.SetWindowSize(size, (N.ImGuiCond)cond);
        public static ImVec2 GetWindowContentRegionMax() => N.ImGui.GetWindowContentRegionMax();
        public static void SameLine(float offsetFromStartX) => N.ImGui.SameLine(offsetFromStartX);
        public static float GetCursorPosX() => N.ImGui.GetCursorPosX();
        public static float GetCursorPosY() => N.ImGui.GetCursorPosY();
        public static void SetCursorPosY(float y) => N.ImGui.SetCursorPosY(y);
        public static void PushItemWidth(float width) => N.ImGui.PushItemWidth(width);
        public static void PopItemWidth() => N.ImGui.PopItemWidth();
        public static float CalcItemWidth() => N.ImGui.CalcItemWidth();
        public static ImVec2 CalcTextSize(string text) => N.ImGui.CalcTextSize(text);
        public static ImVec2 GetItemRectMin() => N.ImGui.GetItemRectMin();
        public static bool IsItemHovered() => N.ImGui.IsItemHovered();
        public static void PushFont(ImFont font) => N.ImGui.PushFont(font.Native);
        public static void PopFont() => N.ImGui.PopFont();
        public static void PushStyleColor(ImGuiCol col, ImVec4 color) => N.ImGui.PushStyleColor((N.ImGuiCol)col, color);
        public static void PopStyleColor() => N.ImGui.PopStyleColor();
        public static bool Button(string label) => N.ImGui.Button(label);
        public static bool Button(string label, ImVec2 size) => N.ImGui.Button(label, size);
        /// <summary>
        /// The item count passed to ImGui is always the full array length.
        /// </summary>
        public static bool Combo(string label, ref int currentItem, string[] items) => N.ImGui.Combo(label, ref currentItem, items, items.Length);
        public static void BeginTooltip() => N.ImGui.BeginTooltip();
        public static void EndTooltip() => N.ImGui.EndTooltip();
        public static void SetTooltip(string text) => N.ImGui.SetTooltip(text);

        /// <summary>
        /// The text is a printf format, so "%%" shows one percent sign.
        /// </summary>
        public static void Text(string text) => TextColored(N.ImGui.GetStyle().Colors[(int)N.ImGuiCol.Text], text);

        /// <summary>
        /// Between EnableCenteredText and DisableCenteredText every line is centred in the window.
        /// </summary>
        public static void TextColored(ImVec4 color, string text) => TextColored((System.Numerics.Vector4)color, text);

        /// <summary>
        /// Read by the private TextColored, so it affects both Text and TextColored.
        /// </summary>
        public static void EnableCenteredText() => _centeredText = true;
        public static void DisableCenteredText() => _centeredText = false;

        /// <summary>
        /// A slider drawn as a bar of the given thickness with a round grab grabSize pixels across,
        /// as wide as the item width. The grab travels the width less one grab. Dragging or
        /// clicking sets value between min and max; returns true when that changed it.
        /// </summary>
        public static bool PlayerSlider(string label, int grabSize, float barThickness, ref float value, float min, float max, string format)
        {
            // The slider's hit area is an invisible button that is the item width wide and
            // grabSize high; ImGui tracks hover and drag through it.
            float width = N.ImGui.CalcItemWidth();
            var pos = N.ImGui.GetCursorScreenPos();
            N.ImGui.InvisibleButton(label, new System.Numerics.Vector2(width, grabSize));
            bool hovered = N.ImGui.IsItemHovered(), active = N.ImGui.IsItemActive();
            // Keeps the divisor at least 1 when the item is no wider than the grab.
            float travel = Math.Max(1f, width - grabSize);
            bool changed = false;
            // The value is only written while the button is held. A zero range leaves value
            // untouched.
            if (active && max != min)
            {
                // The mouse x is measured from the grab centre's leftmost position and clamped to
                // 0..1. For example, width 200 and grab 20 give a travel of 180; the mouse 100 px
                // from the left gives (100 - 10) / 180 = 0.5, which is 5 for min 0 and max 10.
                float t = Math.Max(0f, Math.Min(1f, (N.ImGui.GetIO().MousePos.X - pos.X - grabSize / 2f) / travel));
                float newValue = min + t * (max - min);
                // Holding the grab still yields the same value and returns false.
                changed = newValue != value;
                value = newValue;
            }
            // The grab position comes from value itself, clamped, so a value outside min..max is
            // drawn at the nearer end.
            float fraction = max != min ? Math.Max(0f, Math.Min(1f, (value - min) / (max - min))) : 0f;
            // The grab centre runs from half a grab in from the left to half a grab in from the
            // right edge.
            float centerY = pos.Y + grabSize / 2f, grabX = pos.X + grabSize / 2f + fraction * travel;
            var drawList = N.ImGui.GetWindowDrawList();
            var bar = active ? N.ImGuiCol.FrameBgActive : hovered ? N.ImGuiCol.FrameBgHovered : N.ImGuiCol.FrameBg;
            drawList.AddRectFilled(new System.Numerics.Vector2(pos.X + grabSize / 2f, centerY - barThickness / 2), new System.Numerics.Vector2(pos.X + width - grabSize / 2f, centerY + barThickness / 2), N.ImGui.GetColorU32(bar), barThickness / 2);
            // The filled part of the bar runs from its left end to the grab centre, drawn over the
            // full bar.
            drawList.AddRectFilled(new System.Numerics.Vector2(pos.X + grabSize / 2f, centerY - barThickness / 2), new System.Numerics.Vector2(grabX, centerY + barThickness / 2), N.ImGui.GetColorU32(N.ImGuiCol.SliderGrab), barThickness / 2);
            // Drawn last so the grab lies on top of both bars.
            drawList.AddCircleFilled(new System.Numerics.Vector2(grabX, centerY), grabSize / 2f, N.ImGui.GetColorU32(active ? N.ImGuiCol.SliderGrabActive : N.ImGuiCol.SliderGrab));
            return changed;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// When centring, each line of text is measured and placed on its own. For example, a 100
        /// px line in a 400 px window starts at x 150; a line wider than the window starts at 0.
        /// </summary>
        private static void TextColored(System.Numerics.Vector4 color, string text)
        {
            if (!_centeredText)
            {
                N.ImGui.TextColored(color, text);
                return;
            }
            float windowWidth = N.ImGui.GetWindowWidth();
            foreach (var line in text.Split('\n'))
            {
                N.ImGui.SetCursorPosX(Math.Max(0f, (windowWidth - N.ImGui.CalcTextSize(line).X) / 2f));
                N.ImGui.TextColored(color, line);
            }
        }

        private static void SetEnabled(EnableCap cap, bool enabled)
        {
            if (enabled)
                GL.Enable(cap);
            else
                GL.Disable(cap);
        }

        /// <summary>
        /// Compiles both shaders, links them and looks up the locations Render uses, then creates
        /// the vertex buffer, index buffer and vertex array. Init runs this before
        /// CreateFontsTexture.
        /// </summary>
        private static void CreateDeviceObjects()
        {
            _vertexShader = CompileShader(ShaderType.VertexShader, VertexShaderSource);
            _fragmentShader = CompileShader(ShaderType.FragmentShader, FragmentShaderSource);
            _program = GL.CreateProgram();
            GL.AttachShader(_program, _vertexShader);
            GL.AttachShader(_program, _fragmentShader);
            GL.LinkProgram(_program);
            _projectionLocation = GL.GetUniformLocation(_program, "ProjMtx");
            _textureLocation = GL.GetUniformLocation(_program, "Texture");
            _positionLocation = GL.GetAttribLocation(_program, "Position");
            _uvLocation = GL.GetAttribLocation(_program, "UV");
            _colorLocation = GL.GetAttribLocation(_program, "Color");
            _vertexBuffer = GL.GenerateBuffer();
            _indexBuffer = GL.GenerateBuffer();
            _vertexArray = GL.GenerateVertexArray();
        }

        private static uint CompileShader(ShaderType type, string source)
        {
            uint shader = GL.CreateShader(type);
            GL.ShaderSource(shader, 1, new[] { source }, 0);
            GL.CompileShader(shader);
            return shader;
        }

        /// <summary>
        /// Shaders are detached before deletion, and every name is reset to zero so a later Init
        /// starts from nothing and CreateFontsTexture doesn't delete a stale texture.
        /// </summary>
        private static void DeleteDeviceObjects()
        {
            GL.DeleteVertexArray(_vertexArray);
            GL.DeleteBuffer(_vertexBuffer);
            GL.DeleteBuffer(_indexBuffer);
            GL.DetachShader(_program, _vertexShader);
            GL.DetachShader(_program, _fragmentShader);
            GL.DeleteShader(_vertexShader);
            GL.DeleteShader(_fragmentShader);
            GL.DeleteProgram(_program);
            GL.DeleteTextures(1, new[] { _fontTexture });
            _vertexArray = _vertexBuffer = _indexBuffer = _vertexShader = _fragmentShader = _program = _fontTexture = 0;
        }

        #endregion
    }
}
