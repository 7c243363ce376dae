/*
 * Tracks keyboard and mouse state for one WinForms control by handling its input events, so
 * callers can poll the latest state instead of handling events themselves. Key handlers set or
 * clear one entry of a 256-entry array indexed by key code. Mouse handlers keep the cursor
 * position and a set of MouseButtons flags, adding a button on press and removing it on release.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class FormsInputSource : IInputSource
    {
        private readonly Control _focusedControl;
        /// <summary>
        /// Indexed by the key code cast to int; an entry is true from KeyDown until the matching
        /// KeyUp.
        /// </summary>
        private readonly bool[] _keyStates = new bool[256];

        /// <summary>
        /// Returns IntPtr.Zero while the control has no window handle created.
        /// </summary>
        public IntPtr WindowHandle => _focusedControl.InvokeIfRequired(() => _focusedControl.IsHandleCreated ? _focusedControl.Handle : IntPtr.Zero);
        public Point MouseLocation { get; private set; }
        public MouseButtons MouseButtons { get; private set; }

        public FormsInputSource(Control focusedControl)
        {
            Array.Clear(_keyStates, 0, 256);

            focusedControl.MouseMove += FocusedControl_MouseMove;
            focusedControl.MouseClick += FocusedControl_MouseButtonChanged;
            focusedControl.MouseDoubleClick += FocusedControl_MouseButtonChanged;
            focusedControl.MouseDown += FocusedControl_MouseDown;
            focusedControl.MouseUp += FocusedControl_MouseUp;
            focusedControl.KeyDown += FocusedControl_KeyDown;
            focusedControl.KeyUp += FocusedControl_KeyUp;
            // The control is stored after all handlers are attached; WindowHandle reads it.
            _focusedControl = focusedControl;
        }

        public bool IsKeyDown(Keys key)
        {
            // Reports the state of the last key event seen for that code; a key never pressed
            // reads false.
            return _keyStates[(int)key];
        }

        public bool IsKeyUp(Keys key)
        {
            return !IsKeyDown(key);
        }

        private void FocusedControl_MouseMove(object sender, MouseEventArgs e)
        {
            MouseLocation = e.Location;
        }
        /// <summary>
        /// Click and double-click add the one button reported, as MouseDown does; MouseUp removes
        /// it.
        /// </summary>
        private void FocusedControl_MouseButtonChanged(object sender, MouseEventArgs e)
        {
            MouseButtons |= e.Button;
        }
        private void FocusedControl_MouseUp(object sender, MouseEventArgs e)
        {
            // Clears only the released button's bit, so other buttons held at the same time stay
            // set.
            MouseButtons &= ~e.Button;
        }
        private void FocusedControl_MouseDown(object sender, MouseEventArgs e)
        {
            MouseButtons |= e.Button;
        }
        private void FocusedControl_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the event's KeyCode is used, so modifier state is tracked through the modifier
            // keys' own events.
            _keyStates[(int)e.KeyCode] = false;
        }
        private void FocusedControl_KeyDown(object sender, KeyEventArgs e)
        {
            _keyStates[(int)e.KeyCode] = true;
        }
    }
}
