#region

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

#endregion

namespace OverlayWrapper
{
    /// <summary>
    /// Static facade over the overlay: one shared Settings instance, a hooked flag, and the named
    /// shared-memory blocks the native overlay reads.
    /// </summary>
    public static class Overlay
    {
        // Shared overlay settings
        private static Settings m_Data = new Settings();

        // Is hooked?
        private static bool m_Hooked = false;

        /// <summary>
        ///     Public settings
        /// </summary>
        public static Settings Data
        {
            get { return m_Data; }
        }

        /// <summary>
        ///     Hooked?
        /// </summary>
        public static bool Hooked
        {
            // Settable from outside, so callers can force the flag; Install and Uninstall use it
            // to decide whether to call the native hook.
            get { return m_Hooked; }
            set { m_Hooked = value; }

        }

        #region Other stuff

        /// <summary>
        ///     Initialises OSD
        /// </summary>
        private static void InitOSD()
        {
            // Builds the fixed layout the native overlay reads. Each field is a 4-byte
            // little-endian slot at a fixed offset. The offsets must not move, since the reader
            // locates fields by position only.
            var osd = FileMap.Create("ATITRAY_OSDM", 4096);
            osd.WriteBytes(0, new byte[4]);
            // Enum values are cast to Int32 so each takes exactly one 4-byte slot.
            osd.WriteBytes(4, BitConverter.GetBytes((Int32) m_Data.Position));
            osd.WriteBytes(8, BoolToInt32Bytes(m_Data.Enabled));
            // eItems is a flags value, so any combination of bits is written as one 32-bit mask.
            osd.WriteBytes(12, BitConverter.GetBytes((Int32) m_Data.Items));
            osd.WriteBytes(16, BitConverter.GetBytes(10));
            osd.WriteBytes(20, BitConverter.GetBytes(1));
            osd.WriteBytes(24, BitConverter.GetBytes(1));
            osd.WriteBytes(28, BitConverter.GetBytes(1));
            osd.WriteBytes(32, BitConverter.GetBytes((Int32) m_Data.FPS));
            osd.WriteBytes(36, new byte[4]);
            osd.WriteBytes(40, new byte[4]);
            osd.WriteBytes(44, new byte[4]);
            osd.WriteBytes(48, new byte[4]);
            osd.WriteBytes(52, new byte[4]);
            // BitConverter.GetBytes(bool) returns one byte, unlike BoolToInt32Bytes, which returns
            // four, so this writes only the first byte of the slot.
            osd.WriteBytes(56, BitConverter.GetBytes(m_Data.FPSChangeColor));
            osd.WriteBytes(60, BitConverter.GetBytes(m_Data.DisableInOverlays));
            // This slot holds the inverse of ShowFPS: true here means the FPS counter is hidden.
            osd.WriteBytes(64, BitConverter.GetBytes(!m_Data.ShowFPS));
            osd.WriteBytes(68, new byte[4]);
            osd.WriteBytes(72, new byte[4]);
            osd.WriteBytes(76, new byte[4]);
            osd.WriteBytes(80, new byte[] {1, 0, 0, 0});
            osd.WriteBytes(84, new byte[4]);
            osd.WriteBytes(88, new byte[4]);
            osd.WriteBytes(92, new byte[4]);
            // Region from offset 96 is where UpdateOSD later writes the custom string.
            osd.WriteBytes(96, new byte[96]);
            // Close unmaps only the view. The mapping handle stays open, which keeps the named
            // object alive so later Open calls by name can find it.
            osd.Close();

            // Created here so that UpdateOSD's Open of this name succeeds. The same
            // handle-kept-open rule as above keeps it alive.
            var smem = FileMap.Create("ATITRAY_SMEM", 512);
            smem.Close();

            // Created and left in existence only; nothing here writes to it.
            var cbt = FileMap.Create("ATITRAY_CBT", 512);
            cbt.Close();
        }

