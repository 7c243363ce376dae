/*
 * Runs a scripted demo in a Windows window. Init reads the command line and picks where the demo
 * data comes from: an embedded "demo.dat" resource, a zip archive on disk, a loose Lua script, or
 * an extraction-only mode. In the zip cases it points the player's stream callbacks at the
 * archive. Run then gets a SettingsChoice from the launcher dialog, or builds one directly when
 * the launcher is skipped. LaunchDemo opens the window, sets up the script manager, renderer and
 * audio, and drives a main loop in two phases: a Lua loading phase, then one script call per
 * frame, optionally encoding video. Actions the player raises through PreFrameExecutionRequested
 * are queued and run at the start of each loop pass, and Init must succeed before Run is called.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using Syvidor.Daltavia.Stubble.Platform;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.Scripting;
using Syvidor.Daltavia.Stubble.Video;

namespace Syvidor.Daltavia.Stubble
{
	class Demo : IDisposable
	{
		/// <summary>
		/// Init switches on this value. ExtractData makes Init return false after extracting, so
		/// nothing is run in that mode.
		/// </summary>
		private enum RunMode
		{
			RunFromEmbeddedResource,
			RunFromFileSystem,
			RunFromArchive,
			ExtractData
		}

		/// <summary>
		/// Starts as a console log and is replaced by a file log in debug mode once the arguments
		/// are parsed, so earlier messages, including parser errors, go to the console.
		/// </summary>
		private ILog _log = new ConsoleLog();
		private string _archivePath;
		private string _scriptPath;
		/// <summary>
		/// Stays open for the demo's whole run because the stream callbacks read from it, and is
		/// closed in Dispose.
		/// </summary>
		private ZipArchive _archive;
		/// <summary>
		/// A ConcurrentQueue lets event handlers enqueue from any thread while the main loop
		/// dequeues.
		/// </summary>
		private readonly ConcurrentQueue<Action> _preFrameActions = new ConcurrentQueue<Action>();
		private ScriptLoaderBase _scriptLoader;
		private RunMode _runMode;
		private DemoArguments _arguments;
		/// <summary>
		/// Set in TryGetSettingsChoice and read by InitializeDemoState for the renderer kind, so
		/// the launcher step must come first.
		/// </summary>
		private DefaultSection _launcherDefaults;

		private static DemoPlayer Player => DemoPlayer.Instance;

		/// <summary>
		/// Gets the icon from this app's .exe file (probably embedded by the build script)
		/// </summary>
		private Icon ApplicationIcon
		{
			// Returns null when extraction fails. Each access extracts the icon again.
			get
			{
				Icon result = null;
				try
				{
					result = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
				}
				catch (Exception e)
				{
					_log.Error($"Could not load application icon: {e}");
				}
				return result;
			}
		}

		/// <summary>
		/// Matches the resource name exactly and case-sensitively.
		/// </summary>
		private bool HasDemoAsResourceStream =>
				Assembly.GetExecutingAssembly().GetManifestResourceNames().Any(name => name == "demo.dat");

		private static string DemoTitle =>
				GetAttributeOrDefault<AssemblyTitleAttribute>()?.Title ?? "Syvidor Stubble™";

		private static string Copyright
		{
			get
			{
				return GetAttributeOrDefault<AssemblyCopyrightAttribute>()?.Copyright
									 ?? "Copyright © " + GetDemoYear() + " Syvidor";
			}
		}

		private static string GroupName =>
				GetAttributeOrDefault<AssemblyCompanyAttribute>()?.Company ?? "Syvidor";

		private static string DefaultDemoArchivePath =>
				Path.Combine(DemoPlayer.Instance.PlayerDirectory, "demo.dat");

		/// <summary>
		/// MoonSharp replaces "?" with the requested module name, so require("x") looks for
		/// "x.lua".
		/// </summary>
		private static readonly string[] StubbleScriptLoaderModulePaths = { "?.lua" };

		/// <summary>
		/// Returns true only when a run mode was prepared. It returns false when prerequisites are
		/// missing, the arguments are invalid, the file is missing, or after an extraction.
		/// </summary>
		public bool Init(string[] args)
		{
			if (!TestPrerequisites())
			{
				return false;
			}
			if (ProcessArguments(args))
			{
				Debug("Initializing demo...");
				// With no input file, _runMode keeps its default, the first enum member. If no
				// resource is embedded, it falls back to the archive, whose path defaults to
				// demo.dat in the player directory.
				if (_runMode == RunMode.RunFromEmbeddedResource && !HasDemoAsResourceStream)
				{
					_runMode = RunMode.RunFromArchive;
				}
				switch (_runMode)
				{
					case RunMode.RunFromEmbeddedResource:
						Debug("Trying to run from embedded resources.");
						PrepareLoadingFromResourceStream();
						Debug("Success!");
						return true;
					case RunMode.RunFromArchive:
						Debug("Trying to run from archive " + _archivePath + ".");
						if (TryGetZipArchivePath())
						{
							PrepareLoadingFromZipArchive();
							Debug("Success!");
							return true;
						}
						break;
					case RunMode.RunFromFileSystem:
						Debug("Trying to run from file system with script " + _scriptPath + ".");
						if (TryGetStubbleScriptPath())
						{
							PrepareLoadingFromFilesystem();
							Debug("Success!");
							return true;
						}
						break;
					// Returning false here makes Program exit with code 1 without running the
					// demo.
					case RunMode.ExtractData:
						Debug("Extracting archive " + _archivePath);
						ExtractArchive();
						return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns 0 even when the user cancels the launcher. It returns 1 only when an exception
		/// escapes settings or launch, because LaunchDemo catches main-loop errors itself.
		/// </summary>
		public int Run()
		{
			try
			{
				if (TryGetSettingsChoice(out var choice))
				{
					LaunchDemo(choice);
				}
			}
			catch (Exception e)
			{
				_log.Error(e.ToString());
				return 1;
			}
			return 0;
		}

		public void Dispose()
		{
			Debug("Disposing demo...");
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// The field is cleared so a second Dispose does not dispose it again.
			_archive?.Dispose();
			_archive = null;
			(_log as IDisposable)?.Dispose();
		}

		/// <summary>
		/// If both dump mode and an input file are given, ProcessInputFile runs afterwards and
		/// overwrites _runMode and the path, so the input file wins.
		/// </summary>
		private bool ProcessArguments(string[] args)
		{
			var parser = new ArgumentParser(_log);
			bool success = parser.Parse(args, out _arguments);
			if (success)
			{
				if (_arguments.DumpData)
				{
					_runMode = RunMode.ExtractData;
					_archivePath = _arguments.DumpArchivePath;
				}
				if (_arguments.InputFilepath != null)
				{
					success = ProcessInputFile(_arguments.InputFilepath);
				}
				if (_arguments.DebugMode)
				{
					_log = new FileLog("demo.log");
				}
			}
			return success;
		}

		/// <summary>
		/// A ".lua" extension selects file-system mode; any other extension is treated as an
		/// archive. For example, "intro.LUA" runs as a script.
		/// </summary>
		private bool ProcessInputFile(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				_log.Error("Invalid path: '" + path + "'.");
				return false;
			}
			path = Path.GetFullPath(path);
			if (IsLuaFile(path))
			{
				_runMode = RunMode.RunFromFileSystem;
				_scriptPath = path;
			}
			else
			{
				_runMode = RunMode.RunFromArchive;
				_archivePath = path;
			}

			if (_arguments.RenderToVideo)
			{
				// Video rendering moves the working directory to the input's folder, so relative
				// paths used later, such as the .mp4 output name, resolve there.
				Environment.CurrentDirectory = Path.GetDirectoryName(path);
			}

			return true;
		}

		private bool TryGetZipArchivePath()
		{
			// A missing path is replaced by the default demo.dat before the existence check.
			EnsureThatArchivePathIsSet();
			if (!File.Exists(_archivePath))
			{
				_log.Error("Could not find data file " + _archivePath + ".");
				return false;
			}
			return true;
		}

		private void EnsureThatArchivePathIsSet()
		{
			if (_archivePath == null)
			{
				_archivePath = DefaultDemoArchivePath;
			}
		}

		private bool TryGetStubbleScriptPath()
		{
			if (!File.Exists(_scriptPath))
			{
				_log.Error("Couldn't find demo script at " + _scriptPath + ".");
				return false;
			}
			return true;
		}

		private void PrepareLoadingFromResourceStream()
		{
			Stream stream = GetDemoManifestResourceStream();
			_archive = new ZipArchive(stream, ZipArchiveMode.Read);
			PrepareDemoForZipArchive();
		}

		private void PrepareLoadingFromZipArchive()
		{
			_archive = ZipFile.OpenRead(_archivePath);
			PrepareDemoForZipArchive();
		}

		private void PrepareDemoForZipArchive()
		{
			_scriptLoader = new DemoScriptLoader(_archive);
			// The lambdas read _archive each time they are called rather than capturing its
			// current value.
			DemoPlayer.Instance.GetStream = (path) => GetStreamFromZip(_archive, path);
			DemoPlayer.Instance.ExistsStream = (path) => ExistsStreamInZip(_archive, path);
		}

		private void PrepareLoadingFromFilesystem()
		{
			// Relative paths used by the script then resolve against the script's own folder.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(_scriptPath)));
		}

		/// <summary>
		/// Example: with no path given and the resource embedded, demo.dat is written beside the
		/// player if it is absent, unpacked into a "demo" folder next to it, and then deleted.
		/// Failures, including ZipFile.ExtractToDirectory refusing to overwrite existing files, are
		/// only logged.
		/// </summary>
		private void ExtractArchive()
		{
			try
			{
				bool deleteArchiveAfterExtraction = false;
				if (_archivePath == null && HasDemoAsResourceStream)
				{
					_archivePath = DefaultDemoArchivePath;
					if (!File.Exists(_archivePath))
					{
						WriteEmbeddedDemoDataToDisk(_archivePath);
						deleteArchiveAfterExtraction = true;
					}
				}
				EnsureThatArchivePathIsSet();
				string dumpPath = Path.Combine(Path.GetDirectoryName(_archivePath), "demo");
				Directory.CreateDirectory(dumpPath);
				ZipFile.ExtractToDirectory(_archivePath, dumpPath);
				if (deleteArchiveAfterExtraction)
				{
					File.Delete(_archivePath);
				}
				MessageBox.Show("Data extraction successful!", "Stubble");
			}
			catch (Exception e)
			{
				_log.Error("Data extraction failed: " + e.Message);
			}
		}

		private static void WriteEmbeddedDemoDataToDisk(string targetPath)
		{
			using (Stream sourceStream = GetDemoManifestResourceStream())
			{
				// GetManifestResourceStream returns null when the resource is absent; a using
				// block tolerates null.
				if (sourceStream == null)
					throw new InvalidOperationException("The player has no embedded demo data.");
				using (var fileStream = File.Create(targetPath))
				{
					sourceStream.CopyTo(fileStream);
				}
			}
		}

		/// <summary>
		/// The encoder is set up before any window opens, so a cancelled encoder dialog aborts
		/// cleanly. The window is created before the demo state because the input source wraps it.
		/// The finally block shuts down the script manager, audio and player whatever the loop did.
		/// </summary>
		private void LaunchDemo(SettingsChoice choice)
		{
			if (_arguments.RenderToVideo && !PrepareVideoEncoding(choice))
			{
				return;
			}
			Debug("Launching demo!");
			var form = DisplayEngineWindow(choice);

			var scriptManager = InitializeDemoState(form, choice);

			Player.RenderWidth = choice.Resolution.Width;
			Player.RenderHeight = choice.Resolution.Height;
			Player.RenderScale = new SizeF(Player.RenderWidth / form.ClientSize.Width,
					Player.RenderHeight / form.ClientSize.Height);
			// In video mode audio is only decoded, not played; RenderAndEncodeFrame pulls the
			// samples itself.
			Player.AudioManager.CreateStreamInDecodeOnlyMode = _arguments.RenderToVideo;
			Player.AudioManager.AudioStreamIndex = choice.AudioStreams.SelectedStreamIndex;

			Player.PreFrameExecutionRequested += Player_PreFrameExecutionRequested;

			// Phase one runs the Lua loader until it reports done, and phase two runs the
			// per-frame function.
			var renderPhaseFunctions = new Func<bool>[]
			{
				() => LoadResourceAndRender(scriptManager),
				GetRenderFrameFunction(scriptManager)
			};

			try
			{
				RunAllRenderPhases(renderPhaseFunctions, form);
			}
			catch (Exception e)
			{
				_log.Error($"Error while launching demo: {e}");
			}
			finally
			{
				_log.Message("Shutting down...");
				scriptManager.Shutdown();
				Player.AudioManager.Shutdown();
				Player.Shutdown();
				_log.Message("Good bye!");
			}
		}

		private void Player_PreFrameExecutionRequested(Action action)
		{
			_preFrameActions.Enqueue(action);
		}

		/// <summary>
		/// Keeps dequeuing until the queue is empty, so actions enqueued during the drain also run
		/// before this frame.
		/// </summary>
		private void ExecutePreFrameActions()
		{
			while (_preFrameActions.Count > 0)
			{
				if (_preFrameActions.TryDequeue(out Action action))
				{
					action();
				}
			}
		}

		/// <summary>
		/// In video mode curTime is a captured local. It starts at 0 and persists across calls,
		/// which gives each frame a fixed time step.
		/// </summary>
		private Func<bool> GetRenderFrameFunction(ScriptManager scriptManager)
		{
			Func<bool> result = scriptManager.CallRunFrame;
			if (_arguments.RenderToVideo)
			{
				double curTime = 0;
				result = () => RenderAndEncodeFrame(scriptManager, ref curTime);
			}
			return result;
		}

		private bool PrepareVideoEncoding(SettingsChoice choice)
		{
			// If either the dialog is cancelled or the encoder fails to initialize, an error box
			// is shown and false is returned.
			if (!(GetVideoEncoderSettings(choice, out VideoEncoderSettings settings)
					&& Player.InitializeVideoEncoding(settings)))
			{
				string message = "Unable to initialize the video encoder.";
				_log.Message(message);
				MessageBox.Show(message, DemoTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Mainloop. Each phase returns false to terminate, or true to continue.
		/// </summary>
		private void RunAllRenderPhases(Func<bool>[] renderPhaseFunctions, Form engineWindow)
		{
			// shouldContinue is shared by both phases. A phase ends when its function returns
			// false or the window is closed, and a closed window also skips the remaining phases.
			bool shouldContinue = true;
			foreach (var renderPhase in renderPhaseFunctions)
			{
				// IndexOf gives a zero-based index, so the message counts from 1.
				Debug($"Starting render phase {Array.IndexOf(renderPhaseFunctions, renderPhase) + 1} of {renderPhaseFunctions.Length}...");
				while (engineWindow.IsHandleCreated && !engineWindow.IsDisposed && shouldContinue)
				{
					ExecutePreFrameActions();

					Player.StartRendering(engineWindow.ClientSize.Width, engineWindow.ClientSize.Height, true);
					// The phase's result is stored through the closure and checked by the while
					// condition on the next pass.
					Player.ForwardToRenderer(() => shouldContinue = renderPhase());
					Player.EndRendering();
					Application.DoEvents();
				}
				// After the loading phase, the flag is reset and time restarts at 0. In normal
				// mode playback is also unpaused and audio starts; in video mode audio stays in
				// decode-only mode.
				if (renderPhase == renderPhaseFunctions.First())
				{
					shouldContinue = true;
					Player.PlatformUserData.set_time_s(0);
					if (!_arguments.RenderToVideo)
					{
						Player.IsPaused = false;
						Player.AudioManager.Play();
					}
				}
			}
		}

		/// <remarks>
		/// The value returned by the global Lua function 'load_resource_and_render_loader'
		/// is expected to be a truthy value. When this value is falsy, loading has finished
		/// and the next render phase starts.
		/// </remarks>
		private bool LoadResourceAndRender(ScriptManager scriptManager)
		{
			// Looks up the function in the global table "stubble"; a missing table or function
			// throws, which LaunchDemo logs.
			DynValue loaderFunc = scriptManager.GetGlobalTable("stubble")
				?.Get("load_resource_and_render_loader");
			if (loaderFunc == null || loaderFunc.IsNil())
				throw new ArgumentException("The loaded script has no function called 'load_resource_and_render_loader'. Invalid demo export!");
			return loaderFunc.Function.Call().Boolean;
		}

		private ScriptManager InitializeDemoState(Form form, SettingsChoice choice)
		{
			// Player.Initialize must run before InitializeRendering and the script setup. The
			// script loader is registered before the dump code is accepted so that require calls
			// can resolve.
			var scriptManager = new ScriptManager(_log);
			var inputSource = new FormsInputSource(form);
			IRenderer renderer = RendererFactory.Create(_launcherDefaults.RendererKind, inputSource, _log, choice);
			Player.Initialize(scriptManager, _log, inputSource, renderer, null, null, choice.Subtitles);
			Size windowResolution = choice.WindowResolution;
			Player.InitializeRendering(windowResolution.Width, windowResolution.Height);

			scriptManager.PrepareToManageScriptState(StubbleScriptLoaderModulePaths, _scriptLoader);
			// Read through DemoPlayer's GetStream, so in archive mode the file comes from the zip.
			string code = GetStream("stubble_dump.lua").ReadAllTextAndDispose();
			scriptManager.AcceptNewCode(code);

			Player.AudioManager.Initialize();

			if (_arguments.DebugMode)
			{
				Player.ActivateDebugMode();
			}
			return scriptManager;
		}

		private Form DisplayEngineWindow(SettingsChoice choice)
		{
			var displayInfo = choice.DisplayInfo;
			Size windowResolution = choice.WindowResolution;
			// Centers the window on the chosen display. Example: a screen at left 0 and 1920 wide
			// with a 1280-wide window gives x = 0 + (1920 - 1280) / 2 = 320.
			int windowPosX = displayInfo.ScreenArea.left + (displayInfo.ScreenWidth - windowResolution.Width) / 2;
			int windowPosY = displayInfo.ScreenArea.top + (displayInfo.ScreenHeight - windowResolution.Height) / 2;

			var form = new Form
			{
				ClientSize = windowResolution,
				Text = DemoTitle,
				BackColor = Color.Black,
				FormBorderStyle = choice.IsFullscreen
						? FormBorderStyle.None
						: _arguments.RenderToVideo
								? FormBorderStyle.FixedToolWindow
								: FormBorderStyle.Sizable,
				StartPosition = FormStartPosition.Manual,
				Left = windowPosX,
				Top = windowPosY,
				TopMost = choice.IsFullscreen
			};
			if (ApplicationIcon != null)
			{
				form.Icon = ApplicationIcon;
				form.ShowIcon = true;
			}
			form.KeyDown += (s, e) => Form_KeyDown(e, form);
			form.Tag = this;
			form.Show();

			// The cursor is hidden only in fullscreen.
			Util.IsCursorShown = !choice.IsFullscreen;
			Util.PreventScreensaver();

			return form;
		}

		private static Stream GetStreamFromZip(ZipArchive archive, string path) => archive.GetStream(path);

		private static bool ExistsStreamInZip(ZipArchive archive, string path) => archive.GetEntryIgnoreCase(path) != null;

		private static Stream GetStream(string filepath) => DemoPlayer.Instance.GetStream(filepath);

		private void Debug(string text) => _log.Debug(text);

		/// <summary>
		/// Advances by one encoder frame. At 60 fps, frameTime is about 0.0167 s, n is the audio
		/// byte count for that span, and n / 2 shorts hold the 16-bit samples. curTime is
		/// incremented before the script frame and written to Player.Time after it, so the third
		/// frame ends at 0.05 s.
		/// </summary>
		private static bool RenderAndEncodeFrame(ScriptManager scriptManager, ref double curTime)
		{
			double frameTime = 1.0 / DemoPlayer.Instance.EncoderFps;
			int n = Player.AudioManager.GetNumberOfBytesIn(frameTime);
			short[] data = new short[n / 2];
			Player.AudioManager.GetSamples(n, ref data);
			Player.SetVideoEncoderSamples(data);

			curTime += frameTime;
			bool shouldContinue = scriptManager.CallRunFrame();
			Player.Time = curTime;

			return shouldContinue;
		}

		private static bool TestPrerequisites()
		{
			// The presence of Array.Empty is used to check for the framework version named in the
			// message. Either answer returns false and stops Init.
			if (typeof(Array).GetMethod("Empty") == null)
			{
				if (MessageBox.Show("The .NET framework 4.6.1 is not installed. Do you want to install it now? Clicking yes will open the download site in your browser.", DemoTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					Process.Start("https://www.microsoft.com/en-us/download/details.aspx?id=49981");
				}
				return false;
			}
			return true;
		}

		private static void Form_KeyDown(KeyEventArgs e, Form form)
		{
			if (e.KeyCode == Keys.Escape)
				form.Close();
			// Seek step: 1 s by default, 5 s with Ctrl, and 0.1 s with Shift, which wins if both
			// are held.
			double step = 1.0;
			if (e.Control)
			{
				step = 5.0;
			}
			if (e.Shift)
			{
				step = 0.1;
			}
			switch (e.KeyCode)
			{
				case Keys.Escape:
					form.Close();
					break;
				case Keys.Left:
					// Seeking back is clamped at 0; seeking forward has no upper bound here.
					DemoPlayer.Instance.Time = Math.Max(0, DemoPlayer.Instance.Time - step);
					break;
				case Keys.Right:
					DemoPlayer.Instance.Time = DemoPlayer.Instance.Time + step;
					break;
				case Keys.Space:
					// XOR with true toggles pause.
					Player.IsPaused ^= true;
					break;
			}
		}

		private static bool IsLuaFile(string path) => Path.GetExtension(path).Equals(".lua", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Launcher settings come through the player's stream callbacks, so Init must already have
		/// wired them. Returns false only when the dialog is cancelled.
		/// </summary>
		private bool TryGetSettingsChoice(out SettingsChoice choice)
		{
			Debug("Showing launcher...");
			choice = null;
			var launcherReader = GetLauncherSettings();
			_launcherDefaults = new DefaultSection(launcherReader.DefaultSection);

			SubtitleChoices subtitleChoices = GetSubtitles(launcherReader, _launcherDefaults);
			AudioStreamChoices audioStreamChoices = GetAudioStreams(_launcherDefaults);

			using (var viewModel = new LaunchDialogViewModel(GetDisplays(_arguments))
			{
				Copyright = Copyright,
				DemoTitle = DemoTitle,
				GroupName = GroupName,
				Fullscreen = !_arguments.WindowedMode,
				RenderVideo = _arguments.RenderToVideo,
				SplashStream = GetSplashStreamOrDefault(),
				ApplicationIcon = ApplicationIcon,
				Subtitles = subtitleChoices,
				AudioStreams = audioStreamChoices
			})
			{
				if (_launcherDefaults.HasLaunchButtonText)
					viewModel.LaunchButtonText = _launcherDefaults.LaunchButtonText;
				if (_launcherDefaults.HasToolTipText)
					viewModel.ToolTipText = _launcherDefaults.ToolTipText.Replace("\\n", "\n");
				// The prod lookup runs in the background without being awaited and fills the view
				// model only when it succeeds.
				if (_launcherDefaults.IsPreparedForPouet)
					Task.Run(() =>
					{
						if (PouetApi.TryGetSingleProd(_launcherDefaults.PouetGroupId, _launcherDefaults.PouetProdRegex, out var prod))
							viewModel.PouetInfo = GetPouetInfoFrom(prod);
					});

				bool skipLauncher = _launcherDefaults.SkipLauncher;

				if (_arguments.SkipLauncher || skipLauncher)
				{
					// The first resolution is the custom render size when one is given, otherwise
					// the largest size after sorting. Fullscreen is turned off while a debugger is
					// attached.
					var firstDisplay = viewModel.AllDisplays.First();
					viewModel.SelectedResolution = firstDisplay.Resolutions.First();
					viewModel.SelectedDisplay = firstDisplay;
					viewModel.Fullscreen = !Debugger.IsAttached && !_arguments.WindowedMode;
					choice = new SettingsChoice(viewModel, subtitleChoices, audioStreamChoices);
					return true;
				}

				UpdateFromRegistry(viewModel);

				var launchDialog = new LaunchDialog { DataContext = viewModel };
				if (launchDialog.ShowDialog() == true)
				{
					// The dialog may toggle video rendering, so the choice is copied back for
					// LaunchDemo.
					_arguments.RenderToVideo = viewModel.RenderVideo;
					choice = new SettingsChoice(viewModel, subtitleChoices, audioStreamChoices);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Stored values are applied only when they match current options: the display by name, the
		/// resolution only if the selected display lists it, and the subtitle by display name.
		/// </summary>
		private static void UpdateFromRegistry(LaunchDialogViewModel viewModel)
		{
			var registry = new LauncherSettingsRegistry(GroupName, DemoTitle);
			var settings = registry.LoadSettings();
			if (settings != null)
			{
				// Load settings from registry
				if (settings.Fullscreen is bool fullscreen)
				{
					viewModel.Fullscreen = fullscreen;
				}

				if (settings.DisplayName != null)
				{
					var display = viewModel.AllDisplays.FirstOrDefault(di => di.DisplayName == settings.DisplayName);
					if (display != null)
						viewModel.SelectedDisplay = display;
				}
				if (settings.Resolution is Size res &&
						viewModel.SelectedDisplay != null &&
						viewModel.SelectedDisplay.Resolutions.Any(r => r == settings.Resolution))
				{
					viewModel.SelectedResolution = res;
				}
				if (settings.VSync is bool vsyncOption)
				{
					viewModel.SelectedVSyncOption = vsyncOption;
				}
				if (settings.AudioStream != null &&
						viewModel.AudioStreams != null)
				{
					viewModel.AudioStreams.SelectedName = settings.AudioStream;
				}
				if (settings.Subtitle != null &&
						viewModel != null &&
						viewModel.Subtitles?.AreAvailable == true)
				{
					var info = viewModel.Subtitles.AllSubtitles.FirstOrDefault(si => si.DisplayName == settings.Subtitle);
					if (info != null)
						viewModel.Subtitles.SelectedSubtitle = info;
				}
			}
		}

		/// <summary>
		/// Candidate sizes added for a display only when they fit within its native size.
		/// </summary>
		static readonly Size[] ResolutionOptions = new[]
		{
			new Size(3840, 2160), // 16/9
			new Size(3200, 1800), // 16/9
			new Size(2560, 1440), // 16/9
			new Size(1920, 1080), // 16/9
			new Size(1600,  900), // 16/9
			new Size(1280,  720), // 16/9
			new Size( 960,  540), // 16/9
			new Size( 640,  360), // 16/9
		};

		/// <summary>
		/// Yields lazily, once per display. Example for 1920x1080: native, 960x540 and 480x270;
		/// then 1600x900, 1280x720 and 640x360 are added, with duplicates skipped. Sorting by width
		/// and then height, largest first, gives 1920x1080 down to 480x270, and a custom size is
		/// inserted at the front.
		/// </summary>
		private static IEnumerable<DisplayInformation> GetDisplays(DemoArguments arguments)
		{
			DisplayInfoCollection allDisplays = EnumerateDisplays.GetDisplayInfo();
			foreach (var di in allDisplays)
			{
				var resolutions = new List<Size>();

				int nativeWidth = di.ScreenWidth, nativeHeight = di.ScreenHeight;
				resolutions.Add(new Size(nativeWidth, nativeHeight));
				resolutions.Add(new Size(nativeWidth / 2, nativeHeight / 2));
				resolutions.Add(new Size(nativeWidth / 4, nativeHeight / 4));

				foreach (var size in ResolutionOptions)
				{
					if (size.Width <= nativeWidth && size.Height <= nativeHeight &&
							!resolutions.Exists(value => value == size))
					{
						resolutions.Add(size);
					}
				}

				resolutions.Sort((left, right) =>
				{
					if (right.Width.CompareTo(left.Width) == 0)
						return right.Height.CompareTo(left.Height);
					return right.Width.CompareTo(left.Width);
				});

				if (arguments.CustomRenderSize is Size res)
				{
					resolutions.Insert(0, res);
				}

				yield return new DisplayInformation
				{
					DisplayInfo = di,
					Resolutions = resolutions
				};
			}
		}

		/// <summary>
		/// Placement: an unparseable or non-positive place gives "&lt;unranked&gt;". 1, 2 and 3
		/// give "1st", "2nd" and "3rd", and higher values use the last suffix, for example 7 gives
		/// "7th". Unparseable vote counts become 0.
		/// </summary>
		private static PouetInfo GetPouetInfoFrom(Prod prod)
		{
			string[] placements = { "<unranked>", "st", "nd", "rd", "th" };
			int.TryParse(prod.PartyPlace, out int place);
			int placeIdx = Math.Max(0, Math.Min(placements.Length - 1, place));

			int.TryParse(prod.VoteUp, out int voteUp);
			int.TryParse(prod.VotePig, out int votePiggy);
			int.TryParse(prod.VoteDown, out int voteDown);

			bool isMeteorikNominee = prod.Awards.Any(a => a?.Type == "meteoriknominee");
			bool isMeteorikWinner = prod.Awards.Any(a => a?.Type == "meteorikwinner");

			return new PouetInfo
			{
				Placement = (place > 0 ? place.ToString() : string.Empty) + placements[placeIdx],
				Party = prod.Party.Name + " " + prod.PartyYear,
				PouetUrl = $"https://www.pouet.net/prod.php?which={prod.Id}",
				UpVotes = voteUp,
				DownVotes = voteDown,
				Piggies = votePiggy,
				IsMeteorikNominee = isMeteorikNominee,
				IsMeteorikWinner = isMeteorikWinner
			};
		}

		private SubtitleChoices GetSubtitles(IniReader launcherReader, DefaultSection defaultSection)
		{
			// Without a "subtitles" section, an empty SubtitleChoices is returned.
			SubtitleChoices subtitleChoices = new SubtitleChoices();
			IniReader.Section subtitlesSection = launcherReader.GetSectionOrDefault("subtitles");
			if (subtitlesSection != null)
			{
				subtitleChoices.AllSubtitles = subtitlesSection.Select(kvp => new SubtitleInformation
				{
					DisplayName = kvp.Key,
					Path = kvp.Value
				}).ToArray();
				string defaultSubtitleName = defaultSection.DefaultSubtitle;
				subtitleChoices.SelectedSubtitle = subtitleChoices
						.GetSubtitleNamedOrDefault(defaultSubtitleName);
			}
			return subtitleChoices;
		}

		private AudioStreamChoices GetAudioStreams(DefaultSection launcherDefaults) => new AudioStreamChoices
		{
			Names = launcherDefaults.AudioStreamNames,
			SelectedName = launcherDefaults.DefaultAudioStreamName
		};

		private bool GetVideoEncoderSettings(SettingsChoice choice, out VideoEncoderSettings settings)
		{
			Size res = choice.Resolution;
			int width = res.Width;
			int height = res.Height;
			var viewModel = new EncoderDialogViewModel(width, height);
			var dialog = new EncoderDialog { DataContext = viewModel };
			if (dialog.ShowDialog() == true)
			{
				settings = new VideoEncoderSettings
				{
					Width = width,
					Height = height,
					Fps = viewModel.Fps,
					VideoBitrate = viewModel.VideoBitrate * 1000, // scale kbit/s to bit/s
					OutputFilename = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + ".mp4",
					Profile = viewModel.SelectedProfile,
					Level = viewModel.SelectedLevel
				};
				return true;
			}
			settings = null;
			return false;
		}

		private static Stream GetDemoManifestResourceStream() => Assembly.GetExecutingAssembly()
				.GetManifestResourceStream("demo.dat");

		private static Stream GetSplashStreamOrDefault()
		{
			var player = DemoPlayer.Instance;
			if (player.ExistsStream("splash.png"))
			{
				return player.GetStream("splash.png");
			}
			return null;
		}

		private static IniReader GetLauncherSettings()
		{
			// The first file that exists wins; if neither exists, the reader stays empty.
			string[] launcherFilenames = new string[]
			{
				"launcher.txt", "launcher.ini"
			};
			var reader = new IniReader();

			var player = DemoPlayer.Instance;
			foreach (var launcherFilename in launcherFilenames)
			{
				if (player.ExistsStream(launcherFilename))
				{
					reader.Load(player.GetStream(launcherFilename));
					break;
				}
			}
			return reader;
		}

		/// <summary>
		/// Reads attributes from the entry assembly, not this one, and returns null when the
		/// attribute is absent.
		/// </summary>
		private static TAttribute GetAttributeOrDefault<TAttribute>() where TAttribute : Attribute =>
				Assembly.GetEntryAssembly()
						.GetCustomAttributes(typeof(TAttribute))
						.OfType<TAttribute>()
						.FirstOrDefault();

		/// <summary>
		/// Year fallback order: linker timestamp, then the file's last write time, then the current
		/// year.
		/// </summary>
		private static string GetDemoYear()
		{
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			try
			{
				return GetLinkerDateTime(entryAssembly).Year.ToString();
			}
			catch
			{
				try
				{
					return File.GetLastWriteTime(new Uri(entryAssembly.CodeBase).LocalPath).Year.ToString();
				}
				catch
				{
					return DateTime.Now.Year.ToString();
				}
			}
		}

		private static DateTime GetLinkerDateTime(Assembly assembly)
		{
			// GetHINSTANCE returns -1 when the module has no instance handle, and an exception is
			// thrown so the caller falls back. Otherwise it reads an int at offset 60 as lfanew
			// and the seconds since 1970 at lfanew + 8, treats them as UTC and converts to local
			// time.
			IntPtr HInstance = Marshal.GetHINSTANCE(assembly.ManifestModule);
			if (HInstance.ToInt64() != -1)
			{
				int lfanew = Marshal.ReadInt32(HInstance, 60);
				int secondsSince1970 = Marshal.ReadInt32(HInstance, lfanew + 8);
				DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				return TimeZoneInfo.ConvertTimeFromUtc(dt.AddSeconds(secondsSince1970), TimeZoneInfo.Local);
			}
			throw new Exception("Failed to get HINSTANCE.");
		}
	}
}
