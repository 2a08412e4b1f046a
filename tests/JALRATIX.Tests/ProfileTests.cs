/*
 * Checks how profiles are fetched over HTTP. With no server the tool reports one message and saves
 * nothing. With a local HttpListener it saves the served text verbatim next to the binaries, sets
 * label4, and then names scanned devices from the profiles it downloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static JALRATIX.Tests.FakeDevices;

namespace JALRATIX.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void MoreProfilesAreDownloadedSavedAndNameScannedDevices()
        {
            string saved = AppDomain.CurrentDomain.BaseDirectory + "ipiapconfig.txt";
            // the malformed middle line is skipped, and the profile after it still loads
            string served = "0460#21#KNX IP Router#0800b800#0800b000#19000#08024800#0800#08000000#\n"
                + "0470#10#Broken#0800b800#\n"
                + "F01C#10#IP Gateway Pro#08001800#08001000#1d800#0801f000#0800#08000000#\n";
            // No server answers yet: the tool shows the error, saves nothing and stays open.
            using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
            {
                ui.Click("Btn_GetMoreIPConfig");
                Assert.Single(ui.Messages);
                Assert.False(File.Exists(saved));
                Assert.NotEqual("配置已更新", ui.Find<Label>("label4").Text);
            }
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:38671/app/");
                server.Start();
                // BeginGetContext answers only the first request, so the test expects a single
                // fetch per click.
                server.BeginGetContext(result =>
                {
                    HttpListenerResponse response = server.EndGetContext(result).Response;
                    byte[] body = Encoding.UTF8.GetBytes(served);
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }, null);
                try
                {
                    // The two APPIDs match the first and last served lines, which shows that the
                    // line after the malformed one still loads.
                    using (new FakeDevices(new[] { ScanReply(0x0460, 0x21, 1) }, new[] { ScanReply(0xF01C, 0x12, 2) }))
                    using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
                    {
                        ui.Click("Btn_GetMoreIPConfig");
                        Assert.Equal("更多设备配置获取成功，并保存在ipiapconfig.txt中", ui.Messages.Single());
                        Assert.Equal(served, File.ReadAllText(saved));
                        Assert.Equal("配置已更新", ui.Find<Label>("label4").Text);

                        var list = ui.Find<ListView>("IAP_LVT");
                        ui.Click("IAP_ScanDevice");
                        Assert.True(Ui.PumpUntil(() => list.Items.Count == 2, 10000));
                        Assert.Equal(new[] { "KNX IP Router", "IP Gateway Pro" },
                            list.Items.Cast<ListViewItem>().OrderBy(row => row.Text).Select(row => row.SubItems[2].Text));
                    }
                }
                finally
                {
                    // The saved file is removed so later runs start with no profiles.
                    File.Delete(saved);
                }
            }
        }
    }
}
