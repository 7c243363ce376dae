/*
 * Binds the OpenGL functions the player uses and counts the GL objects it creates. OpenGL 1.1
 * entry points are imported from opengl32.dll. Newer ones are delegate fields filled by name
 * through reflection, so they stay null until loaded, and calling their wrappers earlier throws
 * NullReferenceException. Wrappers that create or delete shaders, programs, textures, buffers,
 * framebuffers and renderbuffers adjust a per-kind tally under a lock, which Statistics prints.
 * Once hooked, the debug callback turns each driver message into a managed string and raises
 * DebugOutputSent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace OpenGL
{
    /// <summary>
    /// Receives a debug message already converted from the driver's pointer and length into a
    /// string.
    /// </summary>
    public delegate void DebugOutputHandler(DebugSource source, DebugType type, uint id, DebugSeverity severity, string messageString);

    /// <summary>
    /// The player's OpenGL binding. OpenGL 1.1 functions come straight from opengl32.dll; later
    /// ones are the [GLExtension] fields, which GLExtensionLoader.LoadAll fills once a context is
    /// current. Every call needs the GL context current on the calling thread.
    /// </summary>
    public static unsafe class GL
    {
        private const string Lib = "opengl32.dll";

        /// <summary>
        /// Names passed to glGetString for the text properties below.
        /// </summary>
        private const int GL_VENDOR = 0x1F00;
        private const int GL_RENDERER = 0x1F01;
        private const int GL_VERSION = 0x1F02;
        private const int GL_EXTENSIONS = 0x1F03;
        private const int GL_SHADING_LANGUAGE_VERSION = 0x8B8C;

        /// <summary>
        /// Objects made and not yet deleted through this binding, by kind.
        /// </summary>
        private static readonly Dictionary<ObjectType, int> LiveObjects = new Dictionary<ObjectType, int>();

        /// <summary>
        /// Raised for every message of the GL debug output, on the thread that made the GL call.
        /// </summary>
        public static event DebugOutputHandler DebugOutputSent;

        #region OpenGL 1.1

        /// <summary>
        /// Imported directly because opengl32.dll exports the 1.1 functions, so no loader step is
        /// needed before using them.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glBegin")] public static extern void Begin(BeginMode mode);
        [DllImport(Lib, EntryPoint = "glEnd")] public static extern void End();
        [DllImport(Lib, EntryPoint = "glVertex2f")] public static extern void Vertex2f(float x, float y);
        [DllImport(Lib, EntryPoint = "glViewport")] public static extern void Viewport(int x, int y, int width, int height);
        [DllImport(Lib, EntryPoint = "glScissor")] public static extern void Scissor(int x, int y, int width, int height);
        [DllImport(Lib, EntryPoint = "glClearColor")] public static extern void ClearColor(float red, float green, float blue, float alpha);
        [DllImport(Lib, EntryPoint = "glClear")] public static extern void Clear(ClearBufferMask mask);
        [DllImport(Lib, EntryPoint = "glEnable")] public static extern void Enable(EnableCap cap);
        [DllImport(Lib, EntryPoint = "glDisable")] public static extern void Disable(EnableCap cap);
        /// <summary>
        /// Kept private; IsEnabled turns the Boole result into bool.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glIsEnabled")] private static extern Boole glIsEnabled(EnableCap cap);
        [DllImport(Lib, EntryPoint = "glBlendFunc")] public static extern void BlendFunc(BlendCap sfactor, BlendCap dfactor);
        [DllImport(Lib, EntryPoint = "glDepthMask")] public static extern void DepthMask(Boole flag);
        /// <summary>
        /// data must have room for every value pname returns, as GL writes that many ints into it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGetIntegerv")] public static extern void GetIntegerv(GetIntegerMode pname, int[] data);
        /// <summary>
        /// Returns a pointer to a string owned by GL, or zero on error.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGetString")] private static extern IntPtr glGetString(int name);
        [DllImport(Lib, EntryPoint = "glBindTexture")] public static extern void BindTexture(TextureTarget target, uint texture);
        /// <summary>
        /// Private so every texture made or deleted passes through GenTextures and DeleteTextures,
        /// which keep the tally.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGenTextures")] private static extern void glGenTextures(int n, uint[] textures);
        [DllImport(Lib, EntryPoint = "glDeleteTextures")] private static extern void glDeleteTextures(int n, uint[] textures);
        [DllImport(Lib, EntryPoint = "glTexParameteri")] public static extern void TexParameteri(TextureTarget target, TextureParameterName pname, int param);
        /// <summary>
        /// pixels may be IntPtr.Zero to allocate the level without uploading any data.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glTexImage2D")] public static extern void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels);
        /// <summary>
        /// pixels must hold width × height × bytes per pixel of format and type. For example,
        /// 640×480 RGBA unsigned bytes needs 1228800.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glReadPixels")] public static extern void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, byte[] pixels);
        [DllImport(Lib, EntryPoint = "glDrawElements")] private static extern void glDrawElements(BeginMode mode, int count, DrawElementsType type, IntPtr indices);

        /// <summary>
        /// Only Boole.True reads as true.
        /// </summary>
        public static bool IsEnabled(EnableCap cap) => glIsEnabled(cap) == Boole.True;

        public static void GenTextures(int n, uint[] textures)
        {
            glGenTextures(n, textures);
            // Adds n to the tally without checking the names GL returned; n must not exceed
            // textures.Length.
            Count(ObjectType.Texture, n);
        }

        public static void DeleteTextures(int n, uint[] textures)
        {
            glDeleteTextures(n, textures);
            // Subtracts n, so the tally stays right only when the names deleted were made through
            // GenTextures.
            Count(ObjectType.Texture, -n);
        }

        /// <summary>
        /// offset is the byte offset of the first index in the bound element array buffer.
        /// </summary>
        public static void DrawElements(BeginMode mode, int count, DrawElementsType type, int offset) => glDrawElements(mode, count, type, new IntPtr(offset));

        /// <summary>
        /// Each read queries GL again. PtrToStringAnsi turns a zero pointer into null.
        /// </summary>
        public static string Vendor => GetString(GL_VENDOR);
        public static string Renderer => GetString(GL_RENDERER);
        public static string Version => GetString(GL_VERSION);
        public static string ShadingLanguageVersion => GetString(GL_SHADING_LANGUAGE_VERSION);
        /// <summary>
        /// One space-separated string of extension names.
        /// </summary>
        public static string Extensions => GetString(GL_EXTENSIONS);

        private static string GetString(int name) => Marshal.PtrToStringAnsi(glGetString(name));

        #endregion

        #region Extensions

        /// <summary>
        /// The managed signatures the loaded entry points are called through. Each must match its
        /// GL function's C parameters, or the call passes wrong arguments.
        /// </summary>
        private delegate uint CreateShaderProc(ShaderType type);
        private delegate void ShaderSourceProc(uint shader, int count, string[] strings, IntPtr lengths);
        private delegate void UIntProc(uint name);
        private delegate void UIntUIntProc(uint first, uint second);
        private delegate uint CreateProc();
        private delegate void GetShaderivProc(uint shader, ShaderParameter pname, uint[] data);
        private delegate void GetProgramivProc(uint program, ProgramParameter pname, uint[] data);
        /// <summary>
        /// length receives the number of characters written, not counting the terminating null.
        /// </summary>
        private delegate void GetInfoLogProc(uint name, uint bufSize, out uint length, byte[] infoLog);
        private delegate int GetLocationProc(uint program, string name);
        private delegate void Uniform1fProc(int location, float v0);
        private delegate void Uniform2fProc(int location, float v0, float v1);
        private delegate void Uniform1iProc(int location, int v0);
        private delegate void Uniform1fvProc(int location, uint count, float[] value);
        private delegate void UniformMatrix4fvProc(int location, int count, Boole transpose, float[] value);
        private delegate void ActiveTextureProc(TextureUnit texture);
        private delegate void GenerateMipmapProc(GenerateMipmapTarget target);
        /// <summary>
        /// GenProc and DeleteProc pass a single uint by reference, so the wrappers always pass n =
        /// 1. A larger n would make GL write or read past that one value.
        /// </summary>
        private delegate void GenProc(int n, out uint name);
        private delegate void DeleteProc(int n, ref uint name);
        private delegate void BindBufferProc(VertexBufferObject target, uint buffer);
        /// <summary>
        /// size and offset are IntPtr because the C types are pointer-sized.
        /// </summary>
        private delegate void BufferDataProc(VertexBufferObject target, IntPtr size, IntPtr data, VertexBufferObject usage);
        private delegate void BufferSubDataProc(VertexBufferObject target, IntPtr offset, IntPtr size, IntPtr data);
        private delegate void EnableVertexAttribArrayProc(int index);
        private delegate void VertexAttribPointerProc(int index, int size, PointerType type, Boole normalized, int stride, IntPtr pointer);
        private delegate void BindFramebufferProc(FramebufferTarget target, uint framebuffer);
        private delegate void FramebufferRenderbufferProc(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbuffertarget, uint renderbuffer);
        private delegate void FramebufferTexture2DProc(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, uint texture, int level);
        private delegate FramebufferErrorCode CheckFramebufferStatusProc(FramebufferTarget target);
        private delegate void BlitFramebufferProc(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, TextureMinFilter filter);
        private delegate void BindRenderbufferProc(RenderbufferTarget target, uint renderbuffer);
        private delegate void RenderbufferStorageProc(RenderbufferTarget target, PixelInternalFormat internalformat, int width, int height);
        private delegate void RenderbufferStorageMultisampleProc(RenderbufferTarget target, int samples, PixelInternalFormat internalformat, int width, int height);
        /// <summary>
        /// OnDebugMessage reads the message using length, so the text ends where GL says it does.
        /// </summary>
        private delegate void DebugProc(DebugSource source, DebugType type, uint id, DebugSeverity severity, int length, IntPtr message, IntPtr userParam);
        private delegate void DebugMessageCallbackProc(DebugProc callback, IntPtr userParam);
        private delegate void DebugMessageInsertProc(DebugSource source, DebugType type, uint id, DebugSeverity severity, int length, string buf);
        /// <summary>
        /// Returns nonzero on success, marshalled as bool.
        /// </summary>
        private delegate bool SwapIntervalProc(int interval);

        // Assigned by GLExtensionLoader through reflection.
#pragma warning disable CS0649
        [GLExtension(Name = "glCreateShader")] private static CreateShaderProc glCreateShader;
        [GLExtension(Name = "glShaderSource")] private static ShaderSourceProc glShaderSource;
        [GLExtension(Name = "glCompileShader")] private static UIntProc glCompileShader;
        [GLExtension(Name = "glGetShaderiv")] private static GetShaderivProc glGetShaderiv;
        [GLExtension(Name = "glGetShaderInfoLog")] private static GetInfoLogProc glGetShaderInfoLog;
        [GLExtension(Name = "glDeleteShader")] private static UIntProc glDeleteShader;
        [GLExtension(Name = "glCreateProgram")] private static CreateProc glCreateProgram;
        [GLExtension(Name = "glAttachShader")] private static UIntUIntProc glAttachShader;
        [GLExtension(Name = "glDetachShader")] private static UIntUIntProc glDetachShader;
        [GLExtension(Name = "glLinkProgram")] private static UIntProc glLinkProgram;
        [GLExtension(Name = "glGetProgramiv")] private static GetProgramivProc glGetProgramiv;
        [GLExtension(Name = "glGetProgramInfoLog")] private static GetInfoLogProc glGetProgramInfoLog;
        [GLExtension(Name = "glDeleteProgram")] private static UIntProc glDeleteProgram;
        [GLExtension(Name = "glUseProgram")] private static UIntProc glUseProgram;
        [GLExtension(Name = "glGetAttribLocation")] private static GetLocationProc glGetAttribLocation;
        [GLExtension(Name = "glGetUniformLocation")] private static GetLocationProc glGetUniformLocation;
        [GLExtension(Name = "glUniform1f")] private static Uniform1fProc glUniform1f;
        [GLExtension(Name = "glUniform2f")] private static Uniform2fProc glUniform2f;
        [GLExtension(Name = "glUniform1i")] private static Uniform1iProc glUniform1i;
        [GLExtension(Name = "glUniform1fv")] private static Uniform1fvProc glUniform1fv;
        [GLExtension(Name = "glUniformMatrix4fv")] private static UniformMatrix4fvProc glUniformMatrix4fv;
        [GLExtension(Name = "glActiveTexture")] private static ActiveTextureProc glActiveTexture;
        [GLExtension(Name = "glGenerateMipmap")] private static GenerateMipmapProc glGenerateMipmap;
        [GLExtension(Name = "glGenBuffers")] private static GenProc glGenBuffers;
        [GLExtension(Name = "glDeleteBuffers")] private static DeleteProc glDeleteBuffers;
        [GLExtension(Name = "glBindBuffer")] private static BindBufferProc glBindBuffer;
        [GLExtension(Name = "glBufferData")] private static BufferDataProc glBufferData;
        [GLExtension(Name = "glBufferSubData")] private static BufferSubDataProc glBufferSubData;
        [GLExtension(Name = "glEnableVertexAttribArray")] private static EnableVertexAttribArrayProc glEnableVertexAttribArray;
        [GLExtension(Name = "glVertexAttribPointer")] private static VertexAttribPointerProc glVertexAttribPointer;
        [GLExtension(Name = "glGenVertexArrays")] private static GenProc glGenVertexArrays;
        [GLExtension(Name = "glDeleteVertexArrays")] private static DeleteProc glDeleteVertexArrays;
        [GLExtension(Name = "glBindVertexArray")] private static UIntProc glBindVertexArray;
        [GLExtension(Name = "glGenFramebuffers")] private static GenProc glGenFramebuffers;
        [GLExtension(Name = "glDeleteFramebuffers")] private static DeleteProc glDeleteFramebuffers;
        [GLExtension(Name = "glBindFramebuffer")] private static BindFramebufferProc glBindFramebuffer;
        [GLExtension(Name = "glFramebufferRenderbuffer")] private static FramebufferRenderbufferProc glFramebufferRenderbuffer;
        [GLExtension(Name = "glFramebufferTexture2D")] private static FramebufferTexture2DProc glFramebufferTexture2D;
        [GLExtension(Name = "glCheckFramebufferStatus")] private static CheckFramebufferStatusProc glCheckFramebufferStatus;
        [GLExtension(Name = "glBlitFramebuffer")] private static BlitFramebufferProc glBlitFramebuffer;
        [GLExtension(Name = "glGenRenderbuffers")] private static GenProc glGenRenderbuffers;
        [GLExtension(Name = "glDeleteRenderbuffers")] private static DeleteProc glDeleteRenderbuffers;
        [GLExtension(Name = "glBindRenderbuffer")] private static BindRenderbufferProc glBindRenderbuffer;
        [GLExtension(Name = "glRenderbufferStorage")] private static RenderbufferStorageProc glRenderbufferStorage;
        [GLExtension(Name = "glRenderbufferStorageMultisample")] private static RenderbufferStorageMultisampleProc glRenderbufferStorageMultisample;
        /// <summary>
        /// IsOptional lets these stay null when the driver lacks them. HookDebugOutput,
        /// ReportAsLeakIfAvailable and SupportsSwapIntervalExt check for null before use.
        /// </summary>
        [GLExtension(Name = "glDebugMessageCallback", IsOptional = true)] private static DebugMessageCallbackProc glDebugMessageCallback;
        [GLExtension(Name = "glDebugMessageInsert", IsOptional = true)] private static DebugMessageInsertProc glDebugMessageInsert;
        [GLExtension(Name = "wglSwapIntervalEXT", IsOptional = true)] private static SwapIntervalProc wglSwapIntervalEXT;
#pragma warning restore CS0649

        /// <summary>
        /// Kept in a field so the collector leaves the callback alive while GL holds it.
        /// </summary>
        private static readonly DebugProc DebugCallback = OnDebugMessage;

        #endregion

        #region Shaders and programs

        /// <summary>
        /// glCreateShader returns 0 on failure, which Made leaves out of the tally.
        /// </summary>
        public static uint CreateShader(ShaderType type) => Made(ObjectType.Shader, glCreateShader(type));

        /// <summary>
        /// lengths is the address of the length array; 0 means every string ends with a null.
        /// </summary>
        public static void ShaderSource(uint shader, int count, string[] strings, int lengths) => glShaderSource(shader, count, strings, new IntPtr(lengths));
        /// <summary>
        /// Success is read afterwards with GetShaderiv and the info log.
        /// </summary>
        public static void CompileShader(uint shader) => glCompileShader(shader);
        /// <summary>
        /// data needs one element for each value pname returns, as GL writes into it.
        /// </summary>
        public static void GetShaderiv(uint shader, ShaderParameter pname, uint[] data) => glGetShaderiv(shader, pname, data);
        /// <summary>
        /// bufSize must not exceed infoLog.Length, as GL writes up to bufSize bytes.
        /// </summary>
        public static void GetShaderInfoLog(uint shader, uint bufSize, out uint length, byte[] infoLog) => glGetShaderInfoLog(shader, bufSize, out length, infoLog);

        public static void DeleteShader(uint shader)
        {
            glDeleteShader(shader);
            // Pairs with a CreateShader that returned a non-zero name, so the tally goes back to
            // its earlier value.
            Count(ObjectType.Shader, -1);
        }

        public static uint CreateProgram() => Made(ObjectType.Program, glCreateProgram());
        /// <summary>
        /// After linking, a detached shader that is deleted is freed at once. A deleted shader that
        /// is still attached lives until its program is deleted.
        /// </summary>
        public static void AttachShader(uint program, uint shader) => glAttachShader(program, shader);
        public static void DetachShader(uint program, uint shader) => glDetachShader(program, shader);
        /// <summary>
        /// The link result is read with GetProgramiv and GetProgramInfoLog.
        /// </summary>
        public static void LinkProgram(uint program) => glLinkProgram(program);
        public static void GetProgramiv(uint program, ProgramParameter pname, uint[] data) => glGetProgramiv(program, pname, data);
        public static void GetProgramInfoLog(uint program, uint bufSize, out uint length, byte[] infoLog) => glGetProgramInfoLog(program, bufSize, out length, infoLog);

        public static void DeleteProgram(uint program)
        {
            glDeleteProgram(program);
            Count(ObjectType.Program, -1);
        }

        /// <summary>
        /// Program 0 leaves no program in use.
        /// </summary>
        public static void UseProgram(uint program) => glUseProgram(program);
        /// <summary>
        /// Both lookups return -1 for a name the linked program lacks or has optimized away.
        /// </summary>
        public static int GetAttribLocation(uint program, string name) => glGetAttribLocation(program, name);
        public static int GetUniformLocation(uint program, string name) => glGetUniformLocation(program, name);
        public static void Uniform1f(int location, float v0) => glUniform1f(location, v0);
        public static void Uniform1i(int location, int v0) => glUniform1i(location, v0);
        /// <summary>
        /// count is the number of floats sent from value, which must hold at least that many.
        /// </summary>
        public static void Uniform1fv(int location, uint count, float[] value) => glUniform1fv(location, count, value);
        /// <summary>
        /// value holds 16 floats per matrix. Boole.False means the floats are in column-major
        /// order.
        /// </summary>
        public static void UniformMatrix4fv(int location, int count, Boole transpose, float[] value) => glUniformMatrix4fv(location, count, transpose, value);

        /// <summary>
        /// These set a uniform of the given program by name; the program must be in use. A name
        /// the program lacks is ignored, as GL ignores location -1.
        /// </summary>
        public static void SetUniform1F(uint program, string name, float value) => glUniform1f(glGetUniformLocation(program, name), value);
        /// <summary>
        /// Each call looks the location up again, costing one string query per set.
        /// </summary>
        public static void SetUniform2F(uint program, string name, float v0, float v1) => glUniform2f(glGetUniformLocation(program, name), v0, v1);
        public static void SetUniform1I(uint program, string name, int value) => glUniform1i(glGetUniformLocation(program, name), value);

        #endregion

        #region Textures

        /// <summary>
        /// Later BindTexture calls and texture parameter changes apply to the unit chosen here.
        /// </summary>
        public static void ActiveTexture(TextureUnit texture) => glActiveTexture(texture);
        /// <summary>
        /// Builds the mip chain from level 0 of the texture bound to target, so level 0 must be
        /// filled first.
        /// </summary>
        public static void GenerateMipmap(GenerateMipmapTarget target) => glGenerateMipmap(target);

        #endregion

        #region Buffers and vertex arrays

        /// <summary>
        /// Makes one name per call; Made counts it only when it is non-zero.
        /// </summary>
        public static uint GenerateBuffer()
        {
            glGenBuffers(1, out uint buffer);
            return Made(ObjectType.Buffer, buffer);
        }

        public static void DeleteBuffer(uint buffer)
        {
            // The parameter is passed by reference because GL reads a name array; the caller's
            // variable is left untouched.
            glDeleteBuffers(1, ref buffer);
            Count(ObjectType.Buffer, -1);
        }

        /// <summary>
        /// Buffer 0 unbinds the target.
        /// </summary>
        public static void BindBuffer(VertexBufferObject target, uint buffer) => glBindBuffer(target, buffer);

        /// <summary>
        /// size is in bytes. A null data array only allocates the store.
        /// </summary>
        public static void BufferDataf(VertexBufferObject target, int size, float[] data, VertexBufferObject usage)
        {
            // fixed pins the array only for this call, and glBufferData copies the data before
            // returning. size is in bytes: 12 floats need 48, and size must not exceed the array's
            // byte length.
            fixed (float* pointer = data)
                glBufferData(target, new IntPtr(size), (IntPtr)pointer, usage);
        }

        public static void BufferDatai(VertexBufferObject target, int size, uint[] data, VertexBufferObject usage)
        {
            // Same as BufferDataf but for index data: 6 uint indices need a size of 24.
            fixed (uint* pointer = data)
                glBufferData(target, new IntPtr(size), (IntPtr)pointer, usage);
        }

        /// <summary>
        /// data must stay valid for the call; IntPtr.Zero allocates the store without filling it.
        /// </summary>
        public static void BufferData(VertexBufferObject target, int size, IntPtr data, VertexBufferObject usage) => glBufferData(target, new IntPtr(size), data, usage);

        /// <summary>
        /// offset and size are in bytes.
        /// </summary>
        public static void BufferSubDataf(VertexBufferObject target, int offset, int size, float[] data)
        {
            // Writes data from its first element. To replace floats 4 to 7 of a buffer, pass
            // offset 16, size 16 and a 4-float array.
            fixed (float* pointer = data)
                glBufferSubData(target, new IntPtr(offset), new IntPtr(size), (IntPtr)pointer);
        }

        /// <summary>
        /// index must be a real attribute location, not the -1 that GetAttribLocation returns for a
        /// missing name.
        /// </summary>
        public static void EnableVertexAttribArray(int index) => glEnableVertexAttribArray(index);

        /// <summary>
        /// offset is the byte offset of the first element in the bound array buffer; a non-zero
        /// normalized maps integers to 0..1.
        /// </summary>
        public static void VertexAttribPointer(int index, int size, PointerType type, uint normalized, int stride, int offset) =>
            glVertexAttribPointer(index, size, type, normalized != 0 ? Boole.True : Boole.False, stride, new IntPtr(offset));

        /// <summary>
        /// Vertex arrays are not counted, so they never appear in Statistics.
        /// </summary>
        public static uint GenerateVertexArray()
        {
            glGenVertexArrays(1, out uint array);
            return array;
        }

        /// <summary>
        /// Deletes one name, with no change to the tally.
        /// </summary>
        public static void DeleteVertexArray(uint array) => glDeleteVertexArrays(1, ref array);
        /// <summary>
        /// Array 0 unbinds the current vertex array.
        /// </summary>
        public static void BindVertexArray(uint array) => glBindVertexArray(array);

        #endregion

        #region Framebuffers and renderbuffers

        /// <summary>
        /// Counted like buffers; a 0 from GL is not counted.
        /// </summary>
        public static uint GenerateFramebuffer()
        {
            glGenFramebuffers(1, out uint framebuffer);
            return Made(ObjectType.Framebuffer, framebuffer);
        }

        public static void DeleteFramebuffer(uint framebuffer)
        {
            glDeleteFramebuffers(1, ref framebuffer);
            Count(ObjectType.Framebuffer, -1);
        }

        /// <summary>
        /// Framebuffer 0 is the window's default framebuffer.
        /// </summary>
        public static void BindFramebuffer(FramebufferTarget target, uint framebuffer) => glBindFramebuffer(target, framebuffer);
        public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbuffertarget, uint renderbuffer) => glFramebufferRenderbuffer(target, attachment, renderbuffertarget, renderbuffer);
        public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, uint texture, int level) => glFramebufferTexture2D(target, attachment, textarget, texture, level);
        /// <summary>
        /// Gives the completeness of the framebuffer bound to target. Drawing into an incomplete
        /// framebuffer is a GL error.
        /// </summary>
        public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => glCheckFramebufferStatus(target);
        /// <summary>
        /// Copies from the read framebuffer to the draw framebuffer. With a multisampled source,
        /// the two rectangles must match in size.
        /// </summary>
        public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, TextureMinFilter filter) => glBlitFramebuffer(srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, mask, filter);

        /// <summary>
        /// Counted like framebuffers; a 0 from GL is not counted.
        /// </summary>
        public static uint GenerateRenderbuffer()
        {
            glGenRenderbuffers(1, out uint renderbuffer);
            return Made(ObjectType.Renderbuffer, renderbuffer);
        }

        public static void DeleteRenderbuffer(uint renderbuffer)
        {
            glDeleteRenderbuffers(1, ref renderbuffer);
            Count(ObjectType.Renderbuffer, -1);
        }

        public static void BindRenderbuffer(RenderbufferTarget target, uint renderbuffer) => glBindRenderbuffer(target, renderbuffer);
        public static void RenderbufferStorage(RenderbufferTarget target, PixelInternalFormat internalformat, int width, int height) => glRenderbufferStorage(target, internalformat, width, height);
        /// <summary>
        /// With samples set to 0 this behaves like RenderbufferStorage. Multisampled contents reach
        /// a single-sample target only through BlitFramebuffer.
        /// </summary>
        public static void RenderbufferStorageMultisample(RenderbufferTarget target, int samples, PixelInternalFormat internalformat, int width, int height) => glRenderbufferStorageMultisample(target, samples, internalformat, width, height);

        #endregion

        #region Swap interval, debug output and statistics

        /// <summary>
        /// False when the driver lacks the extension. SwapIntervalExt then throws
        /// NullReferenceException, so check this first.
        /// </summary>
        public static bool SupportsSwapIntervalExt => wglSwapIntervalEXT != null;

        /// <summary>
        /// 1 waits for every refresh, 0 does not wait, -1 waits unless the frame is late.
        /// </summary>
        public static bool SwapIntervalExt(int interval) => wglSwapIntervalEXT(interval);

        /// <summary>
        /// Routes the GL debug output of the current context to DebugOutputSent. GLExtensionLoader
        /// calls it after loading; without the debug extension it does nothing.
        /// </summary>
        internal static void HookDebugOutput()
        {
            // Without the debug extension, messages are never routed and DebugOutputSent never
            // fires.
            if (glDebugMessageCallback == null)
                return;
            // Debug output may be off by default, so it is enabled before the callback is set.
            Enable(EnableCap.DebugOutput);
            // Passes the field so GL holds the very delegate the field keeps alive. A fresh
            // delegate made from the method group could be collected while GL still calls it.
            glDebugMessageCallback(DebugCallback, IntPtr.Zero);
        }

        /// <summary>
        /// Writes a leak of the given object into the GL debug output, where the debug extension is
        /// loaded and a context is current on this thread.
        /// </summary>
        public static void ReportAsLeakIfAvailable(ObjectType type, uint name)
        {
            // Name 0 is skipped, since it never names an object that was made.
            if (name == 0 || glDebugMessageInsert == null)
                return;
            // For a texture named 5 this reads "Leaked Texture 5", with length 16. The text is
            // ASCII, so its character count is also its byte count.
            string message = $"Leaked {type} {name}";
            // The object name doubles as the message id.
            glDebugMessageInsert(DebugSource.Application, DebugType.Error, name, DebugSeverity.High, message.Length, message);
        }

        /// <summary>
        /// The GL objects made through this binding and not yet deleted, one kind per line.
        /// </summary>
        public static string Statistics
        {
            get
            {
                // Sorted by kind name, for example "Buffers: 2" then "Textures: 3". A kind deleted
                // down to zero still shows 0, and a kind never made is absent.
                lock (LiveObjects)
                    return string.Join(Environment.NewLine, LiveObjects.OrderBy(pair => pair.Key.ToString()).Select(pair => $"{pair.Key}s: {pair.Value}"));
            }
        }

        private static void OnDebugMessage(DebugSource source, DebugType type, uint id, DebugSeverity severity, int length, IntPtr message, IntPtr userParam)
        {
            // With no subscriber the message is dropped. length bounds the read from the driver's
            // pointer.
            DebugOutputSent?.Invoke(source, type, id, severity, Marshal.PtrToStringAnsi(message, length));
        }

        private static uint Made(ObjectType type, uint name)
        {
            // GL returns 0 when creation fails, and that result is not counted.
            if (name != 0)
                Count(type, 1);
            return name;
        }

        private static void Count(ObjectType type, int delta)
        {
            // The lock keeps updates from several threads, and reads by Statistics, from
            // interleaving on the dictionary.
            lock (LiveObjects)
            {
                // A kind not yet seen reads as 0, so its first delta starts the tally.
                LiveObjects.TryGetValue(type, out int count);
                LiveObjects[type] = count + delta;
            }
        }

        #endregion
    }
}
