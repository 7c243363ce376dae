using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;


namespace Syvidor.Daltavia.Stubble.Services
{
	/// Manages all audio input and output using BASS from Un4seen.

	[ComVisible(false)]
	public class AudioManager
	{
		#region Constants
		private const int DefaultDevice = -1;
		private const int DefaultFrequency = 44100;
		private const string ResourceNamespace = "Syvidor.Daltavia.Stubble.Resources";
		#endregion Constants

		#region Fields
		private readonly ILog _log;
		private readonly IntPtr _windowHandle;

		private int _streamHandle;
		private float _originalSampleRate;
		private double _streamPositionCache;

		private GCHandle _streamGcHandle;
		private SYNCPROC _endOfStreamSyncProc;

		/// Helper BASS FX handle running on top of <see cref="_streamHandle" /> which allows for tempo adjustments.
		private int _bassFxHandle;
		#endregion Fields

		#region Properties and Indexers
		/// <summary>
		/// Validity depends only on the tempo channel, because playback, position and attributes
		/// all go through it.
		/// </summary>
		public bool IsStreamValid => _bassFxHandle != 0;

		/// <summary>
		/// Without a stream, the position is only kept in the cache. LoadStream applies a non-zero
		/// cached value to the next stream.
		/// </summary>
		public double StreamPositionInSeconds {
			get {
				if (!IsStreamValid) {
					return _streamPositionCache;
				}

				return GetPositionInSeconds(_bassFxHandle);
			}
			set {
				if (IsStreamValid) {
					SetPositionInSeconds(_bassFxHandle, value);
				} else {
					_streamPositionCache = value;
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Missing class compatibility with Richcut")]
		public bool IsInitialized {
			get;
			private set;
		}

		[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Missing class compatibility with Richcut")]
		public bool IsPlaying {
			get {
				if (IsInitialized && IsStreamValid) {
					return Bass.BASS_ChannelIsActive(_bassFxHandle) == BASSActive.BASS_ACTIVE_PLAYING;
				} else {
					return false;
				}
			}
			set {
				// This compares against the real channel state, so setting the current value does
				// nothing.
				if (value != IsPlaying) {
					if (value) {
						Play();
					} else {
						Pause();
					}
				}
			}
		}

		/// Gets or sets the current playback tempo in percent.
		public float PlaybackTempoInPercent {
			// Example: with an original rate of 44100 Hz, setting 50% sets 22050 Hz, and reading
			// it back gives 22050 / 44100 * 100 = 50.
			get => (SampleRate / _originalSampleRate) * 100;
			set => SampleRate = (value / 100) * _originalSampleRate;
		}

		/// Gets or sets the sample rate in Hz.
		public float SampleRate {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_FREQ); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_FREQ, value); }
		}

		/// Gets or sets the volume between 0.0 and 1.0.
		public float Volume {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_VOL); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_VOL, value); }
		}

		/// Gets or sets the panning between -1.0 (left) and 1.0 (right).
		public float Pan {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_PAN); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_PAN, value); }
		}

		/// Gets or sets the playback tempo in percent. The range goes from -95% to 5000% (or greater).
		public float Tempo {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO, value); }
		}

		/// <see cref="BASS.BASS_ATTRIB_TEMPO_OPTION_SEQUENCE_MS"/>.
		public float TempoSequence {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEQUENCE_MS); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEQUENCE_MS, value); }
		}

		/// <see cref="BASS.BASS_ATTRIB_TEMPO_OPTION_SEEKWINDOW_MS"/>.
		public float TempoSeekWindow {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEEKWINDOW_MS); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_OPTION_SEEKWINDOW_MS, value); }
		}

		/// The playback pitch in semitones. The range is -60 (an octave down) to 60 (an octave up). The
		/// default is 0, and the normal range is -12 (-2 octaves) to 12 (+2 octaves). The extremes are
		/// possible but their quality is likely to be terrible.
		public float Pitch {
			get { return GetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_PITCH); }
			set { SetChannelAttribute(BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, value); }
		}

		public bool HasReachedEndOfStream { get; private set; }

		public double StreamLength { get; private set; }

		public bool CreateStreamInDecodeOnlyMode { get; set; }

		internal int AudioStreamIndex { get; set; }

		/// <summary>
		/// A fixed folder under the temp path, shared by every run, so a file there may still be
		/// locked by another process.
		/// </summary>
		private string NativeLibraryDir => Path.Combine(Path.GetTempPath(), "stubble.native");
		#endregion Properties and Indexers

		/// Specify whether playing should restart from the beginning or continue
		/// from the current position
		private bool _restart = true;

		#region Constructors
		public AudioManager(ILog log, IntPtr windowHandle)
		{
			_log = log;
			_windowHandle = windowHandle;
		}
		#endregion Constructors

		#region Methods
		public void Initialize()
		{
			// Repeated calls do nothing once initialization has completed.
			if (IsInitialized) {
				return;
			}
			PreventSplashScreen();
			// DumpResource writes to relative paths, so the libraries land in NativeLibraryDir
			// only while this scope sets it as the current directory.
			using (var scope = new CurrentDirectoryScope(NativeLibraryDir)) {
				DumpNativeDlls();
				if (!InitializeBass()) {
					return;
				}
				LoadBassFx();
			}

			IsInitialized = true;
		}

		public void Shutdown()
		{
			if (!IsInitialized) {
				return;
			}
			UnloadStream();
			UnloadBassFx();
			FreeBass();

			IsInitialized = false;
		}

		public bool LoadStream(string filepath)
		{
			UnloadStream();

			byte[] data = DemoPlayer.Instance.GetStream(filepath).ReadAllBytesAndDispose();

			// The buffer stays pinned while BASS reads it as a memory stream. UnloadStream frees
			// both channels before it releases this handle.
			_streamGcHandle = GCHandle.Alloc(data, GCHandleType.Pinned);

			// BASS_MP3_SETPOS is set only for .mp3 files, to allow exact seeking in them.
			var bassFlags = IsMp3File(filepath) ? BASSFlag.BASS_MP3_SETPOS : BASSFlag.BASS_DEFAULT;
			// The source is created decode-only because the tempo channel pulls its data from it.
			bassFlags |= BASSFlag.BASS_STREAM_DECODE;
			_streamHandle = Bass.BASS_StreamCreateFile(_streamGcHandle.AddrOfPinnedObject(), 0, data.Length, bassFlags);
			if (_streamHandle == 0) {
				Error("Could not load BASS stream from file {0}: {1}", filepath, Bass.BASS_ErrorGetCode());
				return IsStreamValid;
			}

			// This resets the flags for the tempo channel. It is made decode-only only on request,
			// and otherwise plays to the output device.
			bassFlags = BASSFlag.BASS_AC3_DYNAMIC_RANGE;
			if (CreateStreamInDecodeOnlyMode) {
				bassFlags |= BASSFlag.BASS_STREAM_DECODE;
			}

			_bassFxHandle = BassFx.BASS_FX_TempoCreate(_streamHandle, bassFlags);
			if (_bassFxHandle == 0) {
				Error("Could not create BASS FX channel from file {0}: {1}", filepath, Bass.BASS_ErrorGetCode());
				return IsStreamValid;
			}

			// This is the base rate for PlaybackTempoInPercent. It is read before any tempo change
			// is made.
			_originalSampleRate = SampleRate;

			// The length must be known before a stored position can be applied.
			UpdateStreamLength();

			// Restore the position if we have a stored one, otherwise restart from the beginning next time
			if (_streamPositionCache == 0) {
				_restart = true;
			} else {
				StreamPositionInSeconds = _streamPositionCache;
				_restart = false;
			}

			// The delegate is kept in a field so the garbage collector cannot collect it while
			// BASS still holds the native callback.
			_endOfStreamSyncProc = OnEndOfStream;
			// The sync is set on the source stream, so it fires when decoding reaches the end of
			// the file and not on the tempo channel.
			Bass.BASS_ChannelSetSync(_streamHandle, BASSSync.BASS_SYNC_END, 0, _endOfStreamSyncProc, IntPtr.Zero);

			return IsStreamValid;
		}

		public void UnloadStream()
		{
			// Only unloading a stream resets the position; one set while no stream is loaded is
			// kept for the next.
			bool resetPosition = IsStreamValid;
			if (IsStreamValid) {
				Stop();
			}

			EnsureStreamsAreFree();

			if (_streamGcHandle.IsAllocated) {
				_streamGcHandle.Free();
			}

			HasReachedEndOfStream = false;
			if (resetPosition) {
				StreamPositionInSeconds = 0;
			}
			StreamLength = 0;
		}

		public void Play()
		{
			// When _restart is true, playback starts from the beginning. When it is false, it
			// resumes from the current position.
			if (!Bass.BASS_ChannelPlay(_bassFxHandle, _restart)) {
				Error("Could not play BASS channel: {0}", Bass.BASS_ErrorGetCode());
			}
		}

		public void Pause()
		{
			// In decode-only mode the channel is not played, so there is nothing to pause.
			if (CreateStreamInDecodeOnlyMode) {
				return;
			}

			if (Bass.BASS_ChannelPause(_bassFxHandle)) {
				_restart = false;
			} else {
				Error("Could not pause BASS channel: {0}", Bass.BASS_ErrorGetCode());
			}
		}

		public void Stop()
		{
			if (Bass.BASS_ChannelStop(_bassFxHandle)) {
				_restart = true;
			} else {
				Error("Could not stop BASS channel: {0}", Bass.BASS_ErrorGetCode());
			}
		}

		public bool TryGetPositionInSeconds(out double pos)
		{
			return TryGetStreamPositionInSeconds(_bassFxHandle, out pos);
		}

		public int GetNumberOfBytesIn(double time)
		{
			if (!IsInitialized || _bassFxHandle == 0) {
				return 0;
			}

			return (int)Bass.BASS_ChannelSeconds2Bytes(_bassFxHandle, time);
		}

		/// <summary>
		/// Returns true without writing to data when nothing is loaded. lengthInBytes must not
		/// exceed data.Length * 2.
		/// </summary>
		public bool GetSamples(int lengthInBytes, ref short[] data)
		{
			if (IsInitialized && _bassFxHandle != 0) {
				if (Bass.BASS_ChannelGetData(_bassFxHandle, data, lengthInBytes) == -1) {
					Error("Could not get samples for channel: {0}", Bass.BASS_ErrorGetCode());
					return false;
				}
			}

			return true;
		}

		#region Private helper methods
		private void DumpNativeDlls()
		{
			new[] { "bass.dll", "bass_fx.dll" }.ToList().ForEach(DumpResource);
		}

		private void DumpResource(string unprefixedResourceName)
		{
			string resourceName = ResourceNamespace + "." + unprefixedResourceName;
			using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
				if (stream == null) {
					throw new InvalidOperationException("Unable to dump resource " + resourceName + ".");
				}

				try {
					using (FileStream fileStream = File.Create(unprefixedResourceName)) {
						stream.CopyTo(fileStream);
					}
				}
					// Daltavia might still be running and hold the file; so ignore on file lock.
				catch (IOException ioe) {
					_log.Error("Unable to dump resource " + unprefixedResourceName + ": " + ioe.Message);
					_log.Error("Allowing continuation since this will mostly happen when Daltavia is still open.");
				}
			}
		}

		private bool InitializeBass()
		{
			// The native library is loaded from the dump folder first. If that fails, BASS_Init is
			// not attempted, and the manager stays uninitialized.
			if (!Bass.LoadMe(NativeLibraryDir) || !Bass.BASS_Init(DefaultDevice, DefaultFrequency, BASSInit.BASS_DEVICE_DEFAULT, _windowHandle)) {
				Error("Could not init BASS: {0}", Bass.BASS_ErrorGetCode());
				return false;
			}
			return true;
		}

		private void FreeBass()
		{
			// The library is only unloaded after BASS_Free succeeds.
			if (Bass.BASS_Free()) {
				Bass.FreeMe();
			} else {
				Error("Could not shut down BASS: {0}", Bass.BASS_ErrorGetCode());
			}
		}

		private void LoadBassFx()
		{
			if (!BassFx.LoadMe(NativeLibraryDir)) {
				Error($"Unable to load BASS FX: {Bass.BASS_ErrorGetCode()}");
			}
		}

		private void UnloadBassFx()
		{
			if (!IsInitialized) {
				return;
			}
			if (!BassFx.FreeMe()) {
				Error($"Unable to unload BASS FX: {Bass.BASS_ErrorGetCode()}");
			}
		}

		private void UpdateStreamLength()
		{
			long lenBytes = Bass.BASS_ChannelGetLength(_streamHandle, BASSMode.BASS_POS_BYTE);
			StreamLength = Bass.BASS_ChannelBytes2Seconds(_streamHandle, lenBytes);
		}

		private void SetPositionInSeconds(int handle, double pos)
		{
			// A position at or past the end does not seek. It only marks the stream as ended.
			if (pos >= StreamLength) {
				HasReachedEndOfStream = true;
			} else {
				HasReachedEndOfStream = false;

				if (pos < StreamLength) {
					if (!Bass.BASS_ChannelSetPosition(handle, pos)) {
						Error("Could not set BASS channel position: {0}", Bass.BASS_ErrorGetCode());
					}
				}
			}
		}

		private double GetPositionInSeconds(int handle)
		{
			// Unlike TryGetPositionInSeconds, this throws when BASS cannot report the position.
			if (!TryGetStreamPositionInSeconds(handle, out double pos)) {
				throw new InvalidOperationException("Could not get channel position: " + Bass.BASS_ErrorGetCode());
			}

			return pos;
		}

		private bool TryGetStreamPositionInSeconds(int handle, out double position)
		{
			// Position of the handle filter in bytes
			long bytesPosition = Bass.BASS_ChannelGetPosition(handle);
			// BASS_ChannelGetPosition returns -1 on failure.
			if (bytesPosition >= 0) {
				// The bytes position on the FX filter is correct though
				position = Bass.BASS_ChannelBytes2Seconds(handle, bytesPosition);
				return true;
			}

			position = 0;
			return false;
		}

		private void OnEndOfStream(int handle, int channel, int data, IntPtr user)
		{
			// Prevent pause after stream end. This is left to the macro's discretion.
			_restart = false;

			HasReachedEndOfStream = true;
		}

		private void EnsureStreamsAreFree()
		{
			// The tempo channel is freed before the source stream it reads from.
			EnsureStreamIsFree(ref _bassFxHandle);
			EnsureStreamIsFree(ref _streamHandle);
		}

		private void EnsureStreamIsFree(ref int handle)
		{
			if (handle == 0) {
				return;
			}

			Bass.BASS_StreamFree(handle);
			handle = 0;
			_originalSampleRate = 0;
		}

		private float GetChannelAttribute(BASSAttribute attribute)
		{
			float value = 0;
			// Failures are logged and not thrown, and the value 0 is returned.
			if (!Bass.BASS_ChannelGetAttribute(_bassFxHandle, attribute, ref value)) {
				BASSError error = Bass.BASS_ErrorGetCode();
				Error("Could not get attribute {0}: {1}", attribute, error);
			}

			return value;
		}

		private void SetChannelAttribute(BASSAttribute attribute, float value)
		{
			if (!Bass.BASS_ChannelSetAttribute(_bassFxHandle, attribute, value)) {
				BASSError error = Bass.BASS_ErrorGetCode();
				Error("Could not set attribute {0}: {1}", attribute, error);
			}
		}

		private void Error(string format, params object[] args)
		{
			_log.Error(string.Format(format, args));
		}

		private static void PreventSplashScreen()
		{
			// http://www.un4seen.com/forum/?topic=13197.0
			BassNet.Registration("bass@licensee.example", "YOUR_BASS_REGISTRATION_KEY");
		}

		private static bool IsMp3File(string filepath)
		{
			return Path.GetExtension(filepath).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
		}
		#endregion Private helper methods
		#endregion Methods
	}
}
