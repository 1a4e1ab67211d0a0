/*
 * Tests DisplayWindow by writing DisplayState from a child shell process, showing the window and
 * reading its private _displayMode field by reflection. Pump drives the message loop so the
 * window's timer can react. Each test sets a state before showing, then may change it and pump
 * until the expected mode appears or time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DisplayStateGUI.Tests
{
    public class DisplayWindowTests
    {
        static DisplayWindowTests()
        {
            // Keep the tests' registry in a fresh folder; the driver's process inherits it.
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The static constructor runs before the class is first used, so every test and every
            // child process sees this path.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        // Write DisplayState from another process, as the remote display driver does.
        private static void SetDisplayState(string value)
        {
            string driver = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/set-display-state");
            string session = Process.GetCurrentProcess().SessionId.ToString();
            // Single quotes make sh pass the value, such as the three characters "x", as one
            // argument, followed by the session id.
            using (Process process = Process.Start("sh", driver + " '" + value + "' " + session))
            {
                process.WaitForExit();
                // A nonzero exit fails the test at once, instead of leaving it to wait on a state
                // that was never written.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static DisplayWindow ShowWindow()
        {
            DisplayWindow window = new DisplayWindow();
            window.Show();
            // With null as the expected mode, this pumps the full half second unless the mode is
            // still null, which ends the loop at once.
            Pump(window, 0.5, null);
            return window;
        }

        private static string DisplayMode(DisplayWindow window)
        {
            FieldInfo field = typeof(DisplayWindow).GetField("_displayMode", BindingFlags.NonPublic | BindingFlags.Instance);
            return (string)field.GetValue(window);
        }

        // Run the window's events for at most the given seconds, or until it shows the expected mode.
        private static void Pump(DisplayWindow window, double seconds, string expected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The loop ends at whichever limit comes first; timing out is not a failure by itself,
            // so callers assert afterwards.
            while (watch.Elapsed.TotalSeconds < seconds && DisplayMode(window) != expected)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartShowsTheModeAtTheLowerRight()
        {
            SetDisplayState("3");
            using (DisplayWindow window = ShowWindow())
            {
                Assert.Equal("Thinwire Mirror Driver", DisplayMode(window));
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Right, window.Right);
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Bottom, window.Bottom);
            }
        }

        [Fact]
        public void TimerFollowsTheDriversChange()
        {
            SetDisplayState("0");
            using (DisplayWindow window = ShowWindow())
            {
                SetDisplayState("4");
                Pump(window, 5, "Thinwire Primary Driver");
                Assert.Equal("Thinwire Primary Driver", DisplayMode(window));
            }
        }

        [Fact]
        public void UnknownNumberOrStringKeepsTheMode()
        {
            SetDisplayState("5");
            using (DisplayWindow window = ShowWindow())
            {
                SetDisplayState("9");
                // The 3.5 seconds leave the timer room to read the unknown 9; the mode must stay
                // the one shown for 5.
                Pump(window, 3.5, null);
                Assert.Equal("Ctxgfx (LFP Protocol)", DisplayMode(window));

                SetDisplayState("\"x\"");
                Pump(window, 3.5, null);
                Assert.Equal("Ctxgfx (LFP Protocol)", DisplayMode(window));
            }
        }
    }
}
