/*
 * Checks that launch at logon follows each setLaunchOnStartup message by reading the state back
 * through getLaunchOnStartup. Every test shares one running App, so the logon task may be left in
 * any state by an earlier test. The first test therefore deletes the task before it starts.
 */
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace Jellyfish_Connect.Tests
{
    /// <summary>
    /// Launch at logon, kept as a task of the Task Scheduler.
    /// </summary>
    [Collection("app")]
    public class LaunchOnStartupTests
    {
        private readonly App app;

        public LaunchOnStartupTests(App app)
        {
            this.app = app;
        }

        private bool launchOnStartup()
        {
            // Sends getLaunchOnStartup and casts the data field of the reply's argument, so a
            // reply without a Boolean there fails the cast.
            return (bool)App.argument(app.send("getLaunchOnStartup", "window.onGetLaunchOnStartupComplete("), "onGetLaunchOnStartupComplete")["data"];
        }

        [Fact]
        public void setLaunchOnStartupTurnsTheLogonTaskOnAndOff()
        {
            TaskService.Instance.RootFolder.DeleteTask("Jellyfish Connect", false);
            // The wait text is the prefix shared by the Complete and Error calls, so either reply
            // ends the wait; the assertion then tells them apart.
            Assert.Contains("window.onSetLaunchOnStartupComplete(", app.send("setLaunchOnStartup {\"isOn\":false}", "window.onSetLaunchOnStartup"));
            Assert.False(launchOnStartup());

            string on = app.send("setLaunchOnStartup {\"isOn\":true}", "window.onSetLaunchOnStartupComplete(");
            Assert.True((bool)App.argument(on, "onSetLaunchOnStartupComplete")["isOn"]);
            Assert.True(launchOnStartup());

            app.send("setLaunchOnStartup {\"isOn\":false}", "window.onSetLaunchOnStartupComplete(");
            Assert.False(launchOnStartup());

            app.send("setLaunchOnStartup {\"isOn\":true}", "window.onSetLaunchOnStartupComplete(");
            Assert.True(launchOnStartup());
        }

        [Fact]
        public void setLaunchOnStartupReportsAValueThatIsNoBoolean()
        {
            // A string in place of a Boolean is expected to come back as
            // onSetLaunchOnStartupError, with an err text that names Boolean.
            string refused = app.send("setLaunchOnStartup {\"isOn\":\"soon\"}", "window.onSetLaunchOnStartup");

            Assert.Contains("Boolean", (string)App.argument(refused, "onSetLaunchOnStartupError")["err"]);
        }
    }
}
