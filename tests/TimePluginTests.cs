/*
 * Checks the Time plugin directly: what Tick appends under each pair of switches, and the settings
 * dialog's OK path writing the switches back.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using OverlayWrapper;
using Xunit;

namespace OverlayMgr.Tests
{
    public class TimePluginTests
    {
        [Fact]
        public void TickAppendsTimeThenDateEachAfterASpace()
        {
            TimePlugin.TimePlugin plugin = new TimePlugin.TimePlugin();
            // Each call sets both switches, resets the custom text to x and returns what one Tick
            // left there, so the calls never see each other's text.
            Func<bool, bool, string> tick = (time, date) =>
            {
                plugin.ShowTime = time;
                plugin.ShowDate = date;
                Overlay.Data.CustomString = "x";
                plugin.Tick();
                return Overlay.Data.CustomString;
            };
            string before = DateTime.Now.ToLongTimeString();
            string timeOnly = tick(true, false);
            string both = tick(true, true);
            string after = DateTime.Now.ToLongTimeString();
            string today = " " + DateTime.Now.ToShortDateString();

            // The time follows x after a space, and the date follows the time after another space;
            // with both switches off the text stays x.
            Assert.Contains(timeOnly, new[] { "x " + before, "x " + after });
            Assert.Contains(both, new[] { "x " + before + today, "x " + after + today });
            Assert.Equal("x", tick(false, false));
        }

        [Fact]
        public void SettingsDialogOKSetsBothSwitches()
        {
            TimePlugin.TimePlugin plugin = new TimePlugin.TimePlugin();
            using (TimePlugin.Settings dialog = new TimePlugin.Settings(plugin))
            {
                dialog.Show();
                dialog.Controls.OfType<CheckBox>().Single(c => c.Text == "Show time").Checked = false;
                dialog.Controls.OfType<CheckBox>().Single(c => c.Text == "Show date").Checked = true;
                // PerformClick raises the OK button's Click event, so OnOK copies the boxes into
                // the plugin even though the dialog is not modal.
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }
            Assert.False(plugin.ShowTime);
            Assert.True(plugin.ShowDate);
        }
    }
}
