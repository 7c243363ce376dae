// Stand-in for BASS.NET (Un4seen.Bass, Un4seen.Bass.AddOn.Fx) together with the native bass and
// bass_fx libraries it loads, holding only the members Stubble's AudioManager calls. It decodes
// WAV itself, MP3 through NLayer and Ogg Vorbis through NVorbis into 16-bit PCM. There is no
// sound device on this machine, so nothing is sent to one: a playing channel's position follows
// the clock, scaled by its FREQ and TEMPO attributes, and decode-only channels hand out their
// samples through BASS_ChannelGetData. The END sync fires when a source is found at its end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_AC3_DYNAMIC_RANGE = 0x800,
        BASS_MP3_SETPOS = 0x20000,
        BASS_STREAM_DECODE = 0x200000
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED,
        BASS_ACTIVE_PLAYING,
        BASS_ACTIVE_PAUSED
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_FREQ = 1,
        BASS_ATTRIB_VOL,
        BASS_ATTRIB_PAN,
        BASS_ATTRIB_TEMPO = 0x10000,
        BASS_ATTRIB_TEMPO_PITCH,
        BASS_ATTRIB_TEMPO_OPTION_SEQUENCE_MS,
        BASS_ATTRIB_TEMPO_OPTION_SEEKWINDOW_MS
    }

    public enum BASSError
    {
        BASS_OK = 0,
        BASS_ERROR_FILEOPEN = 2,
        BASS_ERROR_HANDLE = 5,
        BASS_ERROR_POSITION = 7,
        BASS_ERROR_INIT = 8,
        BASS_ERROR_ALREADY = 14,
        BASS_ERROR_ILLTYPE = 19,
        BASS_ERROR_ILLPARAM = 20,
        BASS_ERROR_FILEFORM = 41,
        BASS_ERROR_NOTAVAIL = 37,
        BASS_ERROR_DECODE = 38,
        BASS_ERROR_ENDED = 45
    }

    [Flags]
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0
    }

    public enum BASSSync
    {
        BASS_SYNC_END = 2
    }

    public enum BASSMode
    {
        BASS_POS_BYTE = 0
    }

    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);

    public static class BassNet
    {
        /// <summary>
        /// The stand-in shows no splash screen, so there is nothing for a registration to do.
        /// </summary>
        public static void Registration(string email, string registrationKey)
        {
        }
    }

    /// <summary>
    /// One stream: decoded 16-bit samples, or a tempo channel playing another stream's samples.
    /// </summary>
    internal class Channel
    {
        public short[] Samples;
        public int Frequency;
        public int Channels;
        public BASSFlag Flags;
        public Channel Source;
        public readonly Dictionary<BASSAttribute, float> Attributes = new Dictionary<BASSAttribute, float>();
        public readonly List<Tuple<int, SYNCPROC, IntPtr>> EndSyncs = new List<Tuple<int, SYNCPROC, IntPtr>>();
        public bool EndSignalled;

        /// <summary>
        /// Read position in bytes, taken at the last change of state.
        /// </summary>
        public double BasePosition;
        public readonly Stopwatch Clock = new Stopwatch();
        public bool Paused;

        public bool IsDecodeOnly => (Flags & BASSFlag.BASS_STREAM_DECODE) != 0;
        public Channel Data => Source ?? this;
        public int BytesPerSecond => Data.Frequency * Data.Channels * 2;
        public long Length => Data.Samples.LongLength * 2;

        /// <summary>
        /// FREQ against the stream's own rate, times the tempo change in percent.
        /// </summary>
        public double Rate => Attributes[BASSAttribute.BASS_ATTRIB_FREQ] / Data.Frequency * (1 + Attributes[BASSAttribute.BASS_ATTRIB_TEMPO] / 100);

        public double Position => Math.Min(Length, BasePosition + (Clock.IsRunning ? Clock.Elapsed.TotalSeconds * Rate * BytesPerSecond : 0));

        /// <summary>
        /// Makes the current position the base, so a change of rate or state counts from now.
        /// </summary>
        public void Rebase(bool running)
        {
            BasePosition = Position;
            if (running)
                Clock.Restart();
            else
                Clock.Reset();
        }
    }

    public static class Bass
    {
        private static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        private static int _nextHandle = 1;
        private static bool _loaded, _initialized;
        [ThreadStatic] private static BASSError _error;

        /// <summary>
        /// Succeeds when the library file is in the folder.
        /// </summary>
        public static bool LoadMe(string folder)
        {
            _loaded = File.Exists(Path.Combine(folder, "bass.dll"));
            return _loaded || Fail(BASSError.BASS_ERROR_FILEOPEN);
        }

        public static bool FreeMe()
        {
            bool wasLoaded = _loaded;
            _loaded = false;
            return wasLoaded;
        }

        public static BASSError BASS_ErrorGetCode() => _error;

        /// <summary>
        /// The device, rate, flags and window are ignored and no output is opened. BASS itself
        /// opens a sound device and can fail on it, which never happens here.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (!_loaded)
                return Fail(BASSError.BASS_ERROR_INIT);
            if (_initialized)
                return Fail(BASSError.BASS_ERROR_ALREADY);
            _initialized = true;
            return Ok();
        }

        public static bool BASS_Free()
        {
            if (!_initialized)
                return Fail(BASSError.BASS_ERROR_INIT);
            lock (Channels)
                Channels.Clear();
            _initialized = false;
            return Ok();
        }

        /// <summary>
        /// Reads the file from memory and decodes all of it.
        /// </summary>
        public static int BASS_StreamCreateFile(IntPtr memory, long offset, long length, BASSFlag flags)
        {
            if (!_initialized)
                return FailHandle(BASSError.BASS_ERROR_INIT);
            // Only BASS_STREAM_DECODE among the flags has any effect. The bytes are copied out at
            // once, where BASS reads the given memory for as long as the stream lives.
            var data = new byte[length];
            Marshal.Copy(new IntPtr(memory.ToInt64() + offset), data, 0, (int)length);
            Channel channel;
            try
            {
                channel = Decoder.Decode(data);
            }
            catch (Exception)
            {
                channel = null;
            }
            if (channel == null)
                return FailHandle(BASSError.BASS_ERROR_FILEFORM);
            channel.Flags = flags;
            return Add(channel);
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (Channels)
                return Channels.Remove(handle) ? Ok() : Fail(BASSError.BASS_ERROR_HANDLE);
        }

        /// <summary>
        /// Every sync type is treated as END and param is ignored. The procedure runs on whichever
        /// thread calls BASS_ChannelIsActive, BASS_ChannelGetPosition or BASS_ChannelGetData,
        /// whereas BASS calls syncs from its own threads.
        /// </summary>
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailHandle(BASSError.BASS_ERROR_HANDLE);
            int sync = _nextHandle++;
            channel.EndSyncs.Add(Tuple.Create(sync, proc, user));
            Ok();
            return sync;
        }

        /// <summary>
        /// restart plays from the start; otherwise a paused channel resumes where it was.
        /// </summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            if (channel.IsDecodeOnly)
                return Fail(BASSError.BASS_ERROR_DECODE);
            channel.Rebase(true);
            if (restart)
            {
                channel.BasePosition = 0;
                channel.Data.EndSignalled = false;
            }
            channel.Paused = false;
            return Ok();
        }

        public static bool BASS_ChannelPause(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            if (!channel.Clock.IsRunning)
                return Fail(BASSError.BASS_ERROR_NOTAVAIL);
            channel.Rebase(false);
            channel.Paused = true;
            return Ok();
        }

        public static bool BASS_ChannelStop(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            channel.Rebase(false);
            channel.Paused = false;
            return Ok();
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
            {
                Fail(BASSError.BASS_ERROR_HANDLE);
                return BASSActive.BASS_ACTIVE_STOPPED;
            }
            CheckEnd(channel);
            Ok();
            if (channel.Clock.IsRunning)
                return BASSActive.BASS_ACTIVE_PLAYING;
            return channel.Paused ? BASSActive.BASS_ACTIVE_PAUSED : BASSActive.BASS_ACTIVE_STOPPED;
        }

        public static long BASS_ChannelGetLength(int handle, BASSMode mode)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailValue(BASSError.BASS_ERROR_HANDLE);
            Ok();
            return channel.Length;
        }

        /// <summary>
        /// -1 for an unknown handle.
        /// </summary>
        public static long BASS_ChannelGetPosition(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailValue(BASSError.BASS_ERROR_HANDLE);
            CheckEnd(channel);
            Ok();
            return (long)channel.Position / (2 * channel.Data.Channels) * (2 * channel.Data.Channels);
        }

        public static bool BASS_ChannelSetPosition(int handle, double seconds)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            long bytes = BASS_ChannelSeconds2Bytes(handle, seconds);
            if (seconds < 0 || bytes >= channel.Length)
                return Fail(BASSError.BASS_ERROR_POSITION);
            channel.Rebase(channel.Clock.IsRunning);
            channel.BasePosition = bytes;
            channel.Data.EndSignalled = false;
            return Ok();
        }

        /// <summary>
        /// Whole sample frames of the channel's own format.
        /// </summary>
        public static long BASS_ChannelSeconds2Bytes(int handle, double seconds)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailValue(BASSError.BASS_ERROR_HANDLE);
            Ok();
            int frame = 2 * channel.Data.Channels;
            return (long)(seconds * channel.BytesPerSecond) / frame * frame;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long bytes)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailValue(BASSError.BASS_ERROR_HANDLE);
            Ok();
            return (double)bytes / channel.BytesPerSecond;
        }

        /// <summary>
        /// Copies the next samples of a decode-only channel: the number of bytes copied, or -1
        /// once the channel has ended.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, short[] buffer, int length)
        {
            var channel = Find(handle);
            if (channel == null)
                return FailValue(BASSError.BASS_ERROR_HANDLE);
            if (!channel.IsDecodeOnly)
                return FailValue(BASSError.BASS_ERROR_NOTAVAIL);
            int start = (int)(channel.BasePosition / 2);
            int count = Math.Min(Math.Min(length / 2, buffer.Length), channel.Data.Samples.Length - start);
            if (count <= 0)
            {
                CheckEnd(channel);
                return FailValue(BASSError.BASS_ERROR_ENDED);
            }
            // Raw source samples are copied even for a decode-only tempo channel, so its TEMPO,
            // FREQ and pitch change nothing here, while BASS_FX hands out the processed audio.
            Array.Copy(channel.Data.Samples, start, buffer, 0, count);
            channel.BasePosition += count * 2;
            CheckEnd(channel);
            Ok();
            return count * 2;
        }

        public static bool BASS_ChannelGetAttribute(int handle, BASSAttribute attribute, ref float value)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            if (!channel.Attributes.TryGetValue(attribute, out float current))
                return Fail(BASSError.BASS_ERROR_ILLTYPE);
            value = current;
            return Ok();
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attribute, float value)
        {
            var channel = Find(handle);
            if (channel == null)
                return Fail(BASSError.BASS_ERROR_HANDLE);
            if (!channel.Attributes.ContainsKey(attribute))
                return Fail(BASSError.BASS_ERROR_ILLTYPE);
            // BASS takes a FREQ of 0 as the stream's original rate; this stub refuses it.
            if (attribute == BASSAttribute.BASS_ATTRIB_FREQ && value <= 0)
                return Fail(BASSError.BASS_ERROR_ILLPARAM);
            channel.Rebase(channel.Clock.IsRunning);
            channel.Attributes[attribute] = value;
            return Ok();
        }

        #region Shared with BassFx

        internal static bool IsInitialized => _initialized;

        internal static int Add(Channel channel)
        {
            channel.Attributes[BASSAttribute.BASS_ATTRIB_FREQ] = channel.Data.Frequency;
            // VOL and PAN are stored and can be read back, but nothing uses them.
            channel.Attributes[BASSAttribute.BASS_ATTRIB_VOL] = 1;
            channel.Attributes[BASSAttribute.BASS_ATTRIB_PAN] = 0;
            // TEMPO is given to every channel, so setting it on a plain stream succeeds here and
            // scales Rate. BASS answers ILLTYPE for that attribute on a channel that is not a
            // tempo stream.
            channel.Attributes[BASSAttribute.BASS_ATTRIB_TEMPO] = 0;
            lock (Channels)
            {
                int handle = _nextHandle++;
                Channels[handle] = channel;
                Ok();
                return handle;
            }
        }

        internal static Channel Find(int handle)
        {
            lock (Channels)
                return Channels.TryGetValue(handle, out var channel) ? channel : null;
        }

        internal static bool Fail(BASSError error)
        {
            _error = error;
            return false;
        }

        /// <summary>
        /// The 0 handle of a failed creation.
        /// </summary>
        internal static int FailHandle(BASSError error)
        {
            _error = error;
            return 0;
        }

        /// <summary>
        /// The -1 of a failed query.
        /// </summary>
        private static int FailValue(BASSError error)
        {
            _error = error;
            return -1;
        }

        private static bool Ok()
        {
            _error = BASSError.BASS_OK;
            return true;
        }

        /// <summary>
        /// A playing channel that has reached the end of its data stops, and the END syncs of the
        /// data's stream fire once.
        /// </summary>
        private static void CheckEnd(Channel channel)
        {
            var data = channel.Data;
            if (channel.Position < channel.Length || data.EndSignalled)
                return;
            if (channel.Clock.IsRunning)
                channel.Rebase(false);
            data.EndSignalled = true;
            int handle = 0;
            lock (Channels)
                foreach (var pair in Channels)
                    if (pair.Value == data)
                        handle = pair.Key;
            // Only the syncs stored on the data's stream run, and they are given that stream's
            // handle. Syncs set on a tempo channel are kept but never called here, whereas BASS
            // calls each sync with the channel it was set on.
            foreach (var sync in data.EndSyncs.ToArray())
                sync.Item2(sync.Item1, handle, 0, sync.Item3);
        }

        #endregion
    }
}

