/*
 * Builds a WinForms launcher from a LaunchDialogViewModel when ShowDialog runs, filling the
 * controls from the model in the order they are added. Changing the display refills the resolution
 * list. Pouet details are shown whenever the model raises PropertyChanged for PouetInfo,
 * marshalled to the UI thread. Launch copies the selections back into the model by index, saves
 * the settings through LauncherSettingsRegistry and closes with OK, which ShowDialog reports as
 * true.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The launcher window for a LaunchDialogViewModel given as DataContext. Launch writes the
    /// choices back, saves them for the next start and closes with true.
    /// </summary>
    [ComVisible(false)]
    public class LaunchDialog : Form
    {
        /// <summary>
        /// Drop-down lists allow only listed items, so a selected index always refers to the model
        /// list the items were built from.
        /// </summary>
        private readonly ComboBox _displays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly ComboBox _resolutions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly ComboBox _subtitles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly ComboBox _audioStreams = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly CheckBox _fullscreen = new CheckBox { Text = "Fullscreen", AutoSize = true };
        private readonly CheckBox _vsync = new CheckBox { Text = "VSync", AutoSize = true };
        private readonly CheckBox _renderVideo = new CheckBox { Text = "Render to video", AutoSize = true };
        /// <summary>
        /// Both stay hidden until ShowPouetInfo has info to show.
        /// </summary>
        private readonly Label _pouet = new Label { AutoSize = true, Visible = false };
        private readonly LinkLabel _pouetLink = new LinkLabel { AutoSize = true, Visible = false };
        private readonly Button _launch = new Button { AutoSize = true };
        /// <summary>
        /// Top-down with no wrapping, so the order of the Add calls is the on-screen order.
        /// </summary>
        private readonly FlowLayoutPanel _layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(10) };

        /// <summary>
        /// Must hold a LaunchDialogViewModel before ShowDialog; the ViewModel cast throws for any
        /// other object.
        /// </summary>
        public object DataContext { get; set; }

        private LaunchDialogViewModel ViewModel => (LaunchDialogViewModel)DataContext;

        public LaunchDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(_layout);
            // Also fires when ShowDialog selects the initial display, which is what first fills
            // the resolution list.
            _displays.SelectedIndexChanged += (s, e) => ShowResolutions();
            _pouetLink.LinkClicked += (s, e) => Process.Start(ViewModel.PouetInfo.PouetUrl);
        }

        /// <summary>
        /// True when the user launched, as the WPF dialog result reads.
        /// </summary>
        public new bool? ShowDialog()
        {
            var vm = ViewModel;
            Text = vm.DemoTitle;
            if (vm.ApplicationIcon != null)
                Icon = vm.ApplicationIcon;
            if (vm.SplashStream != null)
            {
                // A copy, which Mono's GDI+ draws where the decoded stream image stays blank.
                var splash = new Bitmap(Image.FromStream(vm.SplashStream));
                // The preview is 480 wide, with its height following the aspect ratio up to 200;
                // Math.Max avoids dividing by a zero width. For example, 960 x 300 gives 150.
                _layout.Controls.Add(new PictureBox { Image = splash, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(480, Math.Min(200, 480 * splash.Height / Math.Max(1, splash.Width))) });
            }
            _layout.Controls.Add(new Label { Text = vm.GroupName + " - " + vm.DemoTitle, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            _layout.Controls.Add(new Label { Text = vm.Copyright, AutoSize = true });
            _layout.Controls.Add(_pouet);
            _layout.Controls.Add(_pouetLink);
            AddRow("Display", _displays);
            AddRow("Resolution", _resolutions);
            _displays.Items.AddRange(vm.AllDisplays.ToArray());
            // Raises SelectedIndexChanged, which calls ShowResolutions.
            _displays.SelectedItem = vm.SelectedDisplay;
            _layout.Controls.Add(_fullscreen);
            _layout.Controls.Add(_vsync);
            _fullscreen.Checked = vm.Fullscreen;
            _vsync.Checked = vm.SelectedVSyncOption;
            if (vm.Subtitles?.AreAvailable == true)
            {
                AddRow("Subtitles", _subtitles);
                // Names are added in AllSubtitles order, so Launch can map the selected index
                // straight back to a subtitle.
                _subtitles.Items.AddRange(vm.Subtitles.AllSubtitles.Select(s => s.DisplayName).ToArray());
                // Selection is by display name, so of duplicate names the first one wins.
                _subtitles.SelectedItem = vm.Subtitles.SelectedSubtitle?.DisplayName;
            }
            if (vm.AudioStreams?.Names?.Length > 0)
            {
                AddRow("Audio", _audioStreams);
                _audioStreams.Items.AddRange(vm.AudioStreams.Names);
                _audioStreams.SelectedItem = vm.AudioStreams.SelectedName;
            }
            _layout.Controls.Add(_renderVideo);
            _renderVideo.Checked = vm.RenderVideo;

            // Its DialogResult closes the form with Cancel, which makes ShowDialog return false,
            // as closing the window does.
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            _launch.Text = vm.LaunchButtonText;
            _launch.Click += (s, e) => Launch();
            if (vm.ToolTipText != null)
                new ToolTip().SetToolTip(_launch, vm.ToolTipText);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(_launch);
            buttons.Controls.Add(cancel);
            _layout.Controls.Add(buttons);
            // Enter presses Launch and Escape presses Cancel.
            AcceptButton = _launch;
            CancelButton = cancel;

            // The handler is attached only while the dialog runs; the finally block removes it so
            // the model no longer refers to the closed form.
            vm.PropertyChanged += ViewModel_PropertyChanged;
            // Shows info the model already has; later changes arrive through the handler.
            ShowPouetInfo();
            try
            {
                return base.ShowDialog() == DialogResult.OK;
            }
            finally
            {
                vm.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        private void AddRow(string label, Control control)
        {
            _layout.Controls.Add(new Label { Text = label, AutoSize = true });
            _layout.Controls.Add(control);
        }

        private void ShowResolutions()
        {
            // Rows are "W x H" in display.Resolutions order, so indices match. The model's
            // resolution stays selected if the new display has it; otherwise the first one is
            // selected.
            var display = (DisplayInformation)_displays.SelectedItem;
            var current = ViewModel.SelectedResolution;
            _resolutions.Items.Clear();
            _resolutions.Items.AddRange(display.Resolutions.Select(r => (object)$"{r.Width} x {r.Height}").ToArray());
            int index = display.Resolutions.IndexOf(current);
            _resolutions.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// The view model may change on a worker thread; the labels change on this one.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke needs a window handle; it posts the update to the dialog's thread.
            if (e.PropertyName == nameof(LaunchDialogViewModel.PouetInfo) && IsHandleCreated)
                BeginInvoke(new Action(ShowPouetInfo));
        }

        private void ShowPouetInfo()
        {
            var info = ViewModel.PouetInfo;
            if (info == null)
                return;
            // A winner line takes precedence over a nominee line.
            string meteorik = info.IsMeteorikWinner ? "\nMeteoriks winner" : info.IsMeteorikNominee ? "\nMeteoriks nominee" : "";
            _pouet.Text = $"{info.Placement} at {info.Party}\n{info.UpVotes} rulez, {info.Piggies} piggies, {info.DownVotes} sucks{meteorik}";
            _pouetLink.Text = info.PouetUrl;
            _pouet.Visible = _pouetLink.Visible = true;
        }

        private void Launch()
        {
            var vm = ViewModel;
            var display = (DisplayInformation)_displays.SelectedItem;
            vm.SelectedDisplay = display;
            // With no resolution selected, the display's first resolution is used.
            vm.SelectedResolution = display.Resolutions[Math.Max(0, _resolutions.SelectedIndex)];
            vm.Fullscreen = _fullscreen.Checked;
            vm.SelectedVSyncOption = _vsync.Checked;
            vm.RenderVideo = _renderVideo.Checked;
            // The index maps into AllSubtitles because the combo items were added in that order.
            if (vm.Subtitles?.AreAvailable == true && _subtitles.SelectedIndex >= 0)
                vm.Subtitles.SelectedSubtitle = vm.Subtitles.AllSubtitles[_subtitles.SelectedIndex];
            if (vm.AudioStreams?.Names?.Length > 0 && _audioStreams.SelectedIndex >= 0)
                vm.AudioStreams.SelectedName = vm.AudioStreams.Names[_audioStreams.SelectedIndex];
            // The chosen settings are saved before the dialog closes, using the group name and
            // demo title.
            new LauncherSettingsRegistry(vm.GroupName, vm.DemoTitle).SaveSettings(vm.ToSettings());
            // Setting OK closes the modal form, and ShowDialog then returns true.
            DialogResult = DialogResult.OK;
        }
    }
}
