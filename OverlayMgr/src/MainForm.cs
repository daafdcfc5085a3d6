using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using OverlayWrapper;

namespace OverlayMgr
{
    /// <summary>
    /// Main window: loads the plugins, shows the overlay settings and updates the overlay once a
    /// second.
    /// </summary>
    public class MainForm : Form
    {
        #region Instances
        /// <summary>
        /// Settings file beside the program
        /// </summary>
        protected string m_SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OverlayMgr.dat");

        /// <summary>
        /// Loaded plugins, in the order of the plugin list
        /// </summary>
        internal List<IPlugin> m_Plugins = new List<IPlugin>();

        internal CheckedListBox m_PluginList = new CheckedListBox();
        protected Label m_Description = new Label();
        protected Button m_Config = new Button();
        protected PropertyGrid m_Grid = new PropertyGrid();
        protected Timer m_Timer = new Timer();
        #endregion

        #region Constructor
        public MainForm()
        {
            Text = "OverlayMgr";
            Width = 640;
            Height = 480;

            // Docked controls are laid out from the last added, so each Fill control comes first.
            Panel left = new Panel();
            left.Dock = DockStyle.Left;
            left.Width = 200;
            m_PluginList.Dock = DockStyle.Fill;
            m_PluginList.CheckOnClick = true;
            m_PluginList.ItemCheck += OnItemCheck;
            m_PluginList.SelectedIndexChanged += OnSelectedPlugin;
            m_Description.Dock = DockStyle.Bottom;
            m_Description.Height = 48;
            m_Config.Dock = DockStyle.Bottom;
            m_Config.Text = "Settings...";
            m_Config.Click += OnConfig;
            left.Controls.Add(m_PluginList);
            left.Controls.Add(m_Description);
            left.Controls.Add(m_Config);

            m_Grid.Dock = DockStyle.Fill;
            m_Grid.PropertyValueChanged += OnPropertyValueChanged;
            Controls.Add(m_Grid);
            Controls.Add(left);

            m_Timer.Interval = 1000;
            m_Timer.Tick += OnTick;
        }
        #endregion

        #region Events
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // LoadData replaces Overlay.Data, so the grid is bound after loading.
            Overlay.LoadData(m_SettingsFile);
            m_Grid.SelectedObject = Overlay.Data;
            Overlay.Install(this);

            string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            foreach (string file in Directory.GetFiles(plugins, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (!type.IsClass || type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type))
                        continue;
                    IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                    if (plugin.Load())
                    {
                        m_Plugins.Add(plugin);
                        m_PluginList.Items.Add(plugin.Name, plugin.Active);
                    }
                }
            }

            m_Timer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            m_Timer.Stop();
            foreach (IPlugin plugin in m_Plugins)
                plugin.Unload();
            Overlay.Uninstall();
            Overlay.SaveData(m_SettingsFile);
            base.OnFormClosing(e);
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            m_Plugins[e.Index].Active = e.NewValue == CheckState.Checked;
        }

        private void OnSelectedPlugin(object sender, EventArgs e)
        {
            m_Description.Text = m_Plugins[m_PluginList.SelectedIndex].Description;
        }

        private void OnConfig(object sender, EventArgs e)
        {
            if (m_PluginList.SelectedIndex >= 0)
                m_Plugins[m_PluginList.SelectedIndex].ShowConfig();
        }

        /// <summary>
        /// Install pushes the changed configuration again
        /// </summary>
        private void OnPropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            Overlay.Install(this);
        }

        /// <summary>
        /// Lets each active plugin append its text, updates the overlay, then puts the user's text
        /// back, so the text never grows and the grid keeps what the user typed.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            string text = Overlay.Data.CustomString;
            foreach (IPlugin plugin in m_Plugins)
            {
                if (plugin.Active)
                    plugin.Tick();
            }
            Overlay.UpdateOSD();
            Overlay.Data.CustomString = text;
        }
        #endregion
    }
}
