/*
 * Drives MainForm end to end: it enables the Time plugin, runs one tick and reads the shared
 * block, then closes and reopens the form to check that the saved settings come back.
 */
using System;
using System.Text;

using OverlayWrapper;
using Xunit;

namespace OverlayMgr.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void TicksTheTimePluginIntoTheOverlayAndKeepsSettingsAcrossRestarts()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Checking the item raises ItemCheck, which sets the plugin's Active flag; this
                // needs the Time plugin to be in the plugins folder.
                form.m_PluginList.SetItemChecked(form.m_Plugins.FindIndex(p => p.Name == "Time"), true);
                Overlay.Data.CustomString = "fps";
                // Reading the time before and after the tick brackets it, so the test still passes
                // if a second boundary is crossed during the tick.
                string before = DateTime.Now.ToLongTimeString();
                form.OnTick(null, EventArgs.Empty);
                string after = DateTime.Now.ToLongTimeString();

                string shown = Encoding.ASCII.GetString(OverlayTests.Block("ATITRAY_OSDM"), 96, 255).Split('\0')[0];
                Assert.Contains(shown, new[] { "fps " + before, "fps " + after });
                Assert.Equal("fps", Overlay.Data.CustomString);
                form.Close();
            }
            // This change is made only in memory; the second form's OnLoad must replace it with
            // the file that the first Close saved.
            Overlay.Data.CustomString = "changed";

            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal("fps", Overlay.Data.CustomString);
                form.Close();
            }
        }
    }
}
