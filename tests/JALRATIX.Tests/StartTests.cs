/*
 * Checks the window right after it is built, with a profile file already next to the binaries: the
 * device list shows its five column headers and label4 reports the profiles as present. The file
 * is deleted afterwards even if an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JALRATIX.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowLoadsDeviceListAndSavedProfiles()
        {
            string profiles = AppDomain.CurrentDomain.BaseDirectory + "ipiapconfig.txt";
            File.WriteAllText(profiles, "0460#10#IP Panel#08001800#08001000#1d800#0801f000#0800#08000000#\n");
            try
            {
                using (var ui = new Ui(new IPUpgradeTool.IPUpgradeTool()))
                {
                    Assert.Equal(new[] { "IP 地址", "设备ID", "设备名称", "版本", "机身代码" },
                        ui.Find<ListView>("IAP_LVT").Columns.Cast<ColumnHeader>().Select(c => c.Text));
                    Assert.Equal("配置已存在", ui.Find<Label>("label4").Text);
                }
            }
            finally
            {
                File.Delete(profiles);
            }
        }
    }
}
