/*
 * Shows the current session's display mode as text in a small borderless, semi-transparent,
 * always-on-top window. On load it reads a per-session registry value, then a timer re-reads it
 * every three seconds. When the mapped label differs from the one held in _displayMode, the window
 * flags its font for resizing and invalidates itself. OnPaint then grows a font until the text no
 * longer fits, keeps the last size that fit, and draws the text. The form owns the timer and the
 * font and releases both in Dispose.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;

namespace DisplayStateGUI
{
    public class DisplayWindow : Form
    {
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE; the session ID is appended directly, so each session
        /// reads its own subkey.
        /// </summary>
        private const string keyRoot = @"SOFTWARE\Obrotro\Graphics\";
        private Font _textFont;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Starts true so the first paint computes a font; it is set again whenever the mode text
        /// changes.
        /// </summary>
        private bool _resizeText = true;
        /// <summary>
        /// Differs from every mapped label, so the first successful read always triggers a redraw.
        /// </summary>
        private string _displayMode = "Console";
        
        // Timer used to read the registry periodically.
        private Timer _timer = new Timer();
        
        // Different display modes.
        enum CgfxState
        {
            /// <summary>
            /// Values match the integers stored in the DisplayState registry value; any other
            /// number is ignored by the IsDefined check.
            /// </summary>
            Console = 0,
            Vd3d = 1,
            UsermodeThinwire = 2,
            ThinwireMirror = 3,
            ThinwirePrimary = 4,
            Lfp = 5,
        };

        public DisplayWindow()
        {
            InitializeComponent();
        }

        private void DisplayWindow_Load(object sender, EventArgs e)
        {
            // Set the size of the form.
            this.Size = new Size(400, 100);

            // Set the initial location of the form, to the lower right-hand side.
            this.Left = Screen.PrimaryScreen.WorkingArea.Right - this.Width;
            // Places the window flush with the bottom-right corner of the primary screen's working
            // area.
            this.Top = Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;

            // First time
            GetDisplayState();

            // Create a timer and check every so often 
            _timer.Tick += new EventHandler(_timer_Tick);
            // Interval in milliseconds; a Windows Forms timer ticks on the UI thread, so
            // GetDisplayState can call Invalidate directly.
            _timer.Interval = 3000;
            _timer.Enabled = true;
        }

        private void _timer_Tick(object sender, System.EventArgs e)
        {
            GetDisplayState();
        }

        private void GetDisplayState()
        {
            try
            {
                using (Process thisProcess = Process.GetCurrentProcess())
                {
                    // Get the session ID, to locate the proper registry key.
                    int sessionID = thisProcess.SessionId;

                    // Get the display state using the session ID
                    string keyPath = keyRoot + sessionID;
                    int state;
                    // Opened read-only; a missing DisplayState value yields the default -1, which
                    // is not a defined state and leaves the display unchanged.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        // The cast needs a DWORD-type value; any other type throws and ends in the
                        // catch below.
                        state = (int)key.GetValue("DisplayState", -1);
                    }
                    if (Enum.IsDefined(typeof(CgfxState), state))
                    {
                        CgfxState cgfxState = (CgfxState)state;
                        
                        string newDisplayMode = "Unknown";
                        switch (cgfxState)
                        {
                            // Remoting is not running
                            case CgfxState.Console:
                                newDisplayMode = "Console (not remoting)";
                                break;
                            case CgfxState.Vd3d:
                                newDisplayMode = "Command Remoting";
                                break;
                            case CgfxState.UsermodeThinwire:
                                newDisplayMode = "CtxGfx (Thinwire Protocol)";
                                break;
                            case CgfxState.ThinwireMirror:
                                newDisplayMode = "Thinwire Mirror Driver";
                                break;
                            case CgfxState.ThinwirePrimary:
                                newDisplayMode = "Thinwire Primary Driver";
                                break;
                            case CgfxState.Lfp:
                                newDisplayMode = "Ctxgfx (LFP Protocol)";
                                break;
                        }

                        // If the mode has changed, resize the text and redraw.
                        if (newDisplayMode != _displayMode)
                        {
                            // Only a change in text triggers a font resize and repaint, so
                            // unchanged reads cost no redraw.
                            _displayMode = newDisplayMode;
                            _resizeText = true;
                            this.Invalidate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, such as a missing key or a value of another type, only go to the
                // console; the last shown mode stays on screen.
                Console.WriteLine("Error retrieving display state: " + ex.Message);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Set the font size so the text takes up the full space of the form.
            if (_resizeText)
            {
                // Set the maximum size for the text.
                Size maximumSize = new Size(this.Width - 20, this.Height - 30);
                // Starting at 0x0 makes the loop body run at least once, so _textFont is set after
                // it; with the fixed 400x100 form the limit is 380x70.
                Size currentSize = new Size(0, 0);
                float fontSize = 5;

                // Store the font as a class variable to be used in the drawing below...
                while ((currentSize.Width <= maximumSize.Width) && (currentSize.Height <= maximumSize.Height))
                {
                    _textFont?.Dispose();
                    // Post-increment: the font uses the current size, then fontSize moves one
                    // ahead.
                    _textFont = new Font(this.Font.Name, fontSize++);
                    currentSize = TextRenderer.MeasureText(_displayMode, _textFont, maximumSize);
                }

                // The last size no longer fits: step back to the one before it.
                _textFont.Dispose();
                // Trace: sizes 5 to N fit and N+1 overflows; the loop then leaves fontSize at N+2,
                // so fontSize - 2 gives N. If size 5 already overflows, the result is 4.
                _textFont = new Font(this.Font.Name, fontSize - 2);
                _resizeText = false;
            }

            // The fixed 10,15 offset matches the 20 and 30 pixels reserved from the limit above.
            TextRenderer.DrawText(e.Graphics, _displayMode, _textFont, new Point(10, 15), Color.Black);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // The timer and the font are not in components: release them here.
            if (disposing)
            {
                _timer.Dispose();
                _textFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Setting equal minimum and maximum sizes fixes the client area at 400x100. It also hides
        /// the border and the taskbar entry and hooks Load, which starts the polling.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // DisplayWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 100);
            this.ControlBox = false;
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(400, 100);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 100);
            this.Name = "DisplayWindow";
            this.Opacity = 0.65D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Form1";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.DisplayWindow_Load);
            this.ResumeLayout(false);
        }
    }

}
