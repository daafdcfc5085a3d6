/*
 * Checks the overlay wrapper from outside. One test installs, updates and uninstalls the overlay
 * and reads the named blocks back as raw bytes. The other saves and reloads the settings file,
 * including the cases where loading must fail and leave the current settings untouched.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;

using OverlayWrapper;
using Xunit;

// The tests share Overlay's static settings and the named blocks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverlayMgr.Tests
{
    public class OverlayTests
    {
        /// <summary>
        /// Reads a named block as another process sees it
        /// </summary>
        internal static byte[] Block(string name)
        {
            // Reads the block's backing file under /dev/shm, so the bytes come from the shared
            // memory itself rather than from Overlay.
            return File.ReadAllBytes("/dev/shm/" + name);
        }

        [Fact]
        public void InstallUpdateOSDAndUninstallWriteTheNamedBlocks()
        {
            Overlay.Data.Position = Overlay.ePosition.BottomLeft;
            Overlay.Data.Items = Overlay.eItems.GPUClock | Overlay.eItems.CustomString;
            Overlay.Data.ShowFPS = false;
            using (Form form = new Form())
            {
                Overlay.Install(form);
            }
            byte[] osd = Block("ATITRAY_OSDM");
            // Fixed offsets of the block are compared with the position, items and FPS switch set
            // above.
            Assert.Equal(3, BitConverter.ToInt32(osd, 4));
            Assert.Equal(1025, BitConverter.ToInt32(osd, 12));
            Assert.Equal(1, osd[64]);
            Assert.True(Overlay.Hooked);

            Overlay.Data.CustomString = "a\nb\u00e9" + new string('x', 300);
            Overlay.Data.GPUClock = 850;
            Overlay.Data.Fan = -5;
            Overlay.UpdateOSD();
            // The expected text shows the newline dropped and the accented letter written as a
            // question mark. The rest is cut so that 254 characters and a terminating zero fill
            // the 255 bytes.
            Assert.Equal("ab?" + new string('x', 251) + "\0", Encoding.ASCII.GetString(Block("ATITRAY_OSDM"), 96, 255));
            byte[] smem = Block("ATITRAY_SMEM");
            Assert.Equal(850, BitConverter.ToInt32(smem, 0));
            Assert.Equal(-5, BitConverter.ToInt32(smem, 28));

            Overlay.Uninstall();
            Assert.False(Overlay.Hooked);
            // Opening a name that no one created throws instead of creating the block.
            Assert.Throws<ArgumentException>(() => FileMap.Open("ATITRAY_NOBODY"));

            FileMap cbt = FileMap.Create("ATITRAY_CBT", 512);
            Assert.Equal("ATITRAY_CBT", cbt.Name);
            Assert.Equal(512, cbt.Size);
            cbt.Close();
        }

        [Fact]
        public void LoadDataRestoresSavedSettingsAndRefusesMissingOrForeignFiles()
        {
            string file = Path.GetTempFileName();
            Overlay.Data.Position = Overlay.ePosition.TopRight;
            Overlay.Data.CustomString = "saved";
            Overlay.SaveData(file);
            Overlay.Data.CustomString = "changed";
            Assert.True(Overlay.LoadData(file));
            Assert.Equal("saved", Overlay.Data.CustomString);
            Assert.Equal(Overlay.ePosition.TopRight, Overlay.Data.Position);

            Assert.False(Overlay.LoadData(file + ".missing"));
            Assert.Equal("saved", Overlay.Data.CustomString);

            using (FileStream fs = File.Create(file))
            {
                // Writes a valid BinaryFormatter stream of another type, so LoadData reads an
                // object that is not settings.
                new BinaryFormatter().Serialize(fs, new Version(1, 2));
            }
            Assert.Throws<SerializationException>(() => Overlay.LoadData(file));
            // LoadData throws here, and the settings loaded earlier must survive the failed load.
            Assert.Equal("saved", Overlay.Data.CustomString);
            File.Delete(file);
        }
    }
}