        /// <summary>
        ///     Update OSD
        /// </summary>
        public static void UpdateOSD()
        {
            // Requires InitOSD to have run in this process (through Install); otherwise Open gets
            // a zero handle and the FileMap constructor throws ArgumentException.
            var osd = FileMap.Open("ATITRAY_OSDM");
            // Null becomes empty, and line feeds are removed; carriage returns are kept.
            string cs = (m_Data.CustomString ?? "").Replace("\n", "");
            // At most 254 characters plus a terminating NUL, so at most 255 bytes land at offsets
            // 96..350. For example, 300 characters become 254 characters plus NUL, 255 bytes in
            // all.
            if (cs.Length > 254) cs = cs.Substring(0, 254);
            cs += "\0";
            // ASCII encoding turns every non-ASCII character into '?'. Each character still takes
            // one byte, so the length limit above holds.
            osd.WriteBytes(96, Encoding.ASCII.GetBytes(cs));
            osd.Close();

            var smem = FileMap.Open("ATITRAY_SMEM");
            // Readings are written raw as 32-bit ints with no unit conversion or range check.
            // Negative values pass through unchanged.
            smem.WriteBytes(0, BitConverter.GetBytes(m_Data.GPUClock));
            smem.WriteBytes(4, BitConverter.GetBytes(m_Data.MemClock));
            // These three slots are always set to 1, whatever the settings hold.
            smem.WriteBytes(8, BoolToInt32Bytes(true));
            smem.WriteBytes(12, BoolToInt32Bytes(true));
            smem.WriteBytes(16, BoolToInt32Bytes(true));
            smem.WriteBytes(20, BitConverter.GetBytes(m_Data.GPUTemp));
            smem.WriteBytes(24, BitConverter.GetBytes(m_Data.EnvTemp));
            smem.WriteBytes(28, BitConverter.GetBytes(m_Data.Fan));
            // Fixed constants sent with every update, independent of Settings.
            smem.WriteBytes(32, new byte[] {140, 0, 0, 0});
            smem.WriteBytes(36, new byte[] {0, 0, 0, 0});
            smem.WriteBytes(40, new byte[] {100, 0, 0, 0});
            smem.WriteBytes(44, new byte[] {0, 0, 0, 0});
            smem.WriteBytes(48, new byte[4]);
            smem.WriteBytes(52, new byte[4]);
            smem.WriteBytes(56, new byte[4]);
            smem.WriteBytes(60, new byte[4]);
            smem.Close();
        }

        #endregion

        #region Load/Save

        /// <summary>
        ///     Will load data from the specified file
        /// </summary>
        /// <param name="file">File</param>
        /// <returns>True if success</returns>
        public static bool LoadData(String file)
        {
            // A missing file leaves the current settings untouched and returns false.
            if (File.Exists(file))
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // Replaces the whole settings object at once. Serialization exceptions,
                    // including those raised by the binder, propagate to the caller, and m_Data is
                    // then left unchanged.
                    m_Data = (Settings)new BinaryFormatter { Binder = new SettingsBinder() }.Deserialize(fs);
                }
                // True means only that the file existed and deserialized; the new values reach
                // shared memory only on the next InitOSD or UpdateOSD.
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Will save data to the specified file
        /// </summary>
        /// <param name="file"></param>
        public static void SaveData(String file)
        {
            // Writes the settings with BinaryFormatter, so only the types SettingsBinder accepts
            // can be read back by LoadData.
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(fs, m_Data);
            }
        }

        /// <summary>
        ///     Restricts deserialization to the settings types
        /// </summary>
        private sealed class SettingsBinder : SerializationBinder
        {
            /// <summary>
            /// The assembly name in the stream is ignored; the type name is resolved only against
            /// the assembly that defines Settings.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = typeof(Settings).Assembly.GetType(typeName);
                // An unknown name makes GetType return null, which matches none of these types, so
                // it falls through to the exception. Any new serialized field type must be added
                // here or loading fails.
                if (type == typeof(Settings) || type == typeof(ePosition) || type == typeof(eFPS) || type == typeof(eItems))
                    return type;
                throw new SerializationException("Unexpected type in settings file: " + typeName);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Converts a bool to the four bytes of an Int32 1 or 0
        /// </summary>
        /// <param name="b">Bool to convert</param>
        /// <returns>Byte sequence</returns>
        private static byte[] BoolToInt32Bytes(bool b) { return BitConverter.GetBytes(b ? 1 : 0); }

        /// <summary>
        ///     Install overlay
        /// </summary>
        public static void Install(System.Windows.Forms.Form f)
        {
            // Runs on every call, even when already hooked, so calling Install again re-pushes the
            // current configuration.
            InitOSD();

            // The hook is installed at most once while the flag is set.
            if (m_Hooked) return;
            // The flag follows the native result, so a failed install leaves it false and a later
            // Install retries.
            m_Hooked = NativeMethods.InstallAPPHook(f.Handle);
        }

        /// <summary>
        ///     Uninstall overlay
        /// </summary>
        public static void Uninstall()
        {
            if (!m_Hooked) return;
            // If the native call fails, the flag stays true so Uninstall can be retried.
            if (NativeMethods.UninstallAPPHook()) m_Hooked = false;
        }

        #endregion



        #region Subclasses