namespace Un4seen.Bass.AddOn.Fx
{
    public static class BassFx
    {
        private static bool _loaded;

        /// <summary>
        /// Succeeds when the library file is in the folder.
        /// </summary>
        public static bool LoadMe(string folder)
        {
            _loaded = File.Exists(Path.Combine(folder, "bass_fx.dll"));
            return _loaded || Bass.Fail(BASSError.BASS_ERROR_FILEOPEN);
        }

        public static bool FreeMe()
        {
            bool wasLoaded = _loaded;
            _loaded = false;
            return wasLoaded;
        }

        /// <summary>
        /// A channel playing the decode-only source with its own rate, tempo and pitch; decode-only
        /// itself when the flags say so.
        /// </summary>
        public static int BASS_FX_TempoCreate(int channel, BASSFlag flags)
        {
            var source = Bass.Find(channel);
            if (!_loaded || !Bass.IsInitialized)
                return Bass.FailHandle(BASSError.BASS_ERROR_INIT);
            if (source == null)
                return Bass.FailHandle(BASSError.BASS_ERROR_HANDLE);
            if (!source.IsDecodeOnly)
                return Bass.FailHandle(BASSError.BASS_ERROR_DECODE);
            var tempo = new Channel { Source = source, Flags = flags };
            int handle = Bass.Add(tempo);
            // Pitch and the two tempo options are only stored and read back. Changing them alters
            // neither Rate nor the samples.
            tempo.Attributes[BASSAttribute.BASS_ATTRIB_TEMPO_PITCH] = 0;
            tempo.Attributes[BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEQUENCE_MS] = 82;
            tempo.Attributes[BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEEKWINDOW_MS] = 28;
            return handle;
        }
    }
}
