/*
 * Unit tests for the runtime's data readers and holders, each fed from in-memory UTF-8 text or set
 * up directly. An INI reader yields keyed sections, and DefaultSection reads typed launcher
 * settings from its default section. An SRT reader yields subtitle entries looked up by time.
 * PlayerSession and Pins store objects under string keys.
 */
using System;
using System.IO;
using System.Text;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.Runtime;
using Xunit;

namespace Stubble.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// Each call returns a fresh stream positioned at the start, so every Load reads the whole
        /// text.
        /// </summary>
        internal static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void IniReaderSplitsSectionsSkipsCommentsAndCutsAtFirstEquals()
        {
            var reader = new IniReader();
            // The expected results below trace this text: the '#' line is dropped, "Url = a=b "
            // splits only at its first '=' and is trimmed to key "Url" and value "a=b", and
            // "=orphan" stores nothing under an empty key.
            reader.Load(Text("Renderer=Veldrid_GL\n# SkipLauncher=true\nUrl = a=b \n=orphan\n[subtitles]\nEnglish=en.srt\n"));

            Assert.Equal("Veldrid_GL", reader.DefaultSection["Renderer"]);
            Assert.False(reader.DefaultSection.ContainsKey("SkipLauncher"));
            Assert.Equal("a=b", reader.DefaultSection["Url"]);
            Assert.False(reader.DefaultSection.ContainsKey(""));
            Assert.Equal("en.srt", reader.GetSectionOrDefault("subtitles")["English"]);
            // Keys below [subtitles] belong only to that section, and a missing key reads as null
            // rather than throwing.
            Assert.Null(reader.DefaultSection["English"]);
            Assert.Null(reader.GetSectionOrDefault("missing"));
        }

        [Fact]
        public void SrtReaderReadsCommaTimecodesMultiLineTextAndAnUnterminatedLastBlock()
        {
            // The second block has no trailing blank line, so the reader must also close a block
            // at end of input; "<br>" becomes a line break.
            var subtitles = new SrtReader().Load(Text(
                "1\n00:00:01,500 --> 00:00:04,000\nHello<br>there\nsecond line\n\n" +
                "2\n00:01:02,250 --> 00:01:05,000\nLast"));

            Assert.Equal("Hello\nthere\nsecond line", subtitles.GetEntryOrDefault(1.5).Text);
            // An entry covers its start inclusively and its end exclusively: 1.5 and 3.9 find the
            // first entry, while 1.4 and 4.0 find none.
            Assert.Null(subtitles.GetEntryOrDefault(1.4));
            Assert.Null(subtitles.GetEntryOrDefault(4.0));
            // 00:01:02,250 is 62 + 0.25 = 62.25 seconds, with a comma before the milliseconds.
            var last = subtitles.GetEntryOrDefault(62.25);
            Assert.Equal("Last", last.Text);
            Assert.Equal(65.0, last.End);
            Assert.Equal("Hello\nthere\nsecond line", subtitles.GetEntryOrDefault(3.9).Text);
        }

        [Fact]
        public void PlayerSessionKeepsReplacesAndDestroysItsObjects()
        {
            var session = new PlayerSession();
            var destroyed = new System.Collections.Generic.List<string>();
            // The third delegate says whether a stored object must be replaced; while it is false,
            // the stored object is returned and the factory is not called.
            string made = session.GetOrCreate("fbo", () => "first", s => false, destroyed.Add);
            Assert.Equal("first", session.GetOrCreate("fbo", () => "second", s => false, destroyed.Add));
            Assert.Empty(destroyed);

            // Once the check rejects "first", the session destroys it before storing the new
            // "third".
            Assert.Equal("third", session.GetOrCreate("fbo", () => "third", s => s == "first", destroyed.Add));
            Assert.Equal(new[] { "first" }, destroyed);

            // Set also destroys the object it replaces.
            session.Set("fbo", "fourth");
            Assert.Equal(new[] { "first", "third" }, destroyed);
            Assert.Equal("fourth", session.GetOrCreate<string>("fbo", () => "unused"));

            // A stored value of another type reads as that type's default, 0 here, and stays
            // stored, as the following Remove shows.
            Assert.Equal(0, session.GetOrCreate<int>("fbo"));
            Assert.True(session.Remove("fbo"));
            Assert.False(session.Remove("fbo"));
            Assert.False(session.ContainsKey("fbo"));
            Assert.Equal("first", made);
        }

        [Fact]
        public void PinsWrapPlainValuesAndNameAMissingPin()
        {
            // Plain values given to Pins are wrapped in a Pin of their type.
            var pins = new Pins { { "index", 3 }, { "fbo", new Pin<string>(null) } };
            pins["alpha"] = 0.5f;

            Assert.IsType<Pin<float>>(pins["alpha"]);
            Assert.Equal(0.5f, pins.Get<float>("alpha"));
            Assert.Equal(typeof(string), ((Pin)pins["fbo"]).DataType);
            pins.Set("index", 7);
            Assert.Equal(7, pins.Get<int>("index"));
            // Set changes the current value only; DefaultValue keeps the value the pin was made
            // with.
            Assert.Equal(3, ((Pin<int>)pins["index"]).DefaultValue);
            // Reading a missing pin throws, and the message names it in quotes.
            var error = Assert.Throws<ArgumentException>(() => pins["nope"]);
            Assert.Contains("'nope'", error.Message);
        }

        [Fact]
        public void DefaultSectionReadsRendererSkipLauncherAndAudioStreams()
        {
            var reader = new IniReader();
            // "TRUE" must count as true, and the empty item between ";;" and the one after the
            // last ';' are dropped.
            reader.Load(Text("Renderer=Veldrid_GL\nSkipLauncher=TRUE\nAudioStreams=music.ogg;;voice.ogg;\nPouetGroupId=12\n"));
            var defaults = new DefaultSection(reader.DefaultSection);

            Assert.Equal(RendererKind.VeldridGl, defaults.RendererKind);
            Assert.True(defaults.SkipLauncher);
            Assert.Equal(new[] { "music.ogg", "voice.ogg" }, defaults.AudioStreamNames);
            // A group id of its own does not make IsPreparedForPouet true.
            Assert.False(defaults.IsPreparedForPouet);
            Assert.Equal(12, defaults.PouetGroupId);

            // With an empty section, every setting falls back to its default: Classic, false, no
            // streams, -1 and "".
            var empty = new DefaultSection(new IniReader().DefaultSection);
            Assert.Equal(RendererKind.Classic, empty.RendererKind);
            Assert.False(empty.SkipLauncher);
            Assert.Empty(empty.AudioStreamNames);
            Assert.Equal(-1, empty.PouetGroupId);
            Assert.Equal("", empty.DefaultSubtitle);
        }
    }
}