        /// <summary>
        ///     Native methods
        /// </summary>
        class NativeMethods
        {
            /// <summary>
            ///     Function used to close handle
            /// </summary>
            /// <param name="handle">Handle</param>
            /// <returns>True if succeeded</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern bool CloseHandle(IntPtr handle);

            /// <summary>
            ///     Function used to create event
            /// </summary>
            /// <param name="securityAttributes">Security attributes</param>
            /// <param name="manualReset">True if it is manual reset event</param>
            /// <param name="initialState">True if initial state is on</param>
            /// <param name="name">Event name</param>
            /// <returns>Handle</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr CreateEvent(IntPtr securityAttributes, bool manualReset, bool initialState, string name);

            /// <summary>
            ///     Returns version of injected API library
            /// </summary>
            /// <returns>Version</returns>
            [DllImport("raphook.dll", CharSet = CharSet.Auto)]
            public static extern uint GetDllVersion();

            /// <summary>
            ///     Overlay hook
            /// </summary>
            /// <param name="form">Handle of form</param>
            /// <returns>True if succeeded</returns>
            [DllImport("raphook.dll", CharSet = CharSet.Auto)]
            public static extern bool InstallAPPHook(IntPtr form);

            /// <summary>
            ///     Function used to reset event
            /// </summary>
            /// <param name="handle">Handle</param>
            /// <returns>True if succeeded</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern bool ResetEvent(IntPtr handle);

            /// <summary>
            ///     Function used to save screens
            /// </summary>
            /// <param name="window">Window</param>
            /// <param name="file">File</param>
            /// <returns>True if succeeded</returns>
            [DllImport("raphook.dll", CharSet = CharSet.Auto)]
            public static extern bool SaveAsJPG(IntPtr window, string file);

            /// <summary>
            ///     Function used to save screens
            /// </summary>
            /// <param name="window">Window</param>
            /// <param name="file">File</param>
            /// <returns>True if succeeded</returns>
            [DllImport("raphook.dll", CharSet = CharSet.Auto)]
            public static extern bool SaveAsPNG(IntPtr window, string file);

            /// <summary>
            ///     Function used to set event
            /// </summary>
            /// <param name="handle">Handle</param>
            /// <returns>True if succeeded</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern bool SetEvent(IntPtr handle);

            [DllImport("raphook.dll", CharSet = CharSet.Auto)]
            public static extern bool UninstallAPPHook();

            /// <summary>
            ///     Waits for multiple objects
            /// </summary>
            /// <returns>Wait result</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern Int32 WaitForMultipleObjects(UInt32 count, IntPtr[] handles, bool waitAll, Int32 milliseconds);
        }


        /// <summary>
        ///     FPS
        /// </summary>
        public enum eFPS
        {
            /// <summary>
            /// Written as an Int32 at offset 32 of the OSD block; the numeric values are what the
            /// reader sees.
            /// </summary>
            Block = 0,
            Digital = 1,
            Small = 2,
        }

        /// <summary>
        ///     OSD Items
        /// </summary>
        [Flags]
        public enum eItems
        {
            /// <summary>
            /// Bit values combined into the mask at offset 12; each member must stay a distinct
            /// power of two.
            /// </summary>
            GPUClock = 1,
            MemClock = 2,
            GPUTemp = 4,
            EnvTemp = 8,
            FanSpeed = 16,
            FTM = 32,
            RenderAPI = 64,
            SMU = 128,
            FVM = 256,
            CustomString = 1024,
        }

        /// <summary>
        ///     Position
        /// </summary>
        public enum ePosition
        {
            /// <summary>
            /// Written as an Int32 at offset 4; renumbering changes the reader's meaning.
            /// </summary>
            TopLeft = 0,
            TopRight = 1,
            BottomRight = 2,
            BottomLeft = 3,
        }


        /// <summary>
        ///     Overlay settings
        /// </summary>
        [Serializable]
        public class Settings
        {
            /// <summary>
            ///     If enabled, the overlay won't be visible in video player overlays
            /// </summary>
            protected bool m_DisableInOverlays = false;

            /// <summary>
            ///     Enabled or disabled?
            /// </summary>
            protected bool m_Enabled = true;

            /// <summary>
            ///     How the FPS are to be displayed?
            /// </summary>
            protected eFPS m_FPS = eFPS.Block;

            /// <summary>
            ///     If enabled, FPS are displayed in red when dropping below 15 FPS
            /// </summary>
            protected bool m_FPSChangeColor = true;

            /// <summary>
            ///     What do we want to see on the overlay?
            /// </summary>
            protected eItems m_Items = eItems.RenderAPI;

