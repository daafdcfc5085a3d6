/*
 * Lets the user switch the Time plugin's time and date display. The constructor copies the
 * plugin's current ShowTime and ShowDate into two check boxes. Only the OK button's click handler
 * writes the boxes back to the plugin, so Cancel, Esc or closing the window leaves the plugin
 * unchanged.
 */
using System;
using System.Windows.Forms;

namespace TimePlugin
{
    /// <summary>
    /// Settings dialog of the Time plugin: OK sets ShowTime and ShowDate on the plugin, Cancel
    /// leaves them.
    /// </summary>
    public class Settings : Form
    {
        #region Instances
        protected TimePlugin m_Plugin;
        protected CheckBox m_ShowTime = new CheckBox();
        protected CheckBox m_ShowDate = new CheckBox();
        protected Button m_OK = new Button();
        protected Button m_Cancel = new Button();
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="plugin">Plugin to configure</param>
        public Settings(TimePlugin plugin)
        {
            // Kept so OnOK can write the choices back to the same plugin instance that opened the
            // dialog.
            m_Plugin = plugin;

            Text = "Time";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new System.Drawing.Size(200, 104);

            m_ShowTime.Text = "Show time";
            // The boxes start from the plugin's values, so pressing OK without touching them keeps
            // both switches as they were.
            m_ShowTime.Checked = plugin.ShowTime;
            m_ShowTime.SetBounds(12, 12, 176, 20);
            m_ShowDate.Text = "Show date";
            m_ShowDate.Checked = plugin.ShowDate;
            m_ShowDate.SetBounds(12, 38, 176, 20);

            m_OK.Text = "OK";
            // In a dialog shown with ShowDialog this closes it with OK, but the values are copied
            // by OnOK, not by this setting.
            m_OK.DialogResult = DialogResult.OK;
            m_OK.SetBounds(12, 70, 80, 24);
            m_OK.Click += OnOK;
            m_Cancel.Text = "Cancel";
            m_Cancel.DialogResult = DialogResult.Cancel;
            m_Cancel.SetBounds(108, 70, 80, 24);

            // Enter acts as OK and Esc as Cancel, which writes nothing.
            AcceptButton = m_OK;
            CancelButton = m_Cancel;
            Controls.AddRange(new Control[] { m_ShowTime, m_ShowDate, m_OK, m_Cancel });
        }

        private void OnOK(object sender, EventArgs e)
        {
            m_Plugin.ShowTime = m_ShowTime.Checked;
            m_Plugin.ShowDate = m_ShowDate.Checked;
        }
    }
}
