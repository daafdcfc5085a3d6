namespace OverlayMgr
{
    /// <summary>
    /// A plugin that the host loads from its plugins folder and ticks once a second while active.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Name shown in the plugin list
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Description shown for the selected plugin
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Called once after the host creates the plugin
        /// </summary>
        /// <returns>True if success</returns>
        bool Load();

        /// <summary>
        /// Called once when the host closes
        /// </summary>
        /// <returns>True if success</returns>
        bool Unload();

        /// <summary>
        /// Shows the plugin's settings dialog
        /// </summary>
        void ShowConfig();

        /// <summary>
        /// Only active plugins are ticked
        /// </summary>
        bool Active { get; set; }

        /// <summary>
        /// Appends the plugin's text to Overlay.Data.CustomString
        /// </summary>
        void Tick();
    }
}
