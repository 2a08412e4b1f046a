/*
 * End-to-end upgrade tests through the window. A generated firmware file is opened and a device is
 * found by scanning FakeDevices. IAP_Update must then report success with the exact bytes rebuilt,
 * or give the right message for no file, no device, an unreadable file, an error status and
 * silence. Scan and Open wrap the clicks each test repeats, and a CRC test pins the check routine
 * that FakeDevices also uses.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static JALRATIX.Tests.FakeDevices;

namespace JALRATIX.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Byte i is i*7 + i/256, truncated to a byte, so the blocks differ across 256-byte
        /// boundaries; byte 256 is 1793 &amp; 0xFF = 1.
        /// </summary>
        static string Firmware(string name, int length)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray());
            return path;
        }

        static void Open(Ui ui, string path)
        {
            ui.FileToOpen = path;
            ui.Click("button4");
        }

        /// <summary>Scans, waits for the rows (and the next round's replies), clicks the row of ip if given, and stops the scan.</summary>
        static ListView Scan(Ui ui, int rows, string ip = null)
        {
            var list = ui.Find<ListView>("IAP_LVT");
            ui.Click("IAP_ScanDevice");
            Assert.True(Ui.PumpUntil(() => list.Items.Count == rows, 10000));
            Ui.Pump(300);
            if (ip != null) Select(list, ip);
            ui.Click("IAP_ScanDevice");
            return list;
        }

        static void Select(ListView list, string ip)
        {
            list.Items.Cast<ListViewItem>().Single(row => row.Text == ip).Selected = true;
        }

        // An unlisted reply (APPID without a profile) comes first, so the row's index is not the reply's.
        // The file is opened before the row is clicked; the next one, after it.
        [Fact]
        public void UpdateSendsTheOpenedFileToTheSelectedDeviceWithItsProfile()
        {
            // 1200 bytes is 75 blocks of 16, so every byte goes out in data telegrams.
            string path = Firmware("firmware.bin", 1200);
            using (var devices = new FakeDevices(new[] { ScanReply(0x1234, 0x10, 1) }, new[] { ScanReply(0x0450, 0x21, 2) }))
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                Open(ui, path);
                Scan(ui, 1, "127.0.0.2");
                Assert.Equal(path, ui.Find<TextBox>("textBox3").Text);
                // Faddr shows the file's length in decimal.
                Assert.Equal("1200", ui.Find<TextBox>("Faddr").Text);

                ui.Click("IAP_Update");
                Assert.True(ui.WaitMessage("固件更新成功！", 20000), string.Join(", ", ui.Messages));
                Assert.Equal("UPDATE OK", ui.Find<Label>("label_ProgressMessage").Text);
                // No CRC or sequence fault was recorded, and the rebuilt image equals the file.
                Assert.Empty(devices.Faults);
                Assert.Equal(File.ReadAllBytes(path), devices.Image);
                Assert.Equal(new byte[] { 0x00, 0x49 }, devices.Start.Skip(9).Take(2));

                // A file that is not a multiple of 16 bytes has no data telegrams: it is not sent.
                Open(ui, Firmware("odd.bin", 1000));
                // Opening the odd file adds no message, so the list still holds only the success.
                Assert.Equal(new[] { "固件更新成功！" }, ui.Messages);
                ui.Click("IAP_Update");
                Assert.True(ui.WaitMessage("没有打开固件，无法下载！", 5000), string.Join(", ", ui.Messages));
            }
        }

        [Fact]
        public void Crc16GivesTheModbusCheckValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // The Modbus CRC of "123456789" is 0x4B37, which comes back low byte first as 37 4B.
            Assert.Equal(new byte[] { 0x37, 0x4B }, SerialPortUpgradeTool.CRC16.ConCRC(ref data, data.Length));
        }

        [Fact]
        public void UpdateRefusesWithoutFileOrDeviceAndOpenRefusesOversizedFile()
        {
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                ui.Click("IAP_Update");
                Assert.True(ui.WaitMessage("没有打开固件，无法下载！", 5000));

                Open(ui, Firmware("firmware.bin", 1200));
                ui.Click("IAP_Update");
                // With a file but no selected row, the tool refuses because no device is chosen.
                Assert.True(ui.WaitMessage("没有选择设备，无法升级固件", 5000));

                // A file that fails to read leaves nothing to send, not the file opened before it.
                Open(ui, Firmware("oversized.bin", 262144 + 16));
                Assert.Equal("Read error", ui.Messages.Last());
                ui.Click("IAP_Update");
                // The fourth message is the no-file refusal, so the rejected file also cleared the
                // file opened before it.
                Assert.True(Ui.PumpUntil(() => ui.Messages.Count == 4, 5000));
                Assert.Equal("没有打开固件，无法下载！", ui.Messages.Last());
            }
        }

        [Fact]
        public void UpdateStopsOnADeviceErrorAndOnASilentDevice()
        {
            using (var devices = new FakeDevices(new[] { ScanReply(0x0450, 0x21, 1) }, new[] { ScanReply(0x0450, 0x21, 2) }))
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                // Device 1 answers with status 2, which the tool reports as a telegram check
                // error; device 2 never answers.
                devices.Status[0] = 2;
                devices.Status[1] = null;
                Open(ui, Firmware("firmware.bin", 1200));
                // No row is selected here; each device is picked just before its own update.
                ListView list = Scan(ui, 2);

                Select(list, "127.0.0.1");
                ui.Click("IAP_Update");
                Assert.True(ui.WaitMessage("报文校验出错", 10000), string.Join(", ", ui.Messages));

                Select(list, "127.0.0.2");
                ui.Click("IAP_Update");
                Assert.True(ui.WaitMessage("远程设备没有应答，固件更新失败", 30000), string.Join(", ", ui.Messages));
                // After the timeout the button reads Update again.
                Assert.Equal("Update", ui.Find<Button>("IAP_Update").Text);
            }
        }
    }
}
