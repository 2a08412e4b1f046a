/*
 * Scan tests against FakeDevices. Rows must show the IP, APPID, name, version and body code.
 * Selecting a row fills the IP box, Stop ends the repeated requests, and malformed or unknown
 * replies are left out.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static JALRATIX.Tests.FakeDevices;

namespace JALRATIX.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Cells are joined with | and the rows are sorted, because the order in which replies
        /// arrive varies.
        /// </summary>
        static string[] Rows(ListView list)
        {
            return list.Items.Cast<ListViewItem>()
                .Select(row => string.Join("|", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))
                .OrderBy(row => row).ToArray();
        }

        [Fact]
        public void ScanListsDevicesAndRowSelectsOne()
        {
            using (var devices = new FakeDevices(new[] { ScanReply(0x0450, 0x21, 1) }, new[] { ScanReply(0xF01B, 0x10, 2) }))
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                var list = ui.Find<ListView>("IAP_LVT");
                ui.Click("IAP_ScanDevice");
                Assert.Equal("Stop", ui.Find<Button>("IAP_ScanDevice").Text);
                Assert.True(Ui.PumpUntil(() => list.Items.Count == 2, 10000));
                // Version byte 0x21 shows as 2.1 and 0x10 as 1.0, one hex digit on each side of
                // the point.
                Assert.Equal(new[] { "127.0.0.1|0450|KNX IP接口|2.1|" + BodyCode(1), "127.0.0.2|F01B|通用IP网关|1.0|" + BodyCode(2) }, Rows(list));

                ListViewItem row = list.Items.Cast<ListViewItem>().Single(r => r.Text == "127.0.0.2");
                row.Selected = true;
                Assert.Equal("127.0.0.2", ui.Find<TextBox>("IPU_IPAddress").Text);

                ui.Click("IAP_ScanDevice");
                Assert.Equal("Start", ui.Find<Button>("IAP_ScanDevice").Text);
                // After Stop, no new scan request may reach the devices during 2500 ms of pumping.
                int scans = devices.Scans;
                Ui.Pump(2500);
                Assert.Equal(scans, devices.Scans);
            }
        }

        [Fact]
        public void ScanSkipsUnknownShortAndForeignReplies()
        {
            // Cut to 14 bytes, it ends before the low APPID byte.
            byte[] shortReply = ScanReply(0x0450, 0x10, 3).Take(14).ToArray();
            byte[] notAReply = ScanReply(0x0450, 0x10, 4);
            // Byte 1 is set to C3 as in a scan request, so it is not a reply.
            notAReply[1] = 0xC3;
            using (new FakeDevices(new[] { ScanReply(0x0450, 0x21, 1), ScanReply(0x1234, 0x10, 2), shortReply, notAReply }))
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                var list = ui.Find<ListView>("IAP_LVT");
                ui.Click("IAP_ScanDevice");
                Assert.True(Ui.PumpUntil(() => list.Items.Count > 0, 10000));
                // APPID 1234 has no known name and is skipped, as are the two malformed replies.
                Assert.Equal(new[] { "127.0.0.1|0450|KNX IP接口|2.1|" + BodyCode(1) }, Rows(list));
            }
        }
    }
}
