/*
 * Wraps OpenGL shader programs and 2D textures as managed objects, and defines small float vector
 * structs used alongside them. Shader.make compiles a vertex and a fragment source and links them.
 * It then looks up fixed attribute names and the numbered uniforms iChannelN, mN and pN, each scan
 * stopping at the first missing index. bind, setTexture and setParam skip GL calls when the value
 * equals what was last sent; the caches for the program and for texture units are static and
 * shared by every Shader. Texture creates empty color or depth targets, or loads images through
 * System.Drawing into mipmapped textures. Both classes free their GL objects in discard; their
 * finalizers hand discard to DemoPlayer.RequestPreFrameExecution and log the handles as leaks only
 * when that returns false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using OpenGL;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
	[ComVisible(false)]
	public class Shader
	{
		public uint prg, fsh, vsh; // OpenGL indices for program, fragment shader, vertex shader
		/// <summary>
		/// Filled by make from the fixed names pos, pot, txc, nrm and nrt; GL returns -1 for any
		/// name that is not an active attribute of the linked program.
		/// </summary>
		public int positionAttrIdx; // OpenGL index of position attribute in prg
		public int secondaryPositionAttrIdx; // OpenGL index of position attribute in prg
		public int texcoordAttrIdx; // OpenGL index of texture coordinate attribute in prg
		public int normalAttrIdx; // OpenGL index of normals attribute in prg
		public int secondaryNormalAttrIdx; // OpenGL index of normals attribute in prg
		/// <summary>
		/// Entry i is the location of iChannel i, which make also points at texture unit i.
		/// </summary>
		public List<int> texUniIdx; // OpenGL indices of texture uniforms in prg
		/// <summary>
		/// Entry i is the location of uniform p i; setParam indexes this list and _lastP in
		/// parallel.
		/// </summary>
		public List<int> pUniIdx; // OpenGL indices of float uniforms in prg
		public List<int> matUniIdx; // OpenGL indices of mat4 uniforms in prg
		/// <summary>
		/// Shared by every Shader: the program last made current through bind. It starts at 0, so
		/// the first bind of any nonzero program issues UseProgram; a program made current without
		/// bind is not reflected here.
		/// </summary>
		private static uint LastPrg = 0;
		/// <summary>
		/// Per-unit cache of the texture last bound by setTexture, shared by all instances; an idx
		/// of 16 or more throws IndexOutOfRangeException.
		/// </summary>
		private static uint[] LastTex = new uint [16];
		/// <summary>
		/// Last float written to each p uniform, sized by make to pUniIdx.Count; entries start at
		/// 0, so a first setParam with 0 sends nothing.
		/// </summary>
		private float[] _lastP;
		/// <summary>
		/// Both paths are set only by makeFromFiles and stay null for a Shader built by make.
		/// </summary>
		string _vsPath = null;
		string _fsPath = null;

		/// <summary>
		/// When any handle remains, discard is offered to RequestPreFrameExecution; only if that
		/// request returns false are the vertex shader, fragment shader and program reported as
		/// leaks.
		/// </summary>
		~Shader()
		{
			if (!WouldLeak || DemoPlayer.Instance.RequestPreFrameExecution(discard))
				return;

			DemoPlayer.Instance.Log?.Error($"Detected leaks while collecting instance of type {this.GetType()}:");

			GL.ReportAsLeakIfAvailable(ObjectType.Shader, vsh);
			GL.ReportAsLeakIfAvailable(ObjectType.Shader, fsh);
			GL.ReportAsLeakIfAvailable(ObjectType.Program, prg);
		}

		/// <summary>
		/// True while any of the three handles is nonzero; discard zeroes them all, so a discarded
		/// Shader finalizes without logging.
		/// </summary>
		private bool WouldLeak => (vsh != 0 || fsh != 0) ? true : (prg != 0);

		/// <summary>
		/// Compiles one stage and returns its handle. A failed compile deletes the shader before
		/// throwing ShaderCompilationException with the info log, so no handle escapes. On success
		/// the log is written as a message, or " [OK]" when it is blank.
		/// </summary>
		static uint makeShader(ShaderType ty, string src)
		{
			uint shd = GL.CreateShader(ty);
			string[] src_arr = new string[1];
			src_arr[0] = src;
			GL.ShaderSource(shd, 1, src_arr, 0);
			GL.CompileShader(shd);
			uint[] status = new uint[1];
			GL.GetShaderiv(shd, ShaderParameter.CompileStatus, status);
			// Read before the status check because the failure branch deletes the shader, after
			// which its log is gone.
			var log = GetShaderInfolog(shd);
			if (status[0] == 0)
			{
				GL.DeleteShader(shd);
				throw new ShaderCompilationException(log);
			}
			else
			{
				var message = "Making ";
				if (ty == ShaderType.FragmentShader)
					message += "fragment shader:";
				else
					message += "vertex shader:";
				message += (string.IsNullOrWhiteSpace(log) ? " [OK]" : (Environment.NewLine + log));
				DemoPlayer.Instance.Log.Message(message);
			}
			return shd;
		}

		/// <summary>
		/// The decode uses len, the count GL actually wrote, which excludes the terminating null: a
		/// reported length of 12 gives a 12-byte buffer and an 11-character string. A reported
		/// length of 0 falls back to a 4096-byte buffer.
		/// </summary>
		static string GetShaderInfolog(uint shd)
		{
			uint len = 0;
			uint[] logs = new uint[1];
			GL.GetShaderiv(shd, ShaderParameter.InfoLogLength, logs);
			byte[] log = logs[0] > 0 ? new byte[logs[0]] : new byte[4096];
			GL.GetShaderInfoLog(shd, (uint)log.Length, out len, log);
			return System.Text.Encoding.ASCII.GetString(log, 0, (int)len);
		}

		/// <summary>
		/// Same scheme as GetShaderInfolog, applied to a program's link log.
		/// </summary>
		static string GetProgramInfolog(uint prg)
		{
			uint len = 0;
			uint[] logs = new uint[1];
			GL.GetProgramiv(prg, ProgramParameter.InfoLogLength, logs);
			byte[] log = logs[0] > 0 ? new byte[logs[0]] : new byte[4096];
			GL.GetProgramInfoLog(prg, (uint)log.Length, out len, log);
			return System.Text.Encoding.ASCII.GetString(log, 0, (int)len);
		}

		/// <summary>
		/// A zero prg logs an error and leaves GL state untouched; otherwise UseProgram runs only
		/// when prg differs from the shared LastPrg.
		/// </summary>
		public void bind()
		{
			if (prg == 0)
			{
				DemoPlayer.Instance.Log?.Error("Cannot render model since its shader program is not set");
				return;
			}

			if (prg != LastPrg)
			{
				LastPrg = prg;
				GL.UseProgram(prg);
			}
		}

		/// <summary>
		/// Activates unit Texture0 + idx (idx 2 selects Texture2) and binds tex to its 2D target.
		/// That unit stays active afterwards, and both calls are skipped when the cache already
		/// holds tex for that unit.
		/// </summary>
		public void setTexture(int idx, uint tex)
		{
			if (LastTex [idx] != tex)
			{
				GL.ActiveTexture((TextureUnit)((int)TextureUnit.Texture0 + idx));
				GL.BindTexture(TextureTarget.Texture2D, tex);
				LastTex [idx] = tex;
			}
		}

		/// <summary>
		/// Writes to whichever program is current, so bind must come first; idx must be below
		/// pUniIdx.Count, which equals the length of _lastP.
		/// </summary>
		public void setParam(int idx, float val)
		{
			if (_lastP [idx] != val)
			{
				GL.Uniform1f(pUniIdx [idx], val);
				_lastP [idx] = val;
			}
		}

		/// <summary>
		/// Not cached. The transpose flag 0 sends mat.asArray() as is, and the target program must
		/// already be bound.
		/// </summary>
		public void setMatrix(int idx, mat4 mat)
		{
			GL.UniformMatrix4fv(matUniIdx [idx], 1, 0, mat.asArray());
		}

		/// <summary>
		/// makeShader throws on a compile error, so the zero checks only catch a shader that could
		/// not be created. A link failure deletes all three objects, zeroes their handles and throws
		/// with the program log.
		/// </summary>
		void makeProgram(string vshsrc, string fshsrc)
		{
			vsh = makeShader(ShaderType.VertexShader, vshsrc);
			if (vsh == 0)
				return;
			fsh = makeShader(ShaderType.FragmentShader, fshsrc);
			if (fsh == 0)
			{
				GL.DeleteShader(vsh);
				return;
			}
			prg = GL.CreateProgram();
			GL.AttachShader(prg, vsh);
			GL.AttachShader(prg, fsh);
			GL.LinkProgram(prg);
			uint[] status = new uint[1];
			GL.GetProgramiv(prg, ProgramParameter.LinkStatus, status);
			if (status[0] == 0)
			{
				var log = GetProgramInfolog(prg);
				GL.DetachShader(prg, vsh);
				GL.DetachShader(prg, fsh);
				GL.DeleteProgram(prg);
				GL.DeleteShader(vsh);
				GL.DeleteShader(fsh);
				prg = vsh = fsh = 0;
				throw new InvalidOperationException("error while linking program:\n" + log);
			}
		}

		/// <summary>
		/// Null paths throw before anything is read. Both sources are read in full before any GL
		/// work; a build failure propagates and no path is stored.
		/// </summary>
		public static Shader makeFromFiles(string vsPath, string fsPath)
		{
			if (vsPath == null)
				throw new ArgumentNullException(nameof(vsPath));
			if (fsPath == null)
				throw new ArgumentNullException(nameof(fsPath));

			var vssrc = DemoPlayer.Instance.GetStream(vsPath).ReadAllTextAndDispose();
			var fssrc = DemoPlayer.Instance.GetStream(fsPath).ReadAllTextAndDispose();

			DemoPlayer.Instance.Log.Message($"Building shader from {vsPath} and {fsPath}...");
		    var ret = make(vssrc, fssrc);
            ret._vsPath = vsPath;
            ret._fsPath = fsPath;
            return ret;
		}

		/// <summary>
		/// Order matters: the program must be linked before locations are queried, and bound before
		/// the Uniform1i calls. A compile or link exception propagates out of this method.
		/// </summary>
		public static Shader make(string vshsrc, string fshsrc)
		{

			Shader ret = new Shader();

			// setup program
			uint[] num = new uint [1];
			ret.makeProgram(vshsrc, fshsrc);

			// find attributes
			GL.GetProgramiv(ret.prg, ProgramParameter.ActiveAttributes, num);
			ret.positionAttrIdx = GL.GetAttribLocation(ret.prg, "pos");
			ret.secondaryPositionAttrIdx = GL.GetAttribLocation(ret.prg, "pot");
			ret.texcoordAttrIdx = GL.GetAttribLocation(ret.prg, "txc");
			ret.normalAttrIdx = GL.GetAttribLocation(ret.prg, "nrm");
			ret.secondaryNormalAttrIdx = GL.GetAttribLocation(ret.prg, "nrt");

			// find uniforms - textures
			GL.GetProgramiv(ret.prg, ProgramParameter.ActiveUniforms, num);
			ret.texUniIdx = new List<int>();
			// Uniform1i below sets the sampler units of the program in use.
			ret.bind();
			// Probes iChannel0, iChannel1, … and stops at the first name GL cannot locate, so with
			// iChannel0 and iChannel2 only index 0 is recorded. A sampler the compiler drops as
			// unused also returns -1 and ends the scan.
			int i = 0;
			for (; ; )
			{
				string name = "iChannel" + i;
				int uniidx = GL.GetUniformLocation(ret.prg, name);
				if (uniidx == -1)
					break;
				ret.texUniIdx.Add(uniidx);
				// Sampler i reads texture unit i, which lets setTexture(i, tex) feed it.
				GL.Uniform1i(uniidx, i);
				i++;
			}

			// find uniforms - matrices
			ret.matUniIdx = new List<int>();
			// Same scan for m0, m1, …; setMatrix(idx) writes the location stored at entry idx.
			i = 0;
			for (; ; )
			{
				string name = "m" + i;
				int uniidx = GL.GetUniformLocation(ret.prg, name);
				if (uniidx == -1)
					break;
				ret.matUniIdx.Add(uniidx);
				i++;
			}

			// find uniforms - floats
			ret.pUniIdx = new List<int>();
			// Same scan for p0, p1, …; setParam(idx) uses entry idx.
			i = 0;
			for (; ; )
			{
				string name = "p" + i;
				int uniidx = GL.GetUniformLocation(ret.prg, name);
				if (uniidx == -1)
					break;
				ret.pUniIdx.Add(uniidx);
				i++;
			}

			// Sized after the p scan so that setParam's indices line up with pUniIdx.
			ret._lastP = new float[ret.pUniIdx.Count];

			return ret;
		}

		/// <summary>
		/// Detaches both shaders before deleting the program, then deletes each shader. Every
		/// handle is zeroed, so a second call does nothing and WouldLeak becomes false.
		/// </summary>
		public void discard()
		{
			if (prg != 0)
			{
				GL.DetachShader(prg, vsh);
				GL.DetachShader(prg, fsh);
				GL.DeleteProgram(prg);
				prg = 0;
			}
			if (vsh != 0)
			{
				GL.DeleteShader(vsh);
				vsh = 0;
			}
			if (fsh != 0)
			{
				GL.DeleteShader(fsh);
				fsh = 0;
			}
		}
	}

	/// <summary>
	/// The message is the compiler's info log; the protected constructor follows the serialization
	/// pattern required by [Serializable].
	/// </summary>
	[Serializable]
	[ComVisible(false)]
	public class ShaderCompilationException : Exception
	{
		public ShaderCompilationException(string message) : base(message) { }
		protected ShaderCompilationException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}

	[ComVisible(false)]
	public class Texture
	{
		/// <summary>
		/// GL texture name, 0 when none exists; discard resets it to 0.
		/// </summary>
		public uint tex = 0;
		public int width, height;
		/// <summary>
		/// Set only by makeFromFileCompressed, and only after a successful load.
		/// </summary>
		public bool compressed = false;
		private static Texture defaultTexture = null;

        /// <summary>
        /// Creates one shared 2x2 texture on the first call and returns it afterwards. Its contents
        /// are undefined because make uploads no pixels.
        /// </summary>
        public static Texture getDefault()
        {
            if (defaultTexture == null)
                defaultTexture = make(2, 2);
            return defaultTexture;
        }

		/// <summary>
		/// Empty color texture: sizes below 1 are raised to 1, so make(0, -5) gives 1x1. It uses
		/// linear filtering without mipmaps, clamped edges and the maximum anisotropy the driver
		/// reports. Storage is Rgba8 with a null data pointer, and the 2D binding is reset to 0 at
		/// the end.
		/// </summary>
		public static Texture make(int ww, int hh)
		{
			if (ww < 1)
				ww = 1;
			if (hh < 1)
				hh = 1;

			Texture ret = new Texture();
			ret.width = ww;
			ret.height = hh;
			uint[] atex = new uint [1];
			GL.GenTextures(1, atex);
			uint tex = atex [0];
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)InterpolationMode.Linear);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)InterpolationMode.Linear);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)WrapMode.Clamp);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)WrapMode.Clamp);
			int[] ani = new int [1];
			// Queries the driver's maximum anisotropy and applies that full value to this texture.
			GL.GetIntegerv(GetIntegerMode.MaxTextureMaxAnisotropyExt, ani);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMaxAnisotropyExt, ani[0]);
			GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, ww, hh, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
			GL.BindTexture(TextureTarget.Texture2D, 0);
			ret.tex = tex;
			return ret;
		}

		/// <summary>
		/// Same size clamp as make, with 24-bit depth storage, nearest filtering, clamped edges and
		/// no anisotropy.
		/// </summary>
		public static Texture makeDepth(int ww, int hh)
		{
			if (ww < 1)
				ww = 1;
			if (hh < 1)
				hh = 1;

			Texture ret = new Texture();
			ret.width = ww;
			ret.height = hh;
			uint[] atex = new uint [1];
			GL.GenTextures(1, atex);
			uint tex = atex [0];
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)InterpolationMode.Nearest);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)InterpolationMode.Nearest);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)WrapMode.Clamp);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)WrapMode.Clamp);
			GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, ww, hh, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
			GL.BindTexture(TextureTarget.Texture2D, 0);
			ret.tex = tex;
			return ret;
		}

		/// <summary>
		/// Same scheme as the Shader finalizer, for the single texture name.
		/// </summary>
		~Texture()
		{
			if (!WouldLeak || DemoPlayer.Instance.RequestPreFrameExecution(discard))
				return;

			DemoPlayer.Instance.Log?.Error($"Detected leaks while collecting instance of type {this.GetType()}:");

			GL.ReportAsLeakIfAvailable(ObjectType.Texture, tex);
		}

		private bool WouldLeak => tex != 0;

		/// <summary>
		/// Errors raised while opening the stream are logged and return null; decode errors are
		/// caught inside makeFormatFromFile and also return null. The using block disposes the
		/// stream in both cases.
		/// </summary>
		public static Texture makeFromFileCompressed(string filepath)
		{
			try
			{
				using (var stream = DemoPlayer.Instance.GetStream(filepath))
				{
					return makeFromFileCompressed(stream);
				}
			}
			catch (Exception e)
			{
				DemoPlayer.Instance.Log.Error($"Error: Could not load texture from file {filepath} : {e.Message}");
			}
			return null;
		}
		
		/// <summary>
		/// Uncompressed counterpart of makeFromFileCompressed, with the same null-on-error
		/// behaviour.
		/// </summary>
		public static Texture makeFromFile(string filepath)
		{
			try
			{
    			using (var stream = DemoPlayer.Instance.GetStream(filepath))
	    		{
		    		return makeFromFile(stream);
    			}
			}
			catch (Exception e)
			{
				DemoPlayer.Instance.Log.Error($"Error: Could not load texture from file {filepath} : {e.Message}");
			}
			return null;
		}

		/// <summary>
		/// Binds this texture on the currently active unit and leaves that unit's 2D target bound
		/// to 0; Shader's LastTex cache is not updated by this.
		/// </summary>
		public void setWrap(int wrap_s, int wrap_t)
		{
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, wrap_s);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, wrap_t);
			GL.BindTexture(TextureTarget.Texture2D, 0);
		}

		public void setWrap(WrapMode s, WrapMode t)
		{
			setWrap((int)s, (int)t);
		}

		/// <summary>
		/// Same bind-set-unbind pattern as setWrap, with the same effect on the active unit.
		/// </summary>
		public void setInterpolation(int min_filter, int mag_filter)
		{
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, min_filter);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, mag_filter);
			GL.BindTexture(TextureTarget.Texture2D, 0);
		}

		public void setInterpolation(InterpolationMode min_filter, InterpolationMode mag_filter)
		{
			setInterpolation((int)min_filter, (int)mag_filter);
		}

		/// <summary>
		/// Switches minification to the mip mode and builds the mip levels from level 0's current
		/// contents.
		/// </summary>
		public void generateMipmaps()
		{
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)InterpolationMode.Mip);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)InterpolationMode.Linear);
			GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
			GL.BindTexture(TextureTarget.Texture2D, 0);
		}

		/// <summary>
		/// Deletes the name once and zeroes tex, so repeated calls and the finalizer's WouldLeak
		/// check see no texture.
		/// </summary>
		public void discard()
		{
			if (tex != 0)
			{
				GL.DeleteTextures(1, new uint[]
				{
					tex
				});
				tex = 0;
			}
		}

		/// <summary>
		/// Returns a new texture name without touching this instance's fields, so the caller must
		/// store it. Wrap is repeat, minification uses mips, and mip levels are built right after
		/// the upload.
		/// </summary>
		uint makeTextureFormat(int ww, int hh, IntPtr img, PixelInternalFormat fmt)
		{
			uint[] atex = new uint [1];
			GL.GenTextures(1, atex);
			uint tex = atex [0];
			GL.BindTexture(TextureTarget.Texture2D, tex);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)InterpolationMode.Mip);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)InterpolationMode.Linear);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)WrapMode.Repeat);
			GL.TexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)WrapMode.Repeat);
			// Bgra with unsigned bytes matches the in-memory byte order of GDI+ Format32bppArgb
			// (B, G, R, A on little-endian). The first row at Scan0 is the bitmap's top row and
			// becomes GL's t = 0 row.
			GL.TexImage2D(TextureTarget.Texture2D, 0, fmt, ww, hh, 0, PixelFormat.Bgra, PixelType.UnsignedByte, img);
			GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
			GL.BindTexture(TextureTarget.Texture2D, 0);
			return tex;
		}

		uint makeTexture(int ww, int hh, IntPtr img)
		{
			return makeTextureFormat(ww, hh, img, PixelInternalFormat.Rgba);
		}

		/// <summary>
		/// Decodes any image System.Drawing can read and converts it to 32bpp ARGB through
		/// LockBits. Any failure is logged, with the file name when the stream is a FileStream, and
		/// returns null.
		/// </summary>
		static Texture makeFormatFromFile(Stream stream, PixelInternalFormat fmt)
		{
			try
			{
                Texture ret = new Texture();
                using (Bitmap bmp = new Bitmap(stream))
                {
                    var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    var bitmapData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    ret.tex = ret.makeTextureFormat(bmp.Width, bmp.Height, bitmapData.Scan0, fmt);
                    ret.width = bmp.Width;
                    ret.height = bmp.Height;
                }
				return ret;
			}
			catch (Exception e)
			{
				var fname = (stream as FileStream)?.Name ?? "<unknown file>";
				DemoPlayer.Instance.Log.Error($"Error: Could not load texture from file {fname} : {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// The compressed flag is set only when a texture was actually produced.
		/// </summary>
		static Texture makeFromFileCompressed(Stream stream)
		{
			var ret = makeFormatFromFile(stream, PixelInternalFormat.CompressedRgba);
			if (ret != null)
				ret.compressed = true;
			return ret;
		}

		static Texture makeFromFile(Stream stream)
		{
			return makeFormatFromFile(stream, PixelInternalFormat.Rgba);
		}
	}

	/// <summary>
	/// Equality compares components with float.Equals, so NaN equals NaN and 0 equals -0.
	/// </summary>
	[ComVisible(false)]
	public struct vec2
	{
		#region Public fields

		public float x, y;

		#endregion

		#region Constructors

		/// <summary>Constructor initializing from values.</summary>
		public vec2(float x, float y)
		{
			this.x = x; this.y = y;
		}

		public static vec2 zero()
		{
			vec2 ret;
			ret.x = 0;
			ret.y = 0;
			return ret;
		}

		public static vec2 make(float ax, float ay)
		{
			vec2 ret;
			ret.x = ax;
			ret.y = ay;
			return ret;
		}

		public vec2 copy()
		{
			vec2 ret;
			ret.x = x;
			ret.y = y;
			return ret;
		}
		#endregion

		#region Methods

		public float dot(vec2 v)
		{
			return x * v.x + y * v.y;
		}

		#endregion

		#region Operators

		public static vec2 operator +(vec2 a, vec2 b)
		{
			return make(a.x + b.x, a.y + b.y);
		}

		public static vec2 operator -(vec2 a, vec2 b)
		{
			return make(a.x - b.x, a.y - b.y);
		}

		public static vec2 operator *(vec2 a, float b)
		{
			return make(a.x * b, a.y * b);
		}

		public static vec2 operator *(float a, vec2 b)
		{
			return make(a * b.x, a * b.y);
		}

		public static bool operator ==(vec2 lhs, vec2 rhs)
		{
            return lhs.x.Equals(rhs.x) && lhs.y.Equals(rhs.y);
        }

		public static bool operator !=(vec2 lhs, vec2 rhs)
		{
			return (!(lhs == rhs));
		}

		#endregion

		#region Overrides

		/// <summary>
		/// A zero vector comes back unchanged; (3,4) has length 5 and becomes (0.6,0.8).
		/// </summary>
		public vec2 normalize2()
		{
			var l = (float)System.Math.Sqrt(this.dot(this));
			if (l > 0)
				return this * (1f / l);
			return this;
		}

		/// <summary>
		/// Floats are formatted with the current culture, so a comma decimal separator yields
		/// output such as (1,5,2) for x 1.5 and y 2.
		/// </summary>
		public string tostring()
		{
			return "(" + x + "," + y + ")";
		}

		public bool Equals(vec2 other)
		{
            return x.Equals(other.x) && y.Equals(other.y);
        }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			return (obj is vec2) && Equals((vec2)obj);
		}

		public override int GetHashCode()
		{
            // Combines the component hashes with the multiplier 397, matching Equals component by
            // component.
            return x.GetHashCode() * 397 ^ y.GetHashCode();
        }

		#endregion
	}

	[ComVisible(false)]
	public struct vec3
	{
		public static vec3 zero() { return new vec3(0f); }

		public vec3(float av)
		{
			x = av; y = av; z = av;
		}
		public vec3(float ax, float ay, float az)
		{
			this.x = ax;
			this.y = ay;
			this.z = az;
		}
		public static vec3 make(float av)
		{
			return new vec3(av);
		}
		public static vec3 make(float ax, float ay, float az)
		{
			return new vec3(ax, ay, az);
		}
		/// <summary>
		/// Each component goes through MathHelper.Lerp with the same amount.
		/// </summary>
		public static vec3 lerp(vec3 value1, vec3 value2, float amount)
		{
			return new vec3(
				MathHelper.Lerp(value1.x, value2.x, amount),
				MathHelper.Lerp(value1.y, value2.y, amount),
				MathHelper.Lerp(value1.z, value2.z, amount));
		}

		// v == v	
		public static bool operator ==(vec3 av, vec3 bv) {
            return av.x.Equals(bv.x) && av.y.Equals(bv.y) && av.z.Equals(bv.z);
        }

		// v != v	
		public static bool operator !=(vec3 av, vec3 bv)
		{
            return (!(av == bv));
		}

		// v + v	
		public static vec3 operator +(vec3 av, vec3 bv)
		{
			return new vec3(av.x + bv.x, av.y + bv.y, av.z + bv.z);
		}

		// v - v	
		public static vec3 operator -(vec3 av, vec3 bv)
		{
			return new vec3(av.x - bv.x, av.y - bv.y, av.z - bv.z);
		}

		// v * v (dot)
		public static float operator *(vec3 av, vec3 bv)
		{
			return
				av.x * bv.x +
				av.y * bv.y +
				av.z * bv.z;
		}

		// v * float		
		public static vec3 operator *(vec3 av, float vv)
		{
			return new vec3(av.x * vv, av.y * vv, av.z * vv);
		}

		// float * v
		public static vec3 operator *(float vv, vec3 av)
		{
			return new vec3(av.x * vv, av.y * vv, av.z * vv);
		}

		// v / float		
		public static vec3 operator /(vec3 av, float vv)
		{
			return new vec3(av.x / vv, av.y / vv, av.z / vv);
		}

		// magnitude	
		public static float operator ~(vec3 av)
		{
			return (float)System.Math.Sqrt(av * av);
		}

		// normalize
		public static vec3 operator !(vec3 av)
		{
			// A zero length returns the zero vector instead of dividing by 0; (0,3,4) has length 5
			// and becomes (0,0.6,0.8).
			float vl = ~av;
			if (vl == 0.0f)
				return vec3.zero();
			return av / vl;
		}

		// v x v
		public static vec3 operator %(vec3 av, vec3 bv)
		{
			// Right-handed cross product: (1,0,0) % (0,1,0) gives cx = 0, cy = 0, cz = 1·1 − 0·0 =
			// 1.
			vec3 cv = new vec3();
			cv.x = av.y * bv.z - av.z * bv.y;
			cv.y = av.z * bv.x - av.x * bv.z;
			cv.z = av.x * bv.y - av.y * bv.x;
			return cv;
		}

		/// <summary>
		/// Each difference must be strictly below epsilon, so an epsilon of 0 always yields false.
		/// </summary>
		public bool isAboutEqual(vec3 av, float epsilon)
		{
			if (System.Math.Abs(x - av.x) >= epsilon ||
			    System.Math.Abs(y - av.y) >= epsilon ||
			    System.Math.Abs(z - av.z) >= epsilon)
				return false;
			return true;
		}

		public string tostring()
		{
			return "(" + x + "," + y + "," + z + ")";
		}
		
		public bool Equals(vec3 other)
		{
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			return (obj is vec3) && Equals((vec3)obj);
		}

		public override int GetHashCode()
		{
            return (x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
        }

		// structure data
		public float x, y, z;
	}

	/// <summary>
	/// w is carried rather than computed: + and - keep the left operand's w, scaling keeps w, and
	/// dot3, cross3 and normalize3 use only x, y and z. Only dot uses all four components.
	/// </summary>
	[ComVisible(false)]
	public struct vec4
	{
		public vec4(float av)
		{
			x = av; y = av; z = av; w = av;
		}
		public vec4(float ax, float ay, float az, float aw)
		{
			this.x = ax;
			this.y = ay;
			this.z = az;
			this.w = aw;
		}
		public static vec4 zero()
		{
			vec4 ret;
			ret.x = 0;
			ret.y = 0;
			ret.z = 0;
			ret.w = 0;
			return ret;
		}
		public static vec4 make(float ax, float ay, float az, float aw)
		{
			vec4 ret;
			ret.x = ax;
			ret.y = ay;
			ret.z = az;
			ret.w = aw;
			return ret;
		}
		/// <summary>
		/// Narrows each double to float before building the vector.
		/// </summary>
		public static vec4 make(double ax, double ay, double az, double aw)
		{
			return make((float)ax, (float)ay, (float)az, (float)aw);
		}
		public vec4 copy()
		{
			vec4 ret;
			ret.x = x;
			ret.y = y;
			ret.z = z;
			ret.w = w;
			return ret;
		}

		public float dot(vec4 v)
		{
			return x * v.x + y * v.y + z * v.z + w * v.w;
		}

		public float dot3(vec4 v)
		{
			return x * v.x + y * v.y + z * v.z;
		}

		/// <summary>
		/// Crosses the xyz parts and keeps this vector's w.
		/// </summary>
		public vec4 cross3(vec4 v)
		{
			return make(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x, w);
		}
		
		public static vec4 operator +(vec4 a, vec4 b)
		{
			// For example (1,2,3,1) + (4,5,6,0) gives (5,7,9,1).
			return make(a.x + b.x, a.y + b.y, a.z + b.z, a.w);
		}

		public static vec4 operator -(vec4 a, vec4 b)
		{
			return make(a.x - b.x, a.y - b.y, a.z - b.z, a.w);
		}

		public static vec4 operator *(vec4 a, float b)
		{
			return make(a.x * b, a.y * b, a.z * b, a.w);
		}

		public static vec4 operator *(float a, vec4 b)
		{
			return make(a * b.x, a * b.y, a * b.z, b.w);
		}

		public static bool operator ==(vec4 lhs, vec4 rhs)
		{
            return lhs.x.Equals(rhs.x) && lhs.y.Equals(rhs.y) && lhs.z.Equals(rhs.z) && lhs.w.Equals(rhs.w);
        }

		public static bool operator !=(vec4 lhs, vec4 rhs)
		{
            return (!(lhs == rhs));
		}

		#region Overrides

		/// <summary>
		/// Scales xyz to unit length and leaves w alone: (0,3,4,1) becomes (0,0.6,0.8,1). A zero
		/// xyz part is returned unchanged.
		/// </summary>
		public vec4 normalize3()
		{
			var l = (float)System.Math.Sqrt(this.dot3(this));
			if (l > 0)
				return this * (1f / l);
			return this;
		}
		public string tostring()
		{
			return "(" + x + "," + y + "," + z + "," + w + ")";
		}

		public bool Equals(vec4 other)
		{
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			return (obj is vec4) && Equals((vec4)obj);
		}

		public override int GetHashCode()
		{
			return (((x.GetHashCode() * 397) ^ y.GetHashCode()) * 397 ^ z.GetHashCode()) * 397 ^ w.GetHashCode();
		}

		#endregion

		public float x, y, z, w;
	}
}
