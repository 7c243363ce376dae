using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using N = ImGuiNET;

namespace Syvidor.Daltavia.Stubble.Services.Interop
{
    [ComVisible(false)]
    public struct ImVec2
    {
        public float x, y;

        public ImVec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(ImVec2 v) => new Vector2(v.x, v.y);
        public static implicit operator ImVec2(Vector2 v) => new ImVec2(v.X, v.Y);
    }

    [ComVisible(false)]
    public struct ImVec4
    {
        public float x, y, z, w;

        public ImVec4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector4(ImVec4 v) => new Vector4(v.x, v.y, v.z, v.w);
    }

    public enum ImGuiCol
    {
        WindowBg = N.ImGuiCol.WindowBg,
        FrameBg = N.ImGuiCol.FrameBg,
        FrameBgHovered = N.ImGuiCol.FrameBgHovered,
        FrameBgActive = N.ImGuiCol.FrameBgActive,
        SliderGrab = N.ImGuiCol.SliderGrab,
        SliderGrabActive = N.ImGuiCol.SliderGrabActive,
        Button = N.ImGuiCol.Button,
        ButtonHovered = N.ImGuiCol.ButtonHovered,
        ButtonActive = N.ImGuiCol.ButtonActive
    }

    /// <summary>
    /// Default applies the setting on every call.
    /// </summary>
    public enum ImGuiCond
    {
        Default = N.ImGuiCond.None
    }

    [Flags]
    public enum ImGuiWindowFlags
    {
        NoTitleBar = N.ImGuiWindowFlags.NoTitleBar,
        NoResize = N.ImGuiWindowFlags.NoResize,
        NoMove = N.ImGuiWindowFlags.NoMove,
        NoScrollbar = N.ImGuiWindowFlags.NoScrollbar
    }

    /// <summary>
    /// A font of the atlas.
    /// </summary>
    [ComVisible(false)]
    public class ImFont
    {
        internal N.ImFontPtr Native { get; }

        internal ImFont(N.ImFontPtr native)
        {
            Native = native;
        }

        /// <summary>
        /// False until the atlas has been built since the font was added.
        /// </summary>
        public bool IsLoaded => Native.IsLoaded();

        /// <summary>
        /// Offset of every glyph, applied when the atlas is next built.
        /// </summary>
        public ImVec2 DisplayOffset
        {
            get => Native.ConfigData.GlyphOffset;
            set => Native.ConfigData.GlyphOffset = value;
        }

        public float Scale
        {
            get => Native.Scale;
            set => Native.Scale = value;
        }
    }

    /// <summary>
    /// Settings for adding a font; the atlas keeps a copy.
    /// </summary>
    [ComVisible(false)]
    public class ImFontConfig
    {
        public bool MergeMode { get; set; }
        public bool PixelSnapH { get; set; }
        public bool FontDataOwnedByAtlas { get; set; } = true;

        internal unsafe N.ImFontConfigPtr ToNative()
        {
            N.ImFontConfigPtr native = N.ImGuiNative.ImFontConfig_ImFontConfig();
            native.MergeMode = MergeMode;
            native.PixelSnapH = PixelSnapH;
            native.FontDataOwnedByAtlas = FontDataOwnedByAtlas;
            return native;
        }
    }

    /// <summary>
    /// The fonts of the context. Call ImGui.CreateFontsTexture after adding fonts.
    /// </summary>
    [ComVisible(false)]
    public class ImFontAtlas
    {
        /// <summary>
        /// Font data the atlas does not own, kept until ImGui.Shutdown frees it.
        /// </summary>
        internal static readonly List<IntPtr> UnownedFontData = new List<IntPtr>();

        private N.ImFontAtlasPtr Native => N.ImGui.GetIO().Fonts;

        public IntPtr GlyphRangesDefault => Native.GetGlyphRangesDefault();

        /// <summary>
        /// The data is copied into native memory, which the atlas frees when the config says it
        /// owns the data and ImGui.Shutdown frees otherwise.
        /// </summary>
        public ImFont AddFontFromMemoryTTF(byte[] data, float sizePixels, ImFontConfig config, IntPtr glyphRanges)
        {
            config = config ?? new ImFontConfig();
            IntPtr copy;
            if (config.FontDataOwnedByAtlas)
            {
                copy = N.ImGui.MemAlloc((uint)data.Length);
            }
            else
            {
                copy = Marshal.AllocHGlobal(data.Length);
                UnownedFontData.Add(copy);
            }
            Marshal.Copy(data, 0, copy, data.Length);
            return AddFont(config, native => Native.AddFontFromMemoryTTF(copy, data.Length, sizePixels, native, glyphRanges));
        }

        /// <summary>
        /// Null when the file cannot be read.
        /// </summary>
        public ImFont AddFontFromFileTTF(string filename, float sizePixels, ImFontConfig config, IntPtr glyphRanges)
        {
            if (!System.IO.File.Exists(filename))
                return null;
            return AddFont(config ?? new ImFontConfig(), native => Native.AddFontFromFileTTF(filename, sizePixels, native, glyphRanges));
        }

        private static unsafe ImFont AddFont(ImFontConfig config, Func<N.ImFontConfigPtr, N.ImFontPtr> add)
        {
            N.ImFontConfigPtr native = config.ToNative();
            try
            {
                N.ImFontPtr font = add(native);
                return font.NativePtr == null ? null : new ImFont(font);
            }
            finally
            {
                native.Destroy();
            }
        }
    }

    [ComVisible(false)]
    public class ImGuiIO
    {
        public ImVec2 DisplaySize => N.ImGui.GetIO().DisplaySize;
        public ImVec2 MousePos => N.ImGui.GetIO().MousePos;
        public ImFontAtlas Fonts { get; } = new ImFontAtlas();
    }

    [ComVisible(false)]
    public class ImGuiStyle
    {
        private static N.ImGuiStylePtr Native => N.ImGui.GetStyle();

        public ImVec2 ItemSpacing => Native.ItemSpacing;
        public ImVec2 WindowPadding => Native.WindowPadding;

        public float WindowBorderSize
        {
            get => Native.WindowBorderSize;
            set => Native.WindowBorderSize = value;
        }

        public float FrameBorderSize
        {
            get => Native.FrameBorderSize;
            set => Native.FrameBorderSize = value;
        }

        public void SetColor(ImGuiCol col, ImVec4 color)
        {
            Native.Colors[(int)col] = color;
        }
    }

    /// <summary>
    /// Collects characters into glyph ranges for adding a font.
    /// </summary>
    [ComVisible(false)]
    public class GlyphRangeBuilder
    {
        private readonly SortedSet<ushort> _chars = new SortedSet<ushort>();

        public void AddChar(ushort c)
        {
            _chars.Add(c);
        }

        /// <summary>
        /// Zero-terminated pairs of first and last character, in native memory that stays valid for
        /// the life of the process, as the atlas reads it whenever it is built.
        /// </summary>
        public unsafe IntPtr GetRanges()
        {
            N.ImFontGlyphRangesBuilderPtr builder = N.ImGuiNative.ImFontGlyphRangesBuilder_ImFontGlyphRangesBuilder();
            foreach (ushort c in _chars)
                builder.AddChar(c);
            builder.BuildRanges(out N.ImVector ranges);
            builder.Destroy();
            return ranges.Data;
        }
    }
}