            /// <summary>
            ///     Where is it located in the screen?
            /// </summary>
            protected ePosition m_Position = ePosition.TopLeft;

            /// <summary>
            ///     Should FPS be shown or not?
            /// </summary>
            protected bool m_ShowFPS = true;

            /// <summary>
            ///     Custom string
            /// </summary>
            protected string m_CustomString = "";

            /// <summary>
            ///     Environment Temperature
            /// </summary>
            protected int m_EnvTemp = 0;

            /// <summary>
            ///     Fan Speed
            /// </summary>
            protected int m_Fan = 0;

            /// <summary>
            ///     GPU Clock
            /// </summary>
            protected int m_GPUClock = 0;

            /// <summary>
            ///     GPU Temperature
            /// </summary>
            protected int m_GPUTemp = 0;

            /// <summary>
            ///     Memory Clock
            /// </summary>
            protected int m_MemClock = 0;

            #region Configuration

            /// <summary>
            ///     Sets where the overlay should be located
            /// </summary>
            [Category("Configuration")]
            [Description("Sets where the overlay should be located")]
            public ePosition Position
            {
                get { return m_Position; }
                set { m_Position = value; }
            }

            /// <summary>
            ///     OSD Enabled/Disabled
            /// </summary>
            [Category("Configuration")]
            [Description("OSD Enabled/Disabled")]
            public bool Enabled
            {
                get { return m_Enabled; }
                set { m_Enabled = value; }
            }


            /// <summary>
            ///     Sets which overlay elements are shown
            /// </summary>
            [Category("Configuration")]
            [Description("Sets which overlay elements are shown")]
            public eItems Items
            {
                get { return m_Items; }
                set { m_Items = value; }
            }

            /// <summary>
            ///     Sets how the FPS are displayed
            /// </summary>
            [Category("Configuration")]
            [Description("Sets how the FPS are displayed")]
            public eFPS FPS
            {
                get { return m_FPS; }
                set { m_FPS = value; }
            }

            /// <summary>
            ///     If enabled, FPS are displayed in red when dropping below 15 FPS
            /// </summary>
            [Category("Configuration")]
            [Description("If enabled, FPS are displayed in red when dropping below 15 FPS")]
            public bool FPSChangeColor
            {
                get { return m_FPSChangeColor; }
                set { m_FPSChangeColor = value; }
            }

            /// <summary>
            ///     If enabled, the overlay won't be visible in video player overlays
            /// </summary>
            [Category("Configuration")]
            [Description("If enabled, the overlay won't be visible in video player overlays")]
            public bool DisableInOverlays
            {
                get { return m_DisableInOverlays; }
                set { m_DisableInOverlays = value; }
            }

            /// <summary>
            ///     Sets whether the FPS are shown or not
            /// </summary>
            [Category("Configuration")]
            [Description("Sets whether the FPS are shown or not")]
            public bool ShowFPS
            {
                get { return m_ShowFPS; }
                set { m_ShowFPS = value; }
            }

            #endregion

            #region Shared Memory

            /// <summary>
            ///     Shows a custom string in the overlay
            /// </summary>
            [Category("Shared Memory")]
            [Description("Custom String")]
            public string CustomString
            {
                get { return m_CustomString; }
                set { m_CustomString = value; }
            }

            /// <summary>
            ///     Sets GPU clock
            /// </summary>
            [Category("Shared Memory")]
            [Description("GPU Clock")]
            public int GPUClock
            {
                get { return m_GPUClock; }
                set { m_GPUClock = value; }
            }

            /// <summary>
            ///     Sets Mem clock
            /// </summary>
            [Category("Shared Memory")]
            [Description("Mem Clock")]
            public int MemClock
            {
                get { return m_MemClock; }
                set { m_MemClock = value; }
            }

            /// <summary>
            ///     Sets GPU temperature
            /// </summary>
            [Category("Shared Memory")]
            [Description("GPU Temperature")]
            public int GPUTemp
            {
                get { return m_GPUTemp; }
                set { m_GPUTemp = value; }
            }

            /// <summary>
            ///     Sets environment temperature
            /// </summary>
            [Category("Shared Memory")]
            [Description("Environment Temperature")]
            public int EnvTemp
            {
                get { return m_EnvTemp; }
                set { m_EnvTemp = value; }
            }

            /// <summary>
            ///     Sets fan speed
            /// </summary>
            [Category("Shared Memory")]
            [Description("Fan Speed")]
            public int Fan
            {
                get { return m_Fan; }
                set { m_Fan = value; }
            }

            #endregion
        }

        #endregion


    }
}
