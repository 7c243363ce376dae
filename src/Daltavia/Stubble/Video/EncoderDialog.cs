/*
 * Lets the user set the frame rate, bitrate, H.264 profile and level for a video export.
 * EncoderDialogViewModel derives defaults from the render size. EncoderDialog copies those values
 * into its controls when shown, and copies the control values back into the same view model only
 * when the user confirms with OK. The caller sets DataContext to the view model before ShowDialog
 * and reads the results from it afterwards.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble.Video
{
    /// <summary>
    /// The encoder settings the user picks before a video export. The defaults suit the render
    /// size: 60 fps, about 6 bits per pixel and second, High profile and a level that covers it.
    /// </summary>
    [ComVisible(false)]
    public class EncoderDialogViewModel
    {
        public EncoderDialogViewModel(int width, int height)
        {
            Width = width;
            Height = height;
            // Fps is already 60 here, since property initializers run before the constructor body.
            // For 1920x1080: 2073600 × 60 × 6 / 60 / 1000 = 12441 kbit/s. For 320x240 the result,
            // 460, is raised to the 1000 floor. The long keeps the product from overflowing int.
            VideoBitrate = Math.Max(1000, (int)((long)width * height * Fps * 6 / 60 / 1000));
            // Only strictly more pixels than 1920x1080 picks 5.1. So 2560x1440 gives 5.1, while
            // 1920x1080 itself gives 4.2.
            SelectedLevel = (long)width * height > 1920 * 1080 ? "5.1" : "4.2";
        }

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; set; } = 60;
        /// <summary>
        /// In kbit/s.
        /// </summary>
        public int VideoBitrate { get; set; }
        public string[] Profiles { get; } = { "baseline", "main", "high" };
        public string SelectedProfile { get; set; } = "high";
        public string[] Levels { get; } = { "3.0", "3.1", "3.2", "4.0", "4.1", "4.2", "5.0", "5.1", "5.2" };
        public string SelectedLevel { get; set; }
    }

    /// <summary>
    /// Shows an EncoderDialogViewModel given as DataContext and writes the choices back on OK.
    /// </summary>
    [ComVisible(false)]
    public class EncoderDialog : Form
    {
        /// <summary>
        /// Setting Value outside Minimum..Maximum throws. The view model's Fps must therefore lie
        /// in 1..240, and its bitrate in 100..1000000, when the dialog is shown.
        /// </summary>
        private readonly NumericUpDown _fps = new NumericUpDown { Minimum = 1, Maximum = 240 };
        private readonly NumericUpDown _bitrate = new NumericUpDown { Minimum = 100, Maximum = 1000000, Increment = 1000 };
        /// <summary>
        /// DropDownList lets the user pick only from the listed profiles and levels, with no free
        /// text.
        /// </summary>
        private readonly ComboBox _profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public object DataContext { get; set; }

        /// <summary>
        /// Throws InvalidCastException when DataContext holds another type. A null DataContext
        /// makes the first member access throw.
        /// </summary>
        private EncoderDialogViewModel ViewModel => (EncoderDialogViewModel)DataContext;

        public EncoderDialog()
        {
            Text = "Video export";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            // A button whose DialogResult is set closes the modal form with that result when
            // clicked.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var layout = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(10), AutoSize = true };
            AddRow(layout, "Frames per second", _fps);
            AddRow(layout, "Bitrate (kbit/s)", _bitrate);
            AddRow(layout, "H.264 profile", _profile);
            AddRow(layout, "H.264 level", _level);
            layout.Controls.Add(ok);
            layout.Controls.Add(cancel);
            Controls.Add(layout);
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(320, 170);
        }

        /// <summary>
        /// True when the user confirmed, as the WPF dialog result reads.
        /// </summary>
        public new bool? ShowDialog()
        {
            // Copies the view model into the controls before the form opens.
            _fps.Value = ViewModel.Fps;
            _bitrate.Value = ViewModel.VideoBitrate;
            _profile.Items.AddRange(ViewModel.Profiles);
            _profile.SelectedItem = ViewModel.SelectedProfile;
            _level.Items.AddRange(ViewModel.Levels);
            _level.SelectedItem = ViewModel.SelectedLevel;
            // Closing the window or pressing Cancel returns false without touching the view model,
            // so this never returns null. Because the method is declared new, it runs only when
            // called through an EncoderDialog reference; a Form reference reaches the base
            // ShowDialog.
            if (base.ShowDialog() != DialogResult.OK)
                return false;
            // NumericUpDown holds decimal values. The casts truncate, though with the default of
            // no decimal places the values are already whole.
            ViewModel.Fps = (int)_fps.Value;
            ViewModel.VideoBitrate = (int)_bitrate.Value;
            ViewModel.SelectedProfile = (string)_profile.SelectedItem;
            ViewModel.SelectedLevel = (string)_level.SelectedItem;
            return true;
        }

        /// <summary>
        /// Each call fills one row of the two-column layout, with the label on the left and the
        /// control on the right. OK and Cancel share the last row.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }
    }
}
