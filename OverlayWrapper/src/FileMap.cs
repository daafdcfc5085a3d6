using System;
using System.Runtime.InteropServices;

namespace OverlayWrapper
{
    /// <summary>
    /// Wraps a named, pagefile-backed memory mapping and one view of it for byte writes.
    /// </summary>
    public class FileMap : IDisposable
    {
        private readonly IntPtr m_Map = IntPtr.Zero;

        private readonly IntPtr m_View = IntPtr.Zero;

        protected string m_Name = "";
        protected int m_Size = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="map">Map</param>
        /// <param name="size">Size</param>
        private FileMap(string name, IntPtr map, int size)
        {
            // A zero handle from CreateFileMapping or OpenFileMapping is turned into an exception
            // here, so no instance ever has a null mapping.
            if (map == IntPtr.Zero)
                throw new ArgumentException("Unable to access file map", "map");

            m_Name = name;
            m_Size = size;
            m_Map = map;

            // A size of 0 maps the whole mapping, which is why Open can pass 0 without knowing the
            // size.
            m_View = NativeMethods.MapViewOfFile(m_Map, 0xF001F, 0, 0, 0);

            if (m_View == IntPtr.Zero)
            {
                // On failure the mapping handle is released before throwing, since no object will
                // own it.
                NativeMethods.CloseHandle(m_Map);
                throw new ArgumentException("Unable to map file map", "map");
            }
        }

        #region IDisposable members

        public void Dispose()
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Creates a named file map
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="size">Size</param>
        /// <returns>File map</returns>
        public static FileMap Create(string name, int size)
        {
            // A handle of -1 asks for a mapping backed by the pagefile rather than a disk file. If
            // the name already exists, the existing object is returned and the requested size does
            // not apply.
            return new FileMap(name, NativeMethods.CreateFileMapping(new IntPtr(-1), IntPtr.Zero,
                                                                     NativeMethods.PageProtection.ReadWrite, 0, (uint)size,
                                                                     name), size);
        }

        /// <summary>
        /// Opens an existing file map by name
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>File map</returns>
        public static FileMap Open(string name)
        {
            // Opens an existing mapping by name only; it fails when no process currently holds
            // that name open.
            return new FileMap(name, NativeMethods.OpenFileMapping(0xF001F, true, name), 0);
        }

        /// <summary>
        /// Close
        /// </summary>
        public void Close()
        {
            // The view is unmapped. A map from Open (size 0) also closes its handle; one from
            // Create keeps it open, which keeps the named object alive for later Open calls.
            if (m_View != IntPtr.Zero)
                NativeMethods.UnmapViewOfFile(m_View);
            if (m_Size == 0)
                NativeMethods.CloseHandle(m_Map);
        }

        /// <summary>
        /// Write byte
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="val">Value</param>
        public void WriteByte(int offset, byte val)
        {
            // No bounds check: offset plus length must stay inside the mapped view, or the write
            // faults.
            Marshal.WriteByte(m_View, offset, val);
        }

        /// <summary>
        /// Write a sequence of bytes
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="data">Data</param>
        public void WriteBytes(int offset, params byte[] data)
        {
            // Writes one byte at a time, so a concurrent reader can observe a partially written
            // field.
            for (int i = 0; i < data.Length; i++)
                WriteByte(offset + i, data[i]);
        }

        /// <summary>
        /// File map name
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// File map size
        /// </summary>
        public int Size
        {
            get { return m_Size; }
        }

        private class NativeMethods
        {
            /// <summary>
            /// Values for the protection argument of CreateFileMapping; only ReadWrite is used
            /// here.
            /// </summary>
            [Flags]
            internal enum PageProtection : uint
            {
                NoAccess = 0x01,
                Readonly = 0x02,
                ReadWrite = 0x04,
                WriteCopy = 0x08,
                Execute = 0x10,
                ExecuteRead = 0x20,
                ExecuteReadWrite = 0x40,
                ExecuteWriteCopy = 0x80,
                Guard = 0x100,
                NoCache = 0x200,
                WriteCombine = 0x400,
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool CloseHandle(IntPtr hObject);

            /// <summary>
            /// Get last error
            /// </summary>
            /// <returns>Last error</returns>
            [DllImport("kernel32.dll")]
            internal static extern uint GetLastError();

            /// <summary>
            /// Copies memory (RtlMoveMemory)
            /// </summary>
            /// <param name="Destination">Destination address</param>
            /// <param name="Source">Source</param>
            /// <param name="Length">Length</param>
            [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
            internal static extern void CopyMemory(IntPtr Destination, IntPtr Source, uint Length);

            /// <summary>
            /// Create file mapping
            /// </summary>
            /// <param name="hFile">File</param>
            /// <param name="lpFileMappingAttributes">Security Attributes</param>
            /// <param name="flProtect">Protect Options</param>
            /// <param name="dwMaximumSizeHigh">Size high</param>
            /// <param name="dwMaximumSizeLow">Size low</param>
            /// <param name="lpName">Name</param>
            /// <returns>File map handle</returns>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes,
                                                            PageProtection flProtect, uint dwMaximumSizeHigh,
                                                            uint dwMaximumSizeLow, string lpName);

            /// <summary>
            /// Returns a zero handle on failure; the FileMap constructor turns that into an
            /// exception.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern IntPtr OpenFileMapping(
                uint dwDesiredAccess,
                bool bInheritHandle,
                string lpName);


            /// <summary>
            /// Map view of file 
            /// </summary>
            /// <param name="hFileMappingObject"> A handle to a file mapping object</param>
            /// <param name="dwDesiredAccess">The type of access to a file mapping object, which determines the page protection of the pages</param>
            /// <param name="dwFileOffsetHigh">A high-order 32-bit of the file offset where mapping is to begin</param>
            /// <param name="dwFileOffsetLow">A low-order 32-bit of the file offset where mapping is to begin</param>
            /// <param name="dwNumberOfBytesToMap">The number of bytes of a file mapping to map to view</param>
            /// <returns>IntPtr to mapped view</returns>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, int dwNumberOfBytesToMap);


            /// <summary>
            /// Unmap view of file
            /// </summary>
            /// <param name="lpBaseAddress">A pointer to the base address of the mapped view of a file that is to be unmapped</param>
            /// <returns>True if function succeeded</returns>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool UnmapViewOfFile(
                IntPtr lpBaseAddress
                );
        }
    }
}
