/*
 * Draws the demo player's on-screen overlay with ImGui. It shows a progress slider, a volume icon
 * and slider, play/pause, tempo and pitch buttons, a time readout and a subtitle combo box, and it
 * draws the current subtitle line and short info messages every frame. Initialize must run once
 * before Execute. It takes subtitles, fonts and settings from the session through GetOrCreate, so
 * a later instance reuses them. Execute runs each frame and draws nothing until the deferred font
 * loading has finished. The controls stay visible for five seconds after the mouse moves, and as
 * long as the cursor is near the bottom of the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Syvidor.Daltavia.Stubble;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;
using Syvidor.Daltavia.Stubble.Services;
using Syvidor.Daltavia.Stubble.Services.Interop;

namespace Syvidor.Demo
{
    public class Player_UI
    {
        /// <summary>
        /// Key-value store for the subtitles, fonts, mute flag, volume and subtitle index. It must
        /// be assigned before Initialize runs.
        /// </summary>
        public IPlayerSession session;
        public ILog log;
        public PlatformUserData platform;

        /// <summary>
        /// Index shared by _allSubs, the combo box and the session. UpdateSubtitles treats 0 or
        /// less as subtitles turned off.
        /// </summary>
        private int _subIdx;
        /// <summary>
        /// Starts at 38 and is replaced in LoadSubtitleFont by a size scaled to the render height.
        /// RenderSubtitles uses it to size the subtitle box.
        /// </summary>
        private float _subtitleFontHeight = 38;
        private ImFont _kenney;
        private ImFont _subsFont;
        /// <summary>
        /// Mouse position as of the last UI refresh. IsCursorInPlayerArea multiplies its y by the
        /// display height, so y is treated as a fraction of the screen.
        /// </summary>
        private vec2 _mousePos;
        /// <summary>
        /// Elapsed time at which the controls hide again. It is pushed forward while the mouse
        /// moves or stays in the player area.
        /// </summary>
        private double _uiHideTime;
        private double _infoTextHideTime;
        private string _infoText;
        /// <summary>
        /// Holds one entry per subtitle choice, in the same order as SubtitleChoices.AllSubtitles.
        /// An entry is null where its stream does not exist.
        /// </summary>
        private Subtitles[] _allSubs;
        private Subtitles _currentSubs;

        private static readonly ImVec4 Yellow = new ImVec4(1, 1, 0, 1);
        private static readonly ImVec4 Black = new ImVec4(0, 0, 0, 1);
        private static readonly ImVec4 White = new ImVec4(1, 1, 1, 1);

        private const string ArrowTop = "\ue942";
        private const string ArrowRight = "\ue943";
        private const string ArrowBottom = "\ue944";
        private const string ArrowLeft = "\ue945";
        private const string CaretRight = "\ue94b";
        private const string Pause = "\ue957";
        private const string SoundOffAlt = "\ue979";
        private const string SoundOff = "\ue978";
        private const string SoundOn = "\ue977";

        private const double UiDisplayLength = 5; // Seconds
        private const double InfoTextDisplayLength = 2; // Seconds
        private const int Padding = 5; // Pixels
        private const int UiHeight = 70; // Pixels
        /// <summary>
        /// Margin above the player window that still counts as the player area for showing the
        /// controls and for click-to-pause.
        /// </summary>
        private const int ExtraPlayerHeight = 30; // Pixels

        /// <summary>
        /// Width of the subtitle combo box, which is also the space reserved for it at the right
        /// edge of the player window.
        /// </summary>
        private const int LocaCboWidth = 220;
        /// <summary>
        /// Total width of the volume icon plus its slider. It is also subtracted from the progress
        /// slider's width.
        /// </summary>
        private const int VolumeSliderWidth = 100;

        private const string MutedKey = "PlayerUI_Muted";
        private const string UnmutedVolumeKey = "PlayerUI_Volume";
        private const string SubtitleIndexKey = "PlayerUI_SubtitleIndex";

        /// <summary>
        /// Pushes the font when constructed and pops it on Dispose. A using block keeps every push
        /// paired with a pop.
        /// </summary>
        private struct PushedFont : IDisposable
        {
            public PushedFont(ImFont font)
            {
                ImGui.PushFont(font);
            }

            public void Dispose()
            {
                ImGui.PopFont();
            }
        }

        private DemoPlayer Player => DemoPlayer.Instance;
        private double DemoLength => platform.demo_length;

        private double PlayerTime
        {
            get => platform.get_time_s();
            set => platform.set_time_s(value);
        }

        /// <summary>
        /// Builds the time readout, e.g. 83.5 s of a 600 s demo gives "01:23/10:00".
        /// </summary>
        private string TimeUiText
        {
            get
            {
                var currentTime = ToUiText(PlayerTime);
                var demoLength = ToUiText(DemoLength);
                return $"{currentTime}/{demoLength}";
            }
        }

        private bool IsPlaying
        {
            get => !Player.IsPaused;
            set => Player.IsPaused = !value;
        }

        private double Elapsed => platform.ElapsedSeconds;
        private bool HasMouseMoved => _mousePos != platform.input.mouse_pos;
        /// <summary>
        /// Places the window in the bottom-left corner. With a display 1080 high, y = 1080 - 5 - 70
        /// = 1005.
        /// </summary>
        private ImVec2 PlayerWindowPos => new ImVec2(Padding, ImGui.IO.DisplaySize.y - Padding - UiHeight);

        private ImVec2 PlayerWindowSize => new ImVec2(
            ImGui.IO.DisplaySize.x - 2 * Padding,
            UiHeight);

        /// <summary>
        /// With a display 1080 high, the threshold is 1005 - 30 = 975, so any mouse y fraction of
        /// about 0.903 or more counts as inside.
        /// </summary>
        private bool IsCursorInPlayerArea => _mousePos.y * ImGui.IO.DisplaySize.y >= PlayerWindowPos.y - ExtraPlayerHeight;
        private AudioManager Audio => Player.AudioManager;
        private string[] SubtitleNames => Player.SubtitleChoices.AllSubtitles.Select(st => st.DisplayName).ToArray();
        private bool _leftMouseDownLastFrame;
        /// <summary>
        /// True on the frame when the left button is released after being down on the previous
        /// frame. It depends on _leftMouseDownLastFrame being updated at the end of Execute.
        /// </summary>
        private bool LeftMousePressed => _leftMouseDownLastFrame && !platform.input.is_left_mouse_down;
        private bool IsInDemotool => Player.PlatformUserData.is_in_demotool;

        /// <summary>
        /// The unmuted level is stored separately, so switching mute off restores the previous
        /// volume instead of leaving it at 0.
        /// </summary>
        private bool IsMuted
        {
            get => session.GetOrCreate<bool>(MutedKey);
            set
            {
                session.Set(MutedKey, value);
                Audio.Volume = value ? 0 : UnmutedVolume;
            }
        }

        private float UnmutedVolume
        {
            get => session.GetOrCreate<float>(UnmutedVolumeKey);
            set => session.Set(UnmutedVolumeKey, value);
        }

        /// <summary>
        /// Reads 0 while muted. Setting it always saves the new level as the unmuted volume but
        /// keeps the audio silent while muted.
        /// </summary>
        private float Volume
        {
            get => IsMuted ? 0 : UnmutedVolume;
            set
            {
                UnmutedVolume = value;
                Audio.Volume = IsMuted ? 0 : UnmutedVolume;
            }
        }

        public void Initialize()
        {
            // LoadSubtitles sets _subIdx when it runs; a later instance takes the choice kept in
            // the session.
            _allSubs = session.GetOrCreate("subs", LoadSubtitles);
            // On the first run the factory returns the _subIdx that LoadSubtitles has just set.
            // Later instances get the stored index instead.
            _subIdx = session.GetOrCreate(SubtitleIndexKey, () => _subIdx);
            // Yields null when the index is out of range or that subtitle stream was missing, and
            // RenderSubtitles then draws nothing.
            _currentSubs = _allSubs?.ElementAtOrDefault(_subIdx);
            // Font loading is deferred to the player's pre-frame step. Until it has run, _kenney
            // and _subsFont stay null and Execute returns at once.
            Player.RequestPreFrameExecution(LoadFonts);
            SetStyleColors();
            _mousePos = platform.input.mouse_pos;

            // Seeds the stored level from the current audio volume only the first time, so a saved
            // level is kept on later instances.
            if (!session.ContainsKey(UnmutedVolumeKey))
                UnmutedVolume = Audio.Volume;

            // Going through the IsMuted setter also pushes the unmuted volume to the AudioManager.
            if (!session.ContainsKey(MutedKey))
                IsMuted = false;
        }

        public void Execute(double time)
        {
            if (_kenney == null || _subsFont == null)
                return;

            // Any mouse movement, or the cursor resting near the bottom, keeps the controls
            // visible for another five seconds and shows the cursor.
            if (HasMouseMoved || IsCursorInPlayerArea)
            {
                _uiHideTime = Elapsed + UiDisplayLength;
                _mousePos = platform.input.mouse_pos;
                Util.IsCursorShown = true;
            }

            // While a video is being encoded, the controls and cursor are hidden, but subtitles
            // and info text are still drawn.
            bool renderPlayerUi = Elapsed < _uiHideTime && !Player.IsEncodingVideo;

            ImVec2 fullscreenSize = ImGui.IO.DisplaySize;

            const ImGuiWindowFlags windowFlags = ImGuiWindowFlags.NoTitleBar
                                                 | ImGuiWindowFlags.NoResize
                                                 | ImGuiWindowFlags.NoMove;

            if (renderPlayerUi)
            {
                bool open = true;
                // Opacity based on how close the controls are to being hidden
                float opacity = System.Math.Min(0.3f, (float)(_uiHideTime - Elapsed) / 2f);
                // For example, 0.4 s before hiding the alpha is 0.2. With 0.6 s or more left it
                // stays capped at 0.3.
                ImGui.SetNextWindowBgAlpha(opacity);
                ImGui.Begin("player", ref open, windowFlags);
                ImGui.SetWindowPos(PlayerWindowPos, ImGuiCond.Default);
                ImGui.SetWindowSize(PlayerWindowSize, ImGuiCond.Default);

                // The progress slider fills the first row. The later widgets chain onto the next
                // row through SameLine, so their call order sets the layout.
                RenderProgressSlider();

                using (var pushedFont = new PushedFont(_kenney))
                {
                    RenderVolume();
                    RenderPlayButton();
                    RenderTempoButtons();
                }

                RenderTimeText();
                RenderSubtitleComboBox();

                ImGui.End();
            }
            else
            {
                Util.IsCursorShown = false;
            }

            // Subtitles are drawn whether or not the controls are, and move up by the window
            // height while the controls are shown.
            RenderSubtitles(renderPlayerUi);
            RenderInfoText();

            // Recorded last, so that the next frame's LeftMousePressed compares against this
            // frame's button state.
            _leftMouseDownLastFrame = platform.input.is_left_mouse_down;
        }

        /// <summary>
        /// Both fonts are cached in the session. The font texture is rebuilt when either of them is
        /// not yet loaded into the atlas.
        /// </summary>
        private void LoadFonts()
        {
            _kenney = session.GetOrCreate<ImFont>("kenney", LoadIconsFont);
            _subsFont = session.GetOrCreate<ImFont>("subsFont", LoadSubtitleFont);

            if (!_kenney.IsLoaded || !_subsFont.IsLoaded)
            {
                ImGui.CreateFontsTexture();
            }
        }

        /// <summary>
        /// Picks the icon by level: 0 gives SoundOff, exactly 1 gives SoundOn, and anything in
        /// between gives SoundOffAlt. The -3 and +6 cursor shifts align the icon and the slider
        /// vertically.
        /// </summary>
        private void RenderVolume()
        {
            var style = ImGui.Style;

            ImGui.SameLine(0f);
            _kenney.DisplayOffset = new ImVec2(0, 0);
            
            ImGui.SetCursorPosY(ImGui.GetCursorPosY() - 3);
            var soundLogo = SoundOffAlt;
            var vol = Volume;
            if (vol == 0) soundLogo = SoundOff;
            else if (vol == 1) soundLogo = SoundOn;

            if (ImGui.Button(soundLogo))
            {
                IsMuted = !IsMuted;
                SetInfoText($"Mute: {(IsMuted ? "On" : "Off")}");
            }

            ImGui.SameLine(0f);

            ImVec2 buttonSize = ImGui.CalcTextSize(soundLogo);

            ImGui.SetCursorPosY(ImGui.GetCursorPosY() + 6);
            // Gives the slider the remaining width. With item spacing 8 and an icon 16 wide, that
            // is 100 - 32 - 16 = 52 pixels.
            ImGui.PushItemWidth(VolumeSliderWidth - 4 * style.ItemSpacing.x - buttonSize.x);
            if (ImGui.PlayerSlider("volume", 10, 4f, ref vol, 0, 1, "%.3f"))
            {
                Volume = vol;
                // The cast truncates, so a level of 0.456 reports 45.
                SetInfoText($"Volume: {(int)(vol * 100)}%%");
            }

            ImGui.PopItemWidth();
        }

        /// <summary>
        /// Works in percent, from 0 to 100. The width is the display minus the outer padding, the
        /// window padding and the volume area.
        /// </summary>
        private void RenderProgressSlider()
        {
            var fullscreenSize = ImGui.IO.DisplaySize;
            var style = ImGui.Style;
            ImGui.PushItemWidth(fullscreenSize.x - (2 * Padding) - 2 * style.WindowPadding.x - VolumeSliderWidth);
            var demoLength = DemoLength;
            // A zero or negative length shows 0 instead of dividing by zero. For example, 30 s of
            // 120 s gives 25, and dragging to 50 seeks to 60 s.
            var progress = demoLength > 0
                ? (float)(100 * (PlayerTime / demoLength))
                : 0f;

            const int grabHeight = 15;
            if (ImGui.PlayerSlider("progress", grabHeight, 4f, ref progress, 0f, 100f, "%.3f"))
            {
                PlayerTime = DemoLength * progress / 100;
                SetInfoText($"Seeking: {ToUiText(PlayerTime)}");
            }
            if (ImGui.IsItemHovered())
                RenderSeekPositionToolTip(grabHeight);

            ImGui.PopItemWidth();
        }

        /// <summary>
        /// Maps the mouse x to a time. The grab's half width is removed at both ends, so travel
        /// runs from grab center to grab center.
        /// </summary>
        private void RenderSeekPositionToolTip(int grabHeight)
        {
            float sliderHalfGrabWidth = grabHeight / 2f;
            var sliderTopLeft = ImGui.GetItemRectMin();
            float sliderWidth = ImGui.CalcItemWidth() - 2 * sliderHalfGrabWidth; // Slider 'width' of grab travel.
            float mousePosFromSliderStart = ImGui.IO.MousePos.x - (sliderTopLeft.x + sliderHalfGrabWidth);
            // Clamped to between 0 and 1. For example, with an item width of 515 and a grab of 15,
            // the travel is 500, and a mouse 7.5 + 250 pixels from the left edge gives 0.5, which
            // is half the demo length rounded to whole seconds.
            float sliderProgressAtMousePos = System.Math.Max(0, System.Math.Min(1, mousePosFromSliderStart / sliderWidth));
            var timeAtMousePos = ToUiText(System.Math.Round(DemoLength * sliderProgressAtMousePos));

            ImGui.BeginTooltip();
            ImGui.SetTooltip(timeAtMousePos);
            ImGui.EndTooltip();
        }
        
        private void RenderSubtitles(bool renderPlayerUi)
        {
            // Looks up the entry for the player's current time. It is null when subtitles are off
            // or no line is active.
            SubtitleEntry entry = _currentSubs?.GetEntryOrDefault(Player.Time);
            if (entry != null)
            {
                var fullscreenSize = ImGui.IO.DisplaySize;
                string text = entry.Text;
                var linebreaks = text.Count(c => c == '\n');
                // Weird arbitrary numbers. Heavily dependent on used font and font size!
                int heightScaled = (int)System.Math.Round((1 + linebreaks) * _subtitleFontHeight * 1.316f);

                int playerWindowHeight = renderPlayerUi ? UiHeight : 0;
                var subsPos = new ImVec2(Padding, fullscreenSize.y - Padding - playerWindowHeight - heightScaled);
                var subsPos2 = new ImVec2(subsPos.x + 2, subsPos.y + 2);
                var subsSize = new ImVec2(fullscreenSize.x - 2 * Padding, heightScaled);

                // These style changes persist for every window drawn after this one.
                ImGui.Style.WindowBorderSize = 0;
                ImGui.Style.FrameBorderSize = 0;
                // Draws the translucent dark copy first and the yellow copy 2 pixels down and
                // right on top of it. Each copy uses its own window name, so ImGui keeps them as
                // separate windows.
                RenderFont(subsPos, subsSize, new ImVec4(0, 0, 0, 0.7f), text, "font1", 1);
                RenderFont(subsPos2, subsSize, Yellow, text, "font2", 1);
            }
        }

        /// <summary>
        /// Draws the latest message in the top-left corner for two seconds after SetInfoText, using
        /// the same shadow-then-yellow layering.
        /// </summary>
        private void RenderInfoText()
        {
            if (Elapsed < _infoTextHideTime && _infoText != null)
            {
                var fullscreenSize = ImGui.IO.DisplaySize;
                var infoTextPos = new ImVec2(Padding, Padding);
                var infoTextPos2 = new ImVec2(infoTextPos.x + 2, infoTextPos.y + 2);
                var infoTextSize = new ImVec2(fullscreenSize.x - 2 * Padding, 100);

                ImGui.Style.WindowBorderSize = 0;
                ImGui.Style.FrameBorderSize = 0;
                RenderFont(infoTextPos, infoTextSize, Black, _infoText, "infoText1", 1, centered: false);
                RenderFont(infoTextPos2, infoTextSize, Yellow, _infoText, "infoText2", 1, centered: false);
            }
        }
        
        private void RenderTimeText()
        {
            ImGui.SameLine(0f);
            ImGui.Text(TimeUiText);
        }

        private void RenderSubtitleComboBox()
        {
            bool subtitlesAvailable = Player.SubtitleChoices?.AreAvailable ?? false;

            float rightPos = ImGui.GetWindowContentRegionMax().x - LocaCboWidth;

            ImGui.SameLine(0f);
            // Returns before drawing anything when the box would overflow the window's right edge.
            if (ImGui.GetCursorPosX() + LocaCboWidth > ImGui.GetWindowContentRegionMax().x)
                return; // Simply don't render it

            if (!IsInDemotool && !subtitlesAvailable)
                return; // No need for a Language Selection if there are no Subtitles nor a choice

            // A fixed list shown only inside the demo tool when no real subtitles are available.
            // Picking from it changes _subIdx but loads nothing.
            string[] subtitleNames = new[]
            {
                "English (TOOL FAKE)", "German", "German (Educational Version)"
            };

            string[] names = subtitlesAvailable ? SubtitleNames : subtitleNames;

            ImGui.SameLine(rightPos + Padding);
            ImGui.PushItemWidth(LocaCboWidth);
            bool changedObj = ImGui.Combo("", ref _subIdx, names);
            // Subtitles update only when real choices exist. Otherwise, a left click released
            // outside the player area toggles playback. Because this check sits here, it is
            // skipped whenever the combo box returns early.
            if (changedObj && subtitlesAvailable)
            {
                UpdateSubtitles();
            }
            else if (!IsCursorInPlayerArea && LeftMousePressed)
            {
                TogglePlayback();
            }

            ImGui.PopItemWidth();
        }

        private void RenderPlayButton()
        {
            if (ImGui.Button(IsPlaying ? Pause : CaretRight, new ImVec2(25, 25)))
                TogglePlayback();
        }

        /// <summary>
        /// Flips the paused state, then reports the new state as info text.
        /// </summary>
        private void TogglePlayback()
        {
            IsPlaying = !IsPlaying;
            if (IsPlaying)
            {
                SetInfoText("Playback resumed");
            }
            else
            {
                SetInfoText("Playback paused");
            }
        }

        /// <summary>
        /// Tempo moves in steps of 10 between -90 and 400 and is shown as 100 + tempo percent, e.g.
        /// 20 shows 120. Pitch moves one semitone at a time between -24 and 24.
        /// </summary>
        private void RenderTempoButtons()
        {
            bool somethingChanged = false;

            ImGui.SameLine(0f);
            float tempo = Player.AudioManager.Tempo;
            if (ImGui.Button(ArrowLeft, new ImVec2(25, 25)))
            {
                Player.AudioManager.Tempo = System.Math.Max(-90, tempo - 10);
                somethingChanged = true;
            }

            ImGui.SameLine(0f);
            if (ImGui.Button(ArrowRight, new ImVec2(25, 25)))
            {
                Player.AudioManager.Tempo = System.Math.Min(400, tempo + 10);
                somethingChanged = true;
            }

            ImGui.SameLine(0f);
            if (ImGui.Button(ArrowBottom, new ImVec2(25, 25)))
            {
                float pitch = System.Math.Max(-24, Player.AudioManager.Pitch - 1);
                Player.AudioManager.Pitch = pitch;
                SetPitchInfoText(pitch);
            }

            ImGui.SameLine(0f);
            if (ImGui.Button(ArrowTop, new ImVec2(25, 25)))
            {
                float pitch = System.Math.Min(24, Player.AudioManager.Pitch + 1);
                Player.AudioManager.Pitch = pitch;
                SetPitchInfoText(pitch);
            }

            if (somethingChanged)
            {
                Player.Log.Message($"Tempo: {100 + (Player.AudioManager.Tempo)}");
                SetInfoText($"Tempo: {100 + (Player.AudioManager.Tempo)}%%");

                // Derived from tempo: at 20, TempoSequence is min(82, 87) = 82; at -40 it is 72.
                // TempoSeekWindow at 45 is 28 + 10 = 38.
                Player.AudioManager.TempoSequence = System.Math.Min(82, 82 + Player.AudioManager.Tempo / 4);
                Player.AudioManager.TempoSeekWindow = 28 + Player.AudioManager.Tempo / 4.5f;
            }
        }

        /// <summary>
        /// Formats the message, e.g. 3 gives "Pitch: +3 semi tones", 1 gives "+1 semi tone" and -2
        /// gives "-2 semi tones".
        /// </summary>
        private void SetPitchInfoText(float pitch)
        {
            SetInfoText($"Pitch: {(pitch >= 0 ? "+" : "")}{pitch} semi tone{(pitch == 1 ? "" : "s")}");
        }

        /// <summary>
        /// Replaces any current message and restarts its two-second timer.
        /// </summary>
        private void SetInfoText(string text)
        {
            _infoTextHideTime = Elapsed + InfoTextDisplayLength;
            _infoText = text;
        }
        
        /// <summary>
        /// Saves the choice to the session so a later instance restores it. A selected slot whose
        /// stream was missing leaves _currentSubs null, so nothing is drawn.
        /// </summary>
        private void UpdateSubtitles()
        {
            session.Set(SubtitleIndexKey, _subIdx);
            if (_subIdx <= 0)
            {
                _currentSubs = null;
                SetInfoText("Disabled subtitles");
            }
            else
            {
                _currentSubs = _allSubs[_subIdx];
                SetInfoText(Player.SubtitleChoices.AllSubtitles[_subIdx].DisplayName);
            }
        }

        /// <summary>
        /// Draws text in a borderless, transparent, fixed window. The moniker must be unique per
        /// layer, because ImGui identifies windows by name. The scale is set on the shared subtitle
        /// font.
        /// </summary>
        private void RenderFont(ImVec2 pos, ImVec2 size, ImVec4 color, string text, string moniker, float scale,
            bool centered = true)
        {
            ImVec2 fullscreenSize = ImGui.IO.DisplaySize;

            const ImGuiWindowFlags windowFlags = ImGuiWindowFlags.NoTitleBar
                                                 | ImGuiWindowFlags.NoResize
                                                 | ImGuiWindowFlags.NoMove
                                                 | ImGuiWindowFlags.NoScrollbar;

            bool open = true;
            ImGui.PushStyleColor(ImGuiCol.WindowBg, new ImVec4(0, 0, 0, 0));
            ImGui.Begin(moniker, ref open, windowFlags);
            ImGui.PopStyleColor();
            ImGui.SetWindowPos(pos, ImGuiCond.Default);
            ImGui.SetWindowSize(size, ImGuiCond.Default);

            _subsFont.Scale = scale;
            using (var pushedFont = new PushedFont(_subsFont))
            {
                if (centered)
                {
                    ImGui.EnableCenteredText();
                }

                ImGui.TextColored(color, text);

                if (centered)
                {
                    ImGui.DisableCenteredText();
                }
            }

            ImGui.End();
        }

        /// <summary>
        /// Builds glyph ranges for only the listed code points and loads them at size 16 from the
        /// embedded icon font stream.
        /// </summary>
        private ImFont LoadIconsFont()
        {
            var characters = new ushort[]
            {
                59714, 59715, 59716, 59717, 59723, 59735, 59767, 59768, 59769
            };

            var config = new ImFontConfig
            {
                MergeMode = false,
                PixelSnapH = true,
                FontDataOwnedByAtlas = false
            };

            var builder = new GlyphRangeBuilder();

            characters.ToList().ForEach(builder.AddChar);

            IntPtr ranges = builder.GetRanges();

            byte[] data = Player.GetStream("kenney-icon-font.ttf").ReadAllBytesAndDispose();
            return ImGui.IO.Fonts.AddFontFromMemoryTTF(data, 16, config, ranges);
        }

        /// <summary>
        /// Scales 38 pixels at a render height of 720 to the actual render height, e.g. 1080 gives
        /// 57. The result is stored so the subtitle box height matches.
        /// </summary>
        private ImFont LoadSubtitleFont()
        {
            string fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeui.ttf");
            var fonts = ImGui.IO.Fonts;
            _subtitleFontHeight = (float)System.Math.Round(38f * Player.RenderHeight / 720f);
            return fonts.AddFontFromFileTTF(fontPath, _subtitleFontHeight, null, fonts.GlyphRangesDefault);
        }

        /// <summary>
        /// Returns an empty array when there are no choices. Otherwise it loads one entry per
        /// choice and sets _subIdx to the index of the selected name, falling back to 0 when the
        /// name is not found.
        /// </summary>
        private Subtitles[] LoadSubtitles()
        {
            SubtitleChoices choices = Player.SubtitleChoices;
            if (choices?.AllSubtitles == null)
            {
                return new Subtitles[0];
            }

            var allSubs = choices.AllSubtitles.Select(LoadSubtitle).ToArray();
            string selSubs = choices?.SelectedSubtitle.DisplayName;
            if (selSubs != null)
            {
                _subIdx = System.Math.Max(0, Array.IndexOf(SubtitleNames, selSubs));
                if (_subIdx >= 0)
                    _currentSubs = allSubs[_subIdx];
            }


            return allSubs;
        }

        /// <summary>
        /// Returns null when the stream does not exist. Otherwise it parses the stream with
        /// SrtReader.
        /// </summary>
        private Subtitles LoadSubtitle(SubtitleInformation info)
        {
            if (Player.ExistsStream(info?.Path))
            {
                Stream stream = Player.GetStream(info?.Path);
                return new SrtReader().Load(stream);
            }

            return null;
        }

        /// <summary>
        /// Applies these colors to the global ImGui style, so they affect every window drawn
        /// afterwards.
        /// </summary>
        private void SetStyleColors()
        {
            var colors = new Dictionary<ImGuiCol, ImVec4>
            {
                {ImGuiCol.FrameBg, new ImVec4(0.37f, 0.29f, 0.29f, 0.30f)},
                {ImGuiCol.FrameBgHovered, new ImVec4(0.46f, 0.46f, 0.46f, 0.59f)},
                {ImGuiCol.FrameBgActive, new ImVec4(0.94f, 0.98f, 0.26f, 0.59f)},
                {ImGuiCol.SliderGrab, new ImVec4(1.00f, 1.00f, 1.00f, 1.00f)},
                {ImGuiCol.SliderGrabActive, new ImVec4(0.96f, 0.98f, 0.26f, 1.00f)},
                {ImGuiCol.Button, new ImVec4(1f, 0.86f, 0f, 0f)},
                {ImGuiCol.ButtonHovered, new ImVec4(0.98f, 0.98f, 0.26f, 0.50f)},
                {ImGuiCol.ButtonActive, new ImVec4(0.12f, 0.12f, 0.12f, 0.45f)},
                {ImGuiCol.WindowBg, new ImVec4(0, 0, 0, 0.30f)}
            };

            foreach (var color in colors)
                ImGui.Style.SetColor(color.Key, color.Value);
        }

        /// <summary>
        /// Drops fractions of a second and wraps minutes at 60, e.g. 83.5 gives "01:23" and 3725
        /// gives "02:05".
        /// </summary>
        private static string ToUiText(double totalSeconds)
        {
            // Set Mins and Secs
            var min = (int)((totalSeconds / 60) % 60);
            var sec = (int)(totalSeconds % 60);

            return string.Format("{0:00}:{1:00}", min, sec);
        }
    }
}
