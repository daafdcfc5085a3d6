/*
 * A plugin that, on each Tick, appends the current time, the current date or both to the overlay's
 * shared CustomString. Two flags choose which parts are added; by default the time is shown and
 * the date is not. Load and Unload do no work and just return true, and ShowConfig opens a
 * Settings dialog that is given this instance.
 */
using System;

using OverlayMgr;
using OverlayWrapper;

namespace TimePlugin
{
    [Serializable()]
    public class TimePlugin : IPlugin
    {
        #region Properties

        public bool ShowTime
        {
            get
            {
                return m_ShowTime;
            }
            set
            {
                m_ShowTime = value;
            }
        }
        public bool ShowDate
        {
            get
            {
                return m_ShowDate;
            }
            set
            {
                m_ShowDate = value;
            }
        }
        #endregion

        #region IPlugin implementation
        public string Name
        {
            get
            {
                return "Time";
            }
        }
        public string Description
        {
            get
            {
                return "Displays the current Time";
            }
        }

        public bool Load()
        {
            return true;
        }

        public bool Unload()
        {
            return true;
        }

        public void ShowConfig()
        {
            Settings s = new Settings(this);

            s.ShowDialog();
            // Dispose runs only after ShowDialog returns, once the dialog has closed.
            s.Dispose();
        }

        /// <summary>
        /// Stored only through the Active property; Tick never reads it.
        /// </summary>
        private bool active = false;

        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
            }
        }

        /// <summary>
        /// Appends rather than assigns, so each call adds to whatever CustomString already holds;
        /// with both flags set, one call adds a space, the long time, another space and the short
        /// date.
        /// </summary>
        public void Tick()
        {
            if (m_ShowTime)
            {
                Overlay.Data.CustomString += " " + DateTime.Now.ToLongTimeString();
            }

            if (m_ShowDate)
            {
                Overlay.Data.CustomString += " " + DateTime.Now.ToShortDateString();
            }
        }

        #endregion
        #region Instances
        protected bool m_ShowDate = false;
        protected bool m_ShowTime = true;
        #endregion
    }
}
