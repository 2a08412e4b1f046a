/*
 * Finds devices on the local network over UDP and sends a binary firmware image to the one the
 * user picks. Scanning sends a request to the configured scan address every two seconds from
 * IAP_Scan_Timer. A background receive callback collects the replies into DeviceData, and the list
 * view is rebuilt from them; picking a row sets the target IP and the DeviceInfo index whose flash
 * layout shapes the telegrams. Loading a .Bin file fills ReadBinBuf, and MakeTelegram turns it
 * into a request row, 512-byte data rows and a finish row in IAPDownBuf. The 10 ms
 * IAP_Process_Timer runs the download state machine, sending one row at a time and moving on only
 * when the callback hands over a matching acknowledgement.
 */
#region Using Directives
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
#endregion

namespace JALRATIX.IPUpgradeTool
{
    #region Form1 class

    public class IPUpgradeTool : System.Windows.Forms.Form
    {
        #region Variable Definition
        private bool IsUpgrading = false;
        private bool transferInProgress = false;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.Button IAP_Update;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Panel panel_Progress;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label label_ProgressBar;
        private System.Windows.Forms.Label label_ProgressMessage;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Timer Dev_Ack;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox Faddr;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox IPU_IPAddress;
        private System.Windows.Forms.Button IAP_ScanDevice;
        private System.Windows.Forms.Timer IAP_Scan_Timer;
        private System.Windows.Forms.ListView IAP_LVT;
        private System.Windows.Forms.Timer IAP_TimerOut;
        private System.Windows.Forms.Timer IAP_Process_Timer;
        private System.Windows.Forms.Button Btn_GetMoreIPConfig;
        private System.Windows.Forms.Label label4;
        private System.ComponentModel.IContainer components = null;

        private IntPtr deviceNotificationHandle;
        private bool exclusiveAccess;
        private System.IO.FileStream fileStreamDeviceData;
        private Microsoft.Win32.SafeHandles.SafeFileHandle hidHandle;
        private string hidUsage;
        private bool myDeviceDetected;
        private string myDevicePathName;
        private static System.Timers.Timer tmrReadTimeout;
        private static System.Timers.Timer tmrContinuousDataCollect;
        public int ShowMode;
        private int Usb_Trs_Mode;
        private int abc;
        private string strFileName;
        private int UsbState;
        /// <summary>
        /// Device table searched by IAP_GetDeviceInfo. Slots 0-3 are built in, later slots come
        /// from ipiapconfig.txt, and unfilled slots stay zeroed.
        /// </summary>
        private IAPCFG[] DeviceInfo;
        /// <summary>
        /// Raw scan replies from the current two-second window. The receive callback fills them,
        /// IAP_Scan_Timer_Tick drains them, and DeviceCnt counts them up to a cap of 100.
        /// </summary>
        private SCANDATA[] DeviceData;
        private int DeviceCnt;
        /// <summary>
        /// Set after a download row is sent and cleared when its acknowledgement is consumed or the
        /// download ends. While set, the Update button is ignored; while clear,
        /// IAP_ProcessDownloadResp discards incoming replies.
        /// </summary>
        private bool IAP_BusyFlag;
        private string OpenPath;
        /// <summary>
        /// Byte length of the loaded image. It is zero after a failed read, which
        /// IAP_Process_DownFW treats as no firmware.
        /// </summary>
        private long ReadBinLen;
        private uint StartPage;
        private uint StartAddress;
        /// <summary>
        /// Number of queued scan commands still to send; IAP_SendData sends one and decrements it.
        /// </summary>
        private uint IAP_PC2BUS_CNT;
        private uint IAP_PC2BUS_Pointer;

        #region External variable definition
        private GenericHid.Debugging MyDebugging = new GenericHid.Debugging();
        private GenericHid.DeviceManagement MyDeviceManagement = new GenericHid.DeviceManagement();
        private GenericHid.Hid MyHid = new GenericHid.Hid();
        private byte[] GlobleCmd = new byte[5];
        private byte[] TestDownLoadBuf = new byte[64];
        public int ModifyFlag = 0;
        #endregion

        private const string formName = "K-BUS USB Upgrade Tool---";
        private const int USB_IO_TRS = 0;
        private const int USB_IO_CT_TRS = 1;
        private const int USB_FT_TRS = 2;
        private const int USB_BUSY = 1;
        private const int USB_IDLE = 0;
        private const byte CMD_START_LEARN = 5;
        private const byte CMD_TST_CMD = 6;
        private const byte CMD_TST_CMD_DN = 7;
        private const byte CMD_READ_DATA = 2;
        private const byte CMD_QUERY_STATE = 3;
        private const byte CMD_STOP_LEARN = 0x85;
        private const byte DATA_NO_LEARN = 0xF0;
        private const byte DATA_IN_LEARN = 0xF1;
        private const byte DATA_READY = 0xF2;
        private const byte DATA_IDLE = 0xFE;
        private const string key_hex_file = "hex_file";
        private const string key_dat_file1 = "dat_file1";
        private const string key_dat_file2 = "dat_file2";

        public struct HexValue
        {
            public int Addr;
            public byte Len;
            public byte Type;
            public byte[] Code;
        };

        public HexValue[] HexCode = new HexValue[8192];
        private Microsoft.Win32.RegistryKey app_RootKey = null;
        private string last_hex_flnm = "";
        private string hex_flnm = "";
        private byte[] hex_bytes = null;
        private byte[] InputBuf = null;
        private byte[] OutputBuf = null;
        /// <summary>
        /// Holds the whole image, so 262144 bytes is the largest file button4_Click can load. A
        /// longer file overruns this array inside the read loop and ends in the Read error branch.
        /// </summary>
        private byte[] ReadBinBuf = new byte[262144];
        /// <summary>
        /// One row per telegram, built by MakeTelegram. Each row has the two header bytes, a
        /// big-endian length in bytes 4-5, an opcode in byte 6 and the body; bytes 2-3 get the
        /// sequence number only when the row is sent. The largest row is 525 bytes, so 544 columns
        /// are enough.
        /// </summary>
        private byte[,] IAPDownBuf = new byte[1024, 544];
        /// <summary>
        /// 1 when MakeTelegram built data rows, 0 when the image length was not a multiple of 16.
        /// </summary>
        private int DataStatus = 0;
        /// <summary>
        /// Number of valid rows in IAPDownBuf; the download is complete when IAP_TelegramPos
        /// reaches this value.
        /// </summary>
        private uint TelegramCount = 0;
        private uint DownPosition = 0;
        #endregion

        #region thread of read upgrade file

        /// <summary>
        /// TELEGRAM_ERROR_NONE and IAP_STATUS_BUSY also serve as states 0 and 2 of
        /// IAP_TelegramStatus.
        /// </summary>
        private const byte TELEGRAM_ERROR_NONE = 0;
        private const byte TELEGRAM_ERROR_OPER = 1;
        private const byte TELEGRAM_ERROR_CRC = 2;
        private const int IAP_STATUS_IDLE = 0;
        private const int IAP_STATUS_SCAN = 1;
        private const int IAP_STATUS_BUSY = 2;

        #endregion
        #region PC 对核心设备的通讯
        /// <summary>
        /// Pending scan command bytes. IAP_PC2BUS_CmdCnt holds their length and is zeroed once they
        /// are sent.
        /// </summary>
        private byte[] IAP_PC2BUS_Cmd = new byte[544];
        private int IAP_PC2BUS_CmdCnt = 0;
        private byte[,] IAP_PC2BUS_Data = new byte[512, 544];
        private int[] IAP_PC2BUS_DataCnt = new int[512];
        private int IAP_PC2BUS_TelegramCnt = 0;
        #endregion

        #region Devive Info
        private bool scanflag = false;
        private int IAP_SequenceID = 0;
        private int IAP_DeviceCNT = 0;
        /// <summary>
        /// Last non-scan reply handed over by the receive callback, with DevInDataFlag marking it
        /// as unread. Only the latest reply is kept, so if two arrive between timer ticks only the
        /// second is seen.
        /// </summary>
        private byte[] DevInData = new byte[1024];
        /// <summary>
        /// One socket shared by scanning and downloading. Each phase closes it and creates a new
        /// one, which also ends the receive chain on the old socket.
        /// </summary>
        private System.Net.Sockets.UdpClient myUdpClient;
        private System.Net.IPAddress remoteIP;
        /// <summary>
        /// Scan endpoint; IAP_SendData always sends here, while download rows go to IAP_IEP.
        /// </summary>
        private System.Net.IPEndPoint iep;
        private bool IAP_Connect_Status;
        private System.Net.IPEndPoint AnyIEP;
        /// <summary>
        /// IAP_STATUS_SCAN while scanning and IAP_STATUS_IDLE when stopped; the download uses
        /// IAP_TelegramStatus instead.
        /// </summary>
        private int IAP_Status;

        /// <summary>
        /// 连接编号
        /// </summary>
        public int ConnectOPCode;
        public uint UDPRecvCnt;
        public int Dev_Ack_Count;
        public bool Dev_Ack_Data;
        private ListViewItem TmpLV;
        private bool DevInDataFlag;

        #endregion
        #region 与IP设备的通讯
        /// <summary>
        /// Index of the next IAPDownBuf row to send. It advances right after a send, so a retry
        /// resends IAP_TelegramBuf rather than reading the row at this index.
        /// </summary>
        private int IAP_TelegramPos;
        private int IAP_TelegramLength;
        private int IAP_TelegramRetryCNT;
        /// <summary>
        /// Download state: 0 idle, 1 start requested by the Update button, 2 send the next row, 3
        /// wait for an acknowledgement.
        /// </summary>
        private int IAP_TelegramStatus;
        /// <summary>
        /// Target endpoint, built from the IP text box when a download starts.
        /// </summary>
        private System.Net.IPEndPoint IAP_IEP;
        private bool IAP_StartFlag;
        /// <summary>
        /// Number of 10 ms process-timer ticks to wait for an acknowledgement: 200 for the first
        /// row, 15 for each later one.
        /// </summary>
        private int IAP_TimeOut;
        private int IAP_TimeCount;
        /// <summary>
        /// DeviceInfo index of the selected device, set from the list selection; it is 0 until a
        /// row is picked.
        /// </summary>
        private int IAP_DeviceIndex;
        /// <summary>
        /// Sequence number written into bytes 2-3 of each sent row and expected back in the reply.
        /// It runs from 1 to 10001 and then starts again at 1.
        /// </summary>
        private int IAP_TelegramSequenceID = 0;
        /// <summary>
        /// Outgoing copy of the current row plus two CRC bytes, left untouched so every retry sends
        /// exactly the same bytes.
        /// </summary>
        private byte[] IAP_TelegramBuf = new byte[544];
        #endregion
        /// <summary>
        /// Next free DeviceInfo slot while the config file is read. It is reset to 4 so the four
        /// built-in entries are kept.
        /// </summary>
        int DefaultDevCnt = 4;

        private delegate void GetString(string i);
        private delegate void GetValue(object value);
        private delegate void GetValue1(object value, object value1);
        private delegate void SetString(string i);

        #region HIDIAP
        public IPUpgradeTool()
        {
            this.InitializeComponent();

            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
        }
        #region 窗体加载与关闭
        #region can not when the device has plugged in
        /// <summary>
        /// Stops device notifications when the form closes; any failure is shown and then rethrown.
        /// </summary>
        private void frmMain_Closed(System.Object eventSender, System.EventArgs eventArgs)
        {
            try
            {
                // Perform tasks that should be done before the application closes:
                Shutdown();
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        #endregion

        private void frmMain_Load(System.Object eventSender, System.EventArgs eventArgs)
        {
            try
            {
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        #endregion

        #region Display
        /// <summary>
        /// Chooses the USB transfer mode from the Windows version: USB_IO_CT_TRS on XP or later,
        /// otherwise USB_IO_TRS.
        /// </summary>
        private void InitializeDisplay()
        {
            try
            {
                short i;
                string TempString;
                i = 0;
                while (!(i > 255))
                {
                    TempString = String.Format("{0:X2} ", i);
                    i++;
                }
                // USBIO driver
                if (MyHid.IsWindowsXpOrLater() == true)
                {
                    Usb_Trs_Mode = USB_IO_CT_TRS;
                }
                else
                {
                    Usb_Trs_Mode = USB_IO_TRS;

                }
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        private delegate void MarshalToForm(string action, string textToAdd);

        private void MyMarshalToForm(string action, string textToDisplay)
        {

            object[] ParametersToUse = new object[2];
            MarshalToForm MarshalData = null;
            ParametersToUse[0] = action;
            ParametersToUse[1] = textToDisplay;

            this.Invoke(MarshalData, ParametersToUse);
        }
        #endregion
        #region start and close timing: device can not work remedied method
        /// <summary>
        /// Unregisters device notifications through MyDeviceManagement; errors are shown and
        /// rethrown.
        /// </summary>
        private void Shutdown()
        {
            // Perform tasks that should be done before the application closes.

            try
            {
                // Stop receiving notifications about insertion and removal of USB devices:
                MyDeviceManagement.StopReceivingDeviceNotifications(deviceNotificationHandle);
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        /// <summary>
        /// Creates a new Hid helper and runs InitializeDisplay. IPUpgradeTool_Load calls it before
        /// the list view and device table are set up.
        /// </summary>
        private void Startup()
        {

            try
            {
                MyHid = new GenericHid.Hid();
                InitializeDisplay();
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        #endregion

        #region Exception
        /// <summary>
        /// Shows the exception message in a modal box and also writes it to the debug output. The
        /// caption is always Unexpected Exception, whatever moduleName is.
        /// </summary>
        internal static void DisplayException(string moduleName, Exception e)
        {
            // Display information about an exception in the message box.

            string Message = e.Message;
            string Caption;
            MessageBoxButtons MyMessageBoxButtons = MessageBoxButtons.OK;

            Caption = "Unexpected Exception";

            System.Windows.Forms.MessageBox.Show(Message, Caption, MyMessageBoxButtons);
            // Also display the test results to the immediate window.
            // Allows copying the message to the clipboard.

            System.Diagnostics.Debug.Write(Message);
        }
        #endregion

        #region allow devices plugged in or pull out 
        /// <summary>
        /// Passes every window message to the base form; an exception is shown and then rethrown.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                base.WndProc(ref m);
            }
            catch (Exception ex)
            {
                // Display a message and close the form.
                DisplayException(this.Name, ex);
                throw;
            }
        }
        #endregion

        #endregion

        #region HIDIAP
        #region Click Event
        /// <summary>
        /// InitIPIAPConfig runs last, so the device table is complete before any scan reply is
        /// looked up. The designer starts IAP_TimerOut enabled and it is stopped here.
        /// IAP_Process_Timer stays enabled and polls from now on, idling while IAP_TelegramStatus
        /// is 0.
        /// </summary>
        private void IPUpgradeTool_Load(System.Object sender, System.EventArgs e)
        {
            this.Startup();
            this.Init_IAPListView();
            this.IAP_TimerOut.Stop();
            InputBuf = new byte[256];
            OutputBuf = new byte[256];
            this.FormClosing +=
                new FormClosingEventHandler(this.IPUpgradeTool_FormClosing);
            InitIPIAPConfig();

        }
        /// <summary>
        /// Replaces the table with 100 zeroed slots and fills the four built-in layouts, dropping
        /// anything loaded before. Each entry gives the flash base, page size, application start
        /// and IAP start addresses that MakeTelegram encodes.
        /// </summary>
        private void Init_DeviceInfo()
        {
            DeviceInfo = new IAPCFG[100];
            DeviceInfo[0].APPID = 0x00C9;
            DeviceInfo[0].APPVer = 16;
            DeviceInfo[0].DeviceName = "房间控制器V2.0";
            DeviceInfo[0].AppStartAddress = 0x08001800;
            DeviceInfo[0].ParaAddress = 0x08001000;
            DeviceInfo[0].FlashSize = 0x1d800;
            DeviceInfo[0].IAPStartAddress = 0x0801f000;
            DeviceInfo[0].PageSize = 0x0800;
            DeviceInfo[0].BaseAddress = 0x08000000;
            // KManager
            DeviceInfo[1].APPID = 0x8100;
            DeviceInfo[1].APPVer = 16;
            DeviceInfo[1].DeviceName = "KManager";
            DeviceInfo[1].AppStartAddress = 0x08001800;
            DeviceInfo[1].ParaAddress = 0x08001000;
            DeviceInfo[1].FlashSize = 0x1d800;
            DeviceInfo[1].IAPStartAddress = 0x0801f000;
            DeviceInfo[1].PageSize = 0x0800;
            DeviceInfo[1].BaseAddress = 0x08000000;

            //---KNX IP 接口  
            DeviceInfo[2].APPID = 0x0450;  //1104
            DeviceInfo[2].APPVer = 32;
            DeviceInfo[2].DeviceName = "KNX IP接口";
            DeviceInfo[2].AppStartAddress = 0x0800b800;
            DeviceInfo[2].ParaAddress = 0x0800b000;
            DeviceInfo[2].FlashSize = 0x19000;
            DeviceInfo[2].IAPStartAddress = 0x08024800;
            DeviceInfo[2].PageSize = 0x0800;
            DeviceInfo[2].BaseAddress = 0x08000000;
            //---通用IP网关
            DeviceInfo[3].APPID = 0xF01B; //61467
            DeviceInfo[3].APPVer = 16;
            DeviceInfo[3].DeviceName = "通用IP网关";
            DeviceInfo[3].AppStartAddress = 0x08001800;
            DeviceInfo[3].ParaAddress = 0x08001000;
            DeviceInfo[3].FlashSize = 0x1d800;
            DeviceInfo[3].IAPStartAddress = 0x0801f000;
            DeviceInfo[3].PageSize = 0x0800;
            DeviceInfo[3].BaseAddress = 0x08000000;
        }
        /// <summary>
        /// Linear search for the first slot whose APPID matches. It returns 100, one past the last
        /// slot, when nothing matches, and callers treat any index of 100 or more as unknown.
        /// </summary>
        private int IAP_GetDeviceInfo(uint nAPPID)
        {
            for (int i = 0; i < DeviceInfo.Length; i++)
            {
                if (DeviceInfo[i].APPID == nAPPID) return (i);
            }
            return 100;
        }
        /// <summary>
        /// Sets up five detail columns. IAP_UpdateDeviceList fills them in the same order, and the
        /// selection handler reads the IP from the item text and the hex APPID from the second
        /// column.
        /// </summary>
        private void Init_IAPListView()
        {
            IAP_LVT.Columns.Clear();
            this.IAP_LVT.GridLines = true;
            this.IAP_LVT.FullRowSelect = true;
            this.IAP_LVT.View = System.Windows.Forms.View.Details;
            this.IAP_LVT.MultiSelect = false;
            this.IAP_LVT.Columns.Add("IP 地址", 100, System.Windows.Forms.HorizontalAlignment.Left);
            this.IAP_LVT.Columns.Add("设备ID", 60, System.Windows.Forms.HorizontalAlignment.Left);
            this.IAP_LVT.Columns.Add("设备名称", 160, System.Windows.Forms.HorizontalAlignment.Left);
            this.IAP_LVT.Columns.Add("版本", 60, System.Windows.Forms.HorizontalAlignment.Left);
            this.IAP_LVT.Columns.Add("机身代码", 160, System.Windows.Forms.HorizontalAlignment.Left);
            this.IAP_LVT.Scrollable = true;
        }
        private void button3_Click(object sender, EventArgs e)
        {
        }
        #endregion
        #region Form ReSet
        #region the sender in progressBar and sender of progress bar
        /// <summary>
        /// Marshals to the UI thread when needed. value1 is converted to bool: true shows the text
        /// in green, false in red.
        /// </summary>
        private void Set_ProgressMessage(object value, object value1)
        {
            if (this.label_ProgressMessage.InvokeRequired)
            {
                GetValue1 d = new GetValue1(Set_ProgressMessage);
                this.label_ProgressMessage.Invoke(d, new object[] { value, value1 });
            }
            else
            {
                this.label_ProgressMessage.Text = value.ToString();
                if (Convert.ToBoolean(value1) == true)
                {
                    this.label_ProgressMessage.ForeColor = Color.Green;
                }
                else
                {
                    this.label_ProgressMessage.ForeColor = Color.Red;
                }
                this.label_ProgressMessage.Update();
            }
        }

        /// <summary>
        /// Marshals to the UI thread when needed, then sets the bar. The value must lie between the
        /// bar's minimum and maximum, or ProgressBar throws.
        /// </summary>
        private void Set_ProgressBar(object value)
        {
            if (this.progressBar.InvokeRequired)
            {
                GetValue d = new GetValue(Set_ProgressBar);
                this.progressBar.Invoke(d, new object[] { value });
            }
            else
            {
                this.progressBar.Value = Convert.ToInt32(value);
                this.progressBar.Update();
            }
        }
        #endregion

        /// <summary>
        /// Only requests a start: setting IAP_TelegramStatus to 1 makes the next IAP_Process_Timer
        /// tick rebuild the rows and open the socket. The click is ignored while a row is waiting
        /// for its acknowledgement.
        /// </summary>
        private void IAP_Update_Click(object sender, EventArgs e)
        {
            //将下载控制开启.
            if (IAP_BusyFlag) return;
            IAP_TelegramStatus = 1;
            label_ProgressMessage.Text = "UPDATING";

        }
        /// <summary>
        /// Reads the chosen .Bin file byte by byte into ReadBinBuf, shows its length and builds the
        /// rows at once for the current device index. IAP_Process_DownFW rebuilds them when the
        /// download starts, so a device picked after loading still takes effect.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            string str, FileName;
            OpenFileDialog fileDialog = new OpenFileDialog();
            //设置打开路径
            if (OpenPath == "")//判断是否是第一次选择文件
                fileDialog.InitialDirectory = @"d:\";
            else
                fileDialog.InitialDirectory = OpenPath;

            //设置可打开的文件后缀
            fileDialog.Filter = "Bin file (*.Bin)|*.Bin";

            //筛选器索引
            fileDialog.FilterIndex = 1;

            //还原路径，控制当前文件夹为打开文件时的文件夹
            fileDialog.RestoreDirectory = true;

            fileDialog.Title = "Choose Image File";
            //判断是否选择了文件
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                str = fileDialog.FileName;
                OpenPath = str;//保存打开文件的路径
                FileName = System.IO.Path.GetFileName(str);
                textBox3.Text = str;
                System.IO.FileStream fileReadBin = null;
                try
                {
                    // Any exception while reading, including a file longer than ReadBinBuf, goes
                    // to the catch. The catch sets ReadBinLen to 0, so a later download is
                    // refused.
                    fileReadBin = new System.IO.FileStream(fileDialog.FileName, System.IO.FileMode.Open);
                    System.IO.BinaryReader readerBin = new System.IO.BinaryReader(fileReadBin);
                    //数据将写入到二进制文件中，读出所有文件数据取出来
                    ReadBinLen = readerBin.BaseStream.Length;//获取文件字节长度
                    readerBin.BaseStream.Position = 0;

                    for (long i = 0; i < ReadBinLen; i++)
                    {
                        ReadBinBuf[i] = readerBin.ReadByte();
                    }
                    Faddr.Text = ReadBinLen.ToString();
                    readerBin.Close();
                    fileReadBin.Close();
                    // Update is enabled even when MakeTelegram rejected a length that is not a
                    // multiple of 16; that case is refused when the download starts.
                    MakeTelegram();
                    //启动升级
                    IAP_Update.Enabled = true;
                    return;
                }
                catch
                {
                    if (fileReadBin != null) fileReadBin.Close();
                    ReadBinLen = 0;
                    System.Windows.Forms.MessageBox.Show("Read error");
                    return;
                }
            }


        }
        /// <summary>
        /// 做出升级报文序列
        /// </summary>
        private void MakeTelegram()
        {
            // Builds rows 0 to TelegramCount-1 of IAPDownBuf: a start request, the data rows and a
            // finish row, each starting with 0x0B 0xC3. Sequence bytes and CRC are added by
            // IAP_Process_DownFW as each row is sent. The layout comes from DeviceInfo at
            // IAP_DeviceIndex.
            TelegramCount = 0;
            //第0步请求升级
            IAPDownBuf[TelegramCount, 0] = 0x0B;
            IAPDownBuf[TelegramCount, 1] = 0xC3;
            IAPDownBuf[TelegramCount, 4] = 0;
            IAPDownBuf[TelegramCount, 5] = 14;
            // Request row: opcode 0xF1, total length 14, the start page in bytes 9-10 and the
            // 24-bit image length in bytes 11-13, all big-endian.
            IAPDownBuf[TelegramCount, 6] = 0xF1;
            IAPDownBuf[TelegramCount, 7] = 8;
            IAPDownBuf[TelegramCount, 8] = 0;
            // Example with the first built-in entry: (0x0801f000 - 0x08000000) / 0x800 = 0x1f000 /
            // 0x800 = 62, sent as 0x00 0x3E.
            StartPage = (DeviceInfo[IAP_DeviceIndex].IAPStartAddress - DeviceInfo[IAP_DeviceIndex].BaseAddress) / DeviceInfo[IAP_DeviceIndex].PageSize;
            IAPDownBuf[TelegramCount, 9] = (byte)((StartPage >> 8) & 0xFF);
            IAPDownBuf[TelegramCount, 10] = (byte)(StartPage & 0xFF);
            IAPDownBuf[TelegramCount, 11] = (byte)((ReadBinLen & 0xFF0000) >> 16);
            IAPDownBuf[TelegramCount, 12] = (byte)((ReadBinLen & 0xFF00) >> 8);
            IAPDownBuf[TelegramCount, 13] = (byte)(ReadBinLen & 0xFF);
            TelegramCount = 1;
            //第1部分数据传输，
            if (ReadBinLen % 16 != 0)
            {
                // An image whose length is not a multiple of 16 leaves only the request row and
                // DataStatus 0, and IAP_Process_DownFW then refuses the download.
                DataStatus = 0;
                return;
            }
            DataStatus = 1;
            //数据被转换为数据包阶段
            uint FrameData = 512;
            uint TelegramSum;
            //数据计数，转换文件为报文
            if (ReadBinLen % FrameData == 0)
            {
                // Rounds up to whole 512-byte frames. Example: 1040 bytes gives 2 full frames plus
                // a remainder, so 3 data rows of 512, 512 and 16 bytes, and TelegramCount ends at
                // 5 once the request and finish rows are counted.
                TelegramSum = (uint)(ReadBinLen / FrameData);
            }
            else
            {
                TelegramSum = (uint)(ReadBinLen / FrameData) + 1;
            }
            for (uint i = 0; i < TelegramSum; i++)
            {
                IAPDownBuf[TelegramCount, 0] = 0x0B;
                IAPDownBuf[TelegramCount, 1] = 0xC3;
                IAPDownBuf[TelegramCount, 6] = 0x02;
                long BuferOffset = i * FrameData;//512是每次下载的报文长度
                long UpBuferOffset = (i + 1) * FrameData;
                uint CurrentPos;

                // Only the last frame can be shorter than 512 bytes.
                if (UpBuferOffset < ReadBinLen)
                    CurrentPos = FrameData;
                else
                    CurrentPos = (uint)(ReadBinLen - BuferOffset);

                // A data row has opcode 0x02, its total length (payload plus 13 header bytes) in
                // bytes 4-5, the payload's 24-bit offset in the image in bytes 9-11, zero in byte
                // 12 and the payload from byte 13. In the 1040-byte example the last row has
                // length 29 and offset 1024, written as 0x00 0x04 0x00.
                IAPDownBuf[TelegramCount, 4] = (byte)((CurrentPos + 13) / 256);
                IAPDownBuf[TelegramCount, 5] = (byte)((CurrentPos + 13) % 256);

                IAPDownBuf[TelegramCount, 9] = (byte)((BuferOffset & 0xFF0000) >> 16);
                IAPDownBuf[TelegramCount, 10] = (byte)((BuferOffset & 0xFF00) >> 8);
                IAPDownBuf[TelegramCount, 11] = (byte)(BuferOffset & 0xFF);
                IAPDownBuf[TelegramCount, 12] = 0;
                for (uint j = 0; j < CurrentPos; j++)
                    IAPDownBuf[TelegramCount, j + 13] = ReadBinBuf[BuferOffset + j];
                TelegramCount++;
            }
            // 第2步 完成升级
            IAPDownBuf[TelegramCount, 0] = 0x0B;
            IAPDownBuf[TelegramCount, 1] = 0xC3;
            IAPDownBuf[TelegramCount, 4] = 0;
            IAPDownBuf[TelegramCount, 5] = 27;
            // Finish row: opcode 0xF2, length 27, then, all big-endian, the application start
            // address in bytes 7-10, the IAP start address in bytes 11-14, a zero, the 24-bit
            // image length in 16-18, the page size in 19-22, and four fixed bytes in 23-26.
            IAPDownBuf[TelegramCount, 6] = 0xF2;
            IAPDownBuf[TelegramCount, 7] = (byte)((DeviceInfo[IAP_DeviceIndex].AppStartAddress >> 24) & 0xFF);
            IAPDownBuf[TelegramCount, 8] = (byte)((DeviceInfo[IAP_DeviceIndex].AppStartAddress >> 16) & 0xFF);
            IAPDownBuf[TelegramCount, 9] = (byte)((DeviceInfo[IAP_DeviceIndex].AppStartAddress >> 8) & 0xFF);
            IAPDownBuf[TelegramCount, 10] = (byte)((DeviceInfo[IAP_DeviceIndex].AppStartAddress >> 0) & 0xFF);
            IAPDownBuf[TelegramCount, 11] = (byte)((DeviceInfo[IAP_DeviceIndex].IAPStartAddress >> 24) & 0xFF);
            IAPDownBuf[TelegramCount, 12] = (byte)((DeviceInfo[IAP_DeviceIndex].IAPStartAddress >> 16) & 0xFF);
            IAPDownBuf[TelegramCount, 13] = (byte)((DeviceInfo[IAP_DeviceIndex].IAPStartAddress >> 8) & 0xFF);
            IAPDownBuf[TelegramCount, 14] = (byte)((DeviceInfo[IAP_DeviceIndex].IAPStartAddress >> 0) & 0xFF);
            IAPDownBuf[TelegramCount, 15] = 0x00;
            IAPDownBuf[TelegramCount, 16] = (byte)((ReadBinLen & 0xFF0000) >> 16);
            IAPDownBuf[TelegramCount, 17] = (byte)((ReadBinLen & 0xFF00) >> 8);
            IAPDownBuf[TelegramCount, 18] = (byte)(ReadBinLen & 0xFF);
            IAPDownBuf[TelegramCount, 19] = (byte)((DeviceInfo[IAP_DeviceIndex].PageSize >> 24) & 0xFF);
            IAPDownBuf[TelegramCount, 20] = (byte)((DeviceInfo[IAP_DeviceIndex].PageSize >> 16) & 0xFF);
            IAPDownBuf[TelegramCount, 21] = (byte)((DeviceInfo[IAP_DeviceIndex].PageSize >> 8) & 0xFF);
            IAPDownBuf[TelegramCount, 22] = (byte)(DeviceInfo[IAP_DeviceIndex].PageSize & 0xFF);
            IAPDownBuf[TelegramCount, 23] = 0xAB;
            IAPDownBuf[TelegramCount, 24] = 0xCD;
            IAPDownBuf[TelegramCount, 25] = 0xEF;
            IAPDownBuf[TelegramCount, 26] = 0x01;
            // TelegramCount now includes the finish row, so the download ends when IAP_TelegramPos
            // reaches it.
            TelegramCount++;
        }

        private void Dev_Ack_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Toggles scanning. Starting replaces the socket, takes the scan address from the
        /// ScanAddress app setting or a built-in fallback, sends one request and arms the
        /// asynchronous receive; IAP_Scan_Timer repeats this every 2000 ms. Stopping only halts the
        /// timer and restores the buttons, and the socket stays open until a later scan or download
        /// replaces it.
        /// </summary>
        private void IAP_ScanDevice_Click(object sender, EventArgs e)
        {
            if (!scanflag)
            {
                try
                {
                    if (myUdpClient != null) myUdpClient.Close();
                    myUdpClient = new UdpClient();
                    // If the setting does not parse, TryParse leaves remoteIP null, and building
                    // the endpoint then throws into the catch below.
                    System.Net.IPAddress.TryParse(System.Configuration.ConfigurationManager.AppSettings["ScanAddress"] ?? "224.0.23.12", out remoteIP);
                    iep = new System.Net.IPEndPoint(remoteIP, 3671);
                    IAP_Scan();
                    DeviceData = new SCANDATA[100];
                    DeviceCnt = 0;
                    //开始接收
                    IAP_UDPReceive();
                    IAP_Scan_Timer.Start();
                    IAP_ScanDevice.Text = "Stop";
                    IAP_Update.Enabled = false;
                    IAP_Status = IAP_STATUS_SCAN;
                    scanflag = true;
                }
                catch (Exception eT)
                {
                    myUdpClient.Close();
                    MessageBox.Show(eT.Message, "发送失败");
                    IAP_ScanDevice.Text = "Start";
                    IAP_Update.Enabled = true;
                    IAP_Status = IAP_STATUS_IDLE;
                    scanflag = false;
                }
            }
            else
            {
                IAP_Scan_Timer.Stop();
                IAP_ScanDevice.Text = "Start";
                IAP_Update.Enabled = true;
                IAP_Status = IAP_STATUS_IDLE;
                scanflag = false;

            }

        }
        /// <summary>
        /// Queues the 4-byte request 0x0B 0xC3 0xFF 0xFF as the single pending command and sends
        /// it. Scan replies carry 0xFF 0xFF back in bytes 2-3, which is how EndReceive tells them
        /// apart from download acknowledgements.
        /// </summary>
        private void IAP_Scan()
        {
            IAP_Status = IAP_STATUS_SCAN;
            byte[] myscan = new byte[] { 0x0B, 0xC3, 0xFF, 0xFF };
            for (uint i = 0; i < myscan.Length; i++) IAP_PC2BUS_Cmd[i] = myscan[i];
            IAP_PC2BUS_CmdCnt = myscan.Length;
            IAP_PC2BUS_CNT = 1;
            IAP_PC2BUS_Pointer = 0;

            IAP_SendData();
        }
        /// <summary>
        /// Sends the pending command only when IAP_PC2BUS_CNT is non-zero. It copies the command
        /// into a 128-byte frame and sends just its length, then starts Dev_Ack and resets its
        /// counter. It does nothing when there is no socket.
        /// </summary>
        private void IAP_SendData()
        {
            if (myUdpClient == null) return;
            int Len;
            byte[] MyData = new byte[128];
            if (IAP_PC2BUS_CNT != 0)
            {
                Len = IAP_PC2BUS_CmdCnt;
                IAP_PC2BUS_CmdCnt = 0;
                for (int i = 0; i < Len; i++) MyData[i] = IAP_PC2BUS_Cmd[i];
                myUdpClient.Send(MyData, Len, iep);
                Dev_Ack.Start();
                Dev_Ack_Count = 0;
                IAP_PC2BUS_Pointer++;
                IAP_PC2BUS_CNT--;
            }
        }
        /// <summary>
        /// Closes and forgets the socket and scan endpoint, and is called when the form is closing.
        /// Any failure is only reported in a message box.
        /// </summary>
        private void IAP_Disconnect()
        {
            try
            {
                if (myUdpClient == null) { return; }
                myUdpClient.Close();
                myUdpClient = null;
                iep = null;
                label_ProgressMessage.Text = "连接断开";
                IAP_Connect_Status = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Starts one asynchronous receive with EndReceive as the callback. EndReceive re-arms
        /// itself, so every call here starts another receive chain on the same socket.
        /// </summary>
        private void IAP_UDPReceive()
        {
            if (myUdpClient == null) return;
            UdpState s = new UdpState(myUdpClient, iep);

            AsyncCallback callback = new AsyncCallback(EndReceive);
            myUdpClient.BeginReceive(callback, s);

        }
        /// <summary>
        /// Runs on a thread-pool thread. It re-arms the receive before checking the packet so the
        /// next datagram is caught, then keeps only replies of at least 4 bytes starting 0x0B 0xC4.
        /// Bytes 2-3 equal to 0xFF 0xFF mark a scan reply, stored with the sender's endpoint;
        /// anything else goes to IAP_DevDataIn for the timer. Any exception, including the one
        /// after the socket is closed, is swallowed and ends this chain.
        /// </summary>
        private void EndReceive(IAsyncResult ar)
        {
            try
            {
                UdpState s = ar.AsyncState as UdpState;
                if (s != null)
                {
                    UdpClient u = s.UdpClient;
                    IPEndPoint ip1 = s.IP;

                    // 获取收到的数据
                    byte[] response = u.EndReceive(ar, ref ip1);

                    u.BeginReceive(new AsyncCallback(EndReceive), s);

                    // Every datagram that arrives resets Dev_Ack_Count, whether it is valid or
                    // not.
                    Dev_Ack_Count = 0;
                    if (response == null || response.Length < 4) return;
                    if ((response[0] != 11) || (response[1] != 0xC4))
                    {
                        return;
                    }
                    //判断是否为扫描响应报文
                    if ((response[2] == 0xFF) && (response[3] == 0xFF))
                    {
                        IAP_ProcessScanSaveData(response, ip1);
                        return;
                    }
                    //下载过程中详细处理部分
                    IAP_DevDataIn(response);

                }
                return;
            }
            catch (Exception)
            {
                return;
            }


        }
        # region 存储扫描到的数据
        /// <summary>
        /// Keeps at most 100 replies per window and drops any under 15 bytes, because the list
        /// needs the APPID in bytes 13-14. The reply array is stored by reference.
        /// </summary>
        private void IAP_ProcessScanSaveData(byte[] nInTelegram, System.Net.IPEndPoint nIP)
        {
            if (DeviceCnt > 99) return;
            if (nInTelegram == null || nInTelegram.Length < 15) return;
            DeviceData[DeviceCnt].DeviceData = nInTelegram;
            DeviceData[DeviceCnt].DeviceIP = nIP;
            DeviceCnt++;
        }
        #endregion

        #region 从IP处理数据更新设备列表
        /// <summary>
        /// Turns the collected replies into list rows, skipping short replies and any whose
        /// big-endian APPID in bytes 13-14 is not in DeviceInfo. The version comes from byte 12 as
        /// high and low nibble, so 0x21 shows as 2.1. The last column is the hex of bytes 15-26,
        /// filled only when the reply is exactly 27 bytes long. A device that answers twice in one
        /// window gets two rows.
        /// </summary>
        private void IAP_UpdateDeviceList()
        {
            uint DevID;
            string Ip;
            for (int i = 0; i < DeviceCnt; i++)
            {
                if (DeviceData[i].DeviceData == null || DeviceData[i].DeviceData.Length < 15) continue;
                //按APPID查找设备信息
                DevID = DeviceData[i].DeviceData[13];
                DevID <<= 8;
                DevID += DeviceData[i].DeviceData[14];
                int k = IAP_GetDeviceInfo(DevID);
                if (k >= 100) continue;
                Ip = DeviceData[i].DeviceIP.Address.ToString();


                TmpLV = new System.Windows.Forms.ListViewItem(Ip);
                TmpLV.SubItems.Add(DeviceInfo[k].APPID.ToString("X4"));
                if (k > 24)
                {
                    TmpLV.SubItems.Add("未知设备");
                    TmpLV.SubItems.Add("未知版本");
                }
                else
                {
                    TmpLV.SubItems.Add(DeviceInfo[k].DeviceName);
                    TmpLV.SubItems.Add(((DeviceData[i].DeviceData[12] & 0xF0) >> 4).ToString() + "." + (DeviceData[i].DeviceData[12] & 0xF).ToString());
                }
                //获得机身代码字符串
                byte[] rcd = new byte[12];
                string rcdstr = "";
                if (DeviceData[i].DeviceData.Length == 27)
                {
                    for (int j = 0; j < 12; j++)
                    {
                        rcd[j] = DeviceData[i].DeviceData[j + 15];
                        rcdstr += rcd[j].ToString("X2");
                    }
                }
                TmpLV.SubItems.Add(rcdstr);

                IAP_LVT.Items.Add(TmpLV);

            }

        }
        #endregion
        /// <summary>
        /// Adds one list row straight from a scan reply. It returns early for short replies,
        /// unknown APPIDs or an IP already in the list, and counts added rows in IAP_DeviceCNT.
        /// </summary>
        private void IAP_ProcessScan(byte[] nInTelegram, System.Net.IPEndPoint nIP)
        {
            string ip;
            if (nInTelegram == null || nInTelegram.Length < 15) return;
            //按APPID查找设备信息
            uint DevID = nInTelegram[13];
            DevID <<= 8;
            DevID += nInTelegram[14];
            int k = IAP_GetDeviceInfo(DevID);
            if (k >= DeviceInfo.Length) return;

            ip = nIP.Address.ToString();
            //去掉已经重复的地址
            for (int i = 0; i < IAP_LVT.Items.Count; i++)
            {
                if (ip == IAP_LVT.Items[i].Text) return;
            }
            TmpLV = new System.Windows.Forms.ListViewItem(ip);
            TmpLV.SubItems.Add(DeviceInfo[k].APPID.ToString("X4"));
            TmpLV.SubItems.Add(DeviceInfo[k].DeviceName);
            TmpLV.SubItems.Add(((nInTelegram[12] & 0xF0) >> 4).ToString() + "." + (nInTelegram[12] & 0xF).ToString());

            IAP_LVT.Items.Add(TmpLV);
            IAP_DeviceCNT++;
        }
        #region 数据包处理
        /// <summary>
        /// IAP输入数据处理
        /// </summary>
        /// <param name="nInTelegram"></param>
        private void IAP_DevDataIn(byte[] nInTelegram)
        {
            // Hands the reply to the timer thread. IAP_ProcessDownloadResp polls the flag, and a
            // newer reply overwrites one that has not been read yet.
            DevInData = nInTelegram;
            DevInDataFlag = true;
        }
        /// <summary>
        /// Consumes at most one reply per tick and turns it into a code for IAP_Process_Timer_Tick.
        /// It returns 1000 when nothing usable is waiting (no reply, under 8 bytes, or no row
        /// outstanding), 1 on a sequence mismatch in bytes 2-3, 2 for an unknown opcode in byte 6,
        /// and otherwise 10 plus the status in byte 7. A status byte of 0 therefore gives 10, the
        /// only success code.
        /// </summary>
        private int IAP_ProcessDownloadResp()
        {
            if (!DevInDataFlag) return (1000);
            DevInDataFlag = false;
            if (DevInData == null || DevInData.Length < 8) return (1000);
            if (!IAP_BusyFlag) return (1000);
            // Clearing the busy flag here means a second reply to the same row is ignored.
            IAP_BusyFlag = false;
            int iRe = 0;
            int t = DevInData[2]; t <<= 8; t += DevInData[3];
            if (IAP_TelegramSequenceID != t) { iRe = 1; }
            else
            {
                switch (DevInData[6])
                {
                    case 0xf1:
                        {
                            iRe = DevInData[7] + 10;
                            break;
                        }
                    case 0xf2:
                        {
                            iRe = DevInData[7] + 10;
                            break;
                        }
                    case 0x02:
                        {
                            iRe = DevInData[7] + 10;
                            break;
                        }
                    default:
                        iRe = 2;
                        break;
                }
            }
            return iRe;

        }
        #endregion

        #region  设备下载监视模块
        /// <summary>
        /// The download state machine, run on every 10 ms tick after the reply check. State 1
        /// validates the inputs and opens the socket. State 2 sends the row at IAP_TelegramPos, or
        /// finishes once every row is sent. State 3 counts ticks until the timeout and resends up
        /// to three times before giving up. A success code sets state 2 again before this runs, so
        /// the next row goes out in the same tick.
        /// </summary>
        private void IAP_Process_DownFW()
        {

            try
            {
                switch (IAP_TelegramStatus)
                {
                    case 1:     //开始下载
                        // Rebuilt here so the layout of the device selected now is used, whichever
                        // device was selected when the file was loaded.
                        MakeTelegram();
                        if (ReadBinLen == 0 || DataStatus == 0)
                        {
                            IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                            IAP_ScanDevice.Enabled = true;
                            IAP_Update.Text = "Update";
                            MessageBox.Show("没有打开固件，无法下载！");
                            return;
                        }
                        if (IPU_IPAddress.Text.Trim() == "")
                        {
                            IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                            MessageBox.Show("没有选择设备，无法升级固件");
                            return;
                        }
                        // State 2 sends the first row on the next tick.
                        IAP_TelegramStatus = IAP_STATUS_BUSY;
                        IAP_TelegramPos = 0;
                        IAP_StartFlag = true;
                        System.Net.IPAddress.TryParse(IPU_IPAddress.Text.Trim(), out remoteIP);
                        IAP_IEP = new System.Net.IPEndPoint(remoteIP, 3671);
                        if (myUdpClient != null) myUdpClient.Close();
                        myUdpClient = new System.Net.Sockets.UdpClient();
                        IAP_ScanDevice.Enabled = false;
                        IAP_TelegramSequenceID = 0;

                        IAP_Update.Text = "IAP Busy";
                        // The bar counts rows, and its value after each send stays between 1 and
                        // TelegramCount.
                        progressBar.Maximum = (int)TelegramCount;
                        break;
                    case IAP_STATUS_BUSY:     //正常下载中
                        if (TelegramCount == IAP_TelegramPos)
                        {
                            myUdpClient.Close();
                            IAP_ScanDevice.Enabled = true;
                            IAP_Update.Text = "Update";
                            IAP_BusyFlag = false;
                            label_ProgressMessage.Text = "UPDATE OK";
                            IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                            MessageBox.Show("固件更新成功！");
                            return;
                        }
                        else
                        {
                            IAP_TelegramLength = IAPDownBuf[IAP_TelegramPos, 4];
                            IAP_TelegramLength *= 256;
                            IAP_TelegramLength += IAPDownBuf[IAP_TelegramPos, 5];
                            if (IAP_StartFlag)
                            {
                                // Timeouts are counted in timer ticks: 200 ticks give the device
                                // nominally 2 s to answer the request row, and 15 ticks give about
                                // 150 ms for each later row.
                                IAP_TimeOut = 200;
                                IAP_StartFlag = false;
                            }
                            else
                                IAP_TimeOut = 15;
                            // Example: after 10001 the next number is 1; 0 only appears before the
                            // first send.
                            if (IAP_TelegramSequenceID > 10000) IAP_TelegramSequenceID = 1;
                            else IAP_TelegramSequenceID++;

                            IAPDownBuf[IAP_TelegramPos, 2] = (byte)(IAP_TelegramSequenceID >> 8);
                            IAPDownBuf[IAP_TelegramPos, 3] = (byte)(IAP_TelegramSequenceID);
                            for (int i = 0; i < IAP_TelegramLength; i++) IAP_TelegramBuf[i] = IAPDownBuf[IAP_TelegramPos, i];
                            // The CRC covers the row as built, including the sequence bytes. Its
                            // two bytes are appended in the order ConCRC returns them, and
                            // IAP_TelegramLength grows to include them.
                            byte[] m_CRC16 = JALRATIX.SerialPortUpgradeTool.CRC16.ConCRC(ref IAP_TelegramBuf, IAP_TelegramLength);
                            IAP_TelegramBuf[IAP_TelegramLength++] = m_CRC16[0];
                            IAP_TelegramBuf[IAP_TelegramLength++] = m_CRC16[1];
                            myUdpClient.Send(IAP_TelegramBuf, IAP_TelegramLength, IAP_IEP);
                            IAP_UDPReceive();   //开启数据接收功能
                            IAP_TelegramRetryCNT = 0;
                            // The position moves on before the reply arrives; a retry resends
                            // IAP_TelegramBuf, not the row at this position.
                            IAP_TelegramStatus = 3;
                            IAP_TelegramPos++;
                            IAP_BusyFlag = true;
                            progressBar.Value = IAP_TelegramPos;
                            IAP_TimeCount = 0;

                        }
                        break;
                    case 3:
                        IAP_TimeCount++;
                        // One tick per call. The state stays 3 until a reply changes it or the
                        // count reaches IAP_TimeOut.
                        if (IAP_TimeCount < IAP_TimeOut) return;
                        IAP_TimeCount = 0;

                        // Up to three resends after the first attempt, each with a full timeout,
                        // before the download is abandoned.
                        if (IAP_TelegramRetryCNT < 3)
                        {
                            IAP_TelegramRetryCNT++;
                            //重发  
                            myUdpClient.Send(IAP_TelegramBuf, IAP_TelegramLength, IAP_IEP);
                            IAP_UDPReceive();   //开启数据接收功能
                            //表示这个帧没有应答
                            IAP_TimerOut.Start();
                        }
                        //充分尝试后还是出错，失败返回
                        else
                        {
                            myUdpClient.Close();
                            IAP_ScanDevice.Enabled = true;
                            IAP_Update.Text = "Update";
                            IAP_StartFlag = false;
                            IAP_BusyFlag = false;
                            IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                            MessageBox.Show("远程设备没有应答，固件更新失败");
                        }
                        break;
                    // In state 0, every idle tick keeps the scan button enabled and resets the
                    // Update caption.
                    default:
                        IAP_ScanDevice.Enabled = true;
                        IAP_Update.Text = "Update";
                        break;

                }

            }
            catch (Exception eT)
            {
                // A send failure ends the download, returns to state 0 and shows the message.
                IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                IAP_ScanDevice.Enabled = true;
                IAP_Update.Text = "Update";
                MessageBox.Show(eT.Message, "发送失败");
                return;
            }

            return;
        }
        #endregion

        #region 扫描定时器
        /// <summary>
        /// Every 2000 ms while scanning, it shows the replies gathered since the last tick, clears
        /// the buffer, replaces the socket so the old receive chain ends, and sends a new request.
        /// The list therefore always shows one window of replies.
        /// </summary>
        private void IAP_Scan_Timer_Tick(object sender, EventArgs e)
        {
            if (scanflag)
            {
                IAP_LVT.Items.Clear();
                IAP_UpdateDeviceList();
                DeviceData = new SCANDATA[100];
                DeviceCnt = 0;
                myUdpClient.Close();
                myUdpClient = new System.Net.Sockets.UdpClient();
                System.Net.IPAddress.TryParse(System.Configuration.ConfigurationManager.AppSettings["ScanAddress"] ?? "224.0.23.12", out remoteIP);
                iep = new System.Net.IPEndPoint(remoteIP, 3671);
                IAP_Scan();
                //开始接收
                IAP_UDPReceive();
            }
            else
            {
                IAP_Scan_Timer.Stop();
                IAP_ScanDevice.Text = "Start";
                IAP_Update.Enabled = true;
                IAP_Status = IAP_STATUS_IDLE;
            }

        }
        #endregion

        /// <summary>
        /// Copies the chosen row's IP into the target box and looks up the device index from the
        /// hex APPID in the second column. MakeTelegram uses that index to pick the flash layout.
        /// </summary>
        private void IAP_LVT_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IAP_LVT.SelectedItems.Count == 0) return;
            IPU_IPAddress.Text = IAP_LVT.SelectedItems[0].Text;
            uint DevID = uint.Parse(IAP_LVT.SelectedItems[0].SubItems[1].Text, System.Globalization.NumberStyles.AllowHexSpecifier);
            IAP_DeviceIndex = IAP_GetDeviceInfo(DevID);
        }
        private void IAP_TimerOut_Tick(object sender, EventArgs e)
        {

        }
        #region 关闭窗口
        /// <summary>
        /// Closes the socket as the form closes; IPUpgradeTool_Load registers this handler.
        /// </summary>
        private void IPUpgradeTool_FormClosing(System.Object sender, System.EventArgs e)
        {
            IAP_Disconnect();
        }
        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        #endregion

        #region 设备监视定时器
        /// <summary>
        /// Runs every 10 ms: it first consumes any reply, then moves the state machine on. Code 10
        /// goes back to state 2, so the next row is sent in the same tick. Codes 1, 2 and 11-14
        /// show a message, return to state 0 and close the socket. Code 1000 and other codes only
        /// set str, which is not shown, so a waiting state runs on until it times out.
        /// </summary>
        private void IAP_Process_Timer_Tick(object sender, EventArgs e)
        {
            string str = "";
            bool StopFlag = false;
            switch (IAP_ProcessDownloadResp())
            {
                case 1:
                    str = "序列出错";
                    StopFlag = true;
                    break;
                case 2:
                    str = "操作码出错";
                    StopFlag = true;
                    break;
                case 10:
                    IAP_TelegramStatus = IAP_STATUS_BUSY;
                    break;
                case 11:
                    StopFlag = true;
                    str = "下载报文出错";
                    break;
                case 12:
                    StopFlag = true;
                    str = "报文校验出错";
                    break;
                case 13:
                    StopFlag = true;
                    str = "区域检查出错";
                    break;
                case 14:
                    StopFlag = true;
                    str = "写入固件出错";
                    break;
                case 1000:
                    str = "报文不对";
                    break;
                default:
                    str = "未知错误";
                    break;
            }
            if (StopFlag)
            {
                MessageBox.Show(str);
                IAP_BusyFlag = false;
                IAP_TelegramStatus = TELEGRAM_ERROR_NONE;
                IAP_ScanDevice.Enabled = true;
                IAP_Update.Text = "Update";
                myUdpClient.Close();
            }
            IAP_Process_DownFW();

        }
        #endregion



        private void Btn_GetMoreIPConfig_Click(object sender, EventArgs e)
        {
            //获得配置文件并且初始化
            try
            {
                // A failed download shows the error and returns before the table is reloaded, so
                // the current table stays as it is.
                GetIPIAPConfig();
            }
            catch (Exception eT)
            {
                MessageBox.Show(eT.Message);
                return;
            }
            MessageBox.Show("更多设备配置获取成功，并保存在ipiapconfig.txt中");
            InitIPIAPConfig();
            label4.Text = "配置已更新";

        }
        /// <summary>
        /// 从服务器上下载设备列表
        /// </summary>
        private void GetIPIAPConfig()
        {
            // Fetches the list from the IPConfigUrl app setting or a built-in fallback. The
            // response is copied in 10240-byte chunks into ipiapconfig.txt in the application
            // directory, replacing any older file.
            HttpWebRequest webRequest = WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["IPConfigUrl"] ?? "http://updates.example/app/ipconfig.txt") as HttpWebRequest;
            HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
            Stream ReceiveStream;
            ReceiveStream = webResponse.GetResponseStream();
            byte[] save = new byte[10240];
            Stream ConfigFile = new FileStream(System.AppDomain.CurrentDomain.BaseDirectory + "ipiapconfig.txt", FileMode.Create);
            int ReadLen = ReceiveStream.Read(save, 0, 10240);
            while (ReadLen > 0)
            {
                ConfigFile.Write(save, 0, ReadLen);
                ReadLen = ReceiveStream.Read(save, 0, save.Length);
            }
            ConfigFile.Close();
            ReceiveStream.Close();
        }
        /// <summary>
        /// 在工具盘根目录下查找配置文件
        /// 并初始化设备型号信息
        /// </summary>
        private void InitIPIAPConfig()
        {
            // Resets the table to the four built-in entries, then adds one entry per line of
            // ipiapconfig.txt from slot 4 on. A missing file leaves only the built-ins. A parse
            // error, or a 97th entry that would go past slot 99, throws; the catch stops reading,
            // keeps what was loaded and leaves label4 unchanged.
            Init_DeviceInfo();
            string str = "";
            StreamReader r = null;
            try
            {
                string path = System.AppDomain.CurrentDomain.BaseDirectory;
                path += "ipiapconfig.txt";
                if (!File.Exists(path))
                {
                    return;
                }
                // Read with the system default code page, so device names must be saved in that
                // encoding.
                r = new StreamReader(path, System.Text.Encoding.Default);
                DefaultDevCnt = 4;
                while ((str = r.ReadLine()) != null)
                {
                    string[] fields = str.Split('#');
                    // A line must split on '#' into exactly 10 fields. Fields 0 and 3-8 are hex
                    // numbers, field 1 is a hex byte, field 2 is the name, and field 9 is never
                    // read.
                    if (fields.Length != 10) continue;
                    IAPCFG devinfo;
                    devinfo.APPID = uint.Parse(fields[0], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.APPVer = byte.Parse(fields[1], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.DeviceName = fields[2];
                    devinfo.AppStartAddress = uint.Parse(fields[3], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.ParaAddress = uint.Parse(fields[4], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.FlashSize = uint.Parse(fields[5], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.IAPStartAddress = uint.Parse(fields[6], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.PageSize = uint.Parse(fields[7], System.Globalization.NumberStyles.AllowHexSpecifier);
                    devinfo.BaseAddress = uint.Parse(fields[8], System.Globalization.NumberStyles.AllowHexSpecifier);
                    // Entries are stored in file order, so IAP_GetDeviceInfo finds a built-in or
                    // earlier entry first when an APPID appears twice.
                    DeviceInfo[DefaultDevCnt] = devinfo;
                    DefaultDevCnt++;
                }
                label4.Text = "配置已存在";
                r.Close();
            }
            catch (Exception e)
            {
                if (r != null) r.Close();
                Console.WriteLine(e.ToString());
            }
        }
        #endregion
        #endregion



        #region Hid Code Generated By Visual Studio Automaticly
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // Disposing the designer container also disposes the four form timers created with it;
            // then the form itself is disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IPUpgradeTool));
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.IAP_Update = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.panel_Progress = new System.Windows.Forms.Panel();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.label_ProgressBar = new System.Windows.Forms.Label();
            this.label_ProgressMessage = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.Btn_GetMoreIPConfig = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.Faddr = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.Dev_Ack = new System.Windows.Forms.Timer(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.IPU_IPAddress = new System.Windows.Forms.TextBox();
            this.IAP_ScanDevice = new System.Windows.Forms.Button();
            this.IAP_Scan_Timer = new System.Windows.Forms.Timer(this.components);
            this.IAP_LVT = new System.Windows.Forms.ListView();
            this.IAP_TimerOut = new System.Windows.Forms.Timer(this.components);
            this.IAP_Process_Timer = new System.Windows.Forms.Timer(this.components);
            this.label4 = new System.Windows.Forms.Label();
            this.panel_Progress.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBox3
            // 
            this.textBox3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.textBox3, "textBox3");
            this.textBox3.Name = "textBox3";
            this.textBox3.ReadOnly = true;
            // 
            // IAP_Update
            // 
            resources.ApplyResources(this.IAP_Update, "IAP_Update");
            this.IAP_Update.Name = "IAP_Update";
            this.IAP_Update.UseVisualStyleBackColor = true;
            this.IAP_Update.Click += new System.EventHandler(this.IAP_Update_Click);
            // 
            // button4
            // 
            resources.ApplyResources(this.button4, "button4");
            this.button4.Name = "button4";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // panel_Progress
            // 
            this.panel_Progress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel_Progress.Controls.Add(this.progressBar);
            this.panel_Progress.Controls.Add(this.label_ProgressBar);
            this.panel_Progress.Controls.Add(this.label_ProgressMessage);
            resources.ApplyResources(this.panel_Progress, "panel_Progress");
            this.panel_Progress.Name = "panel_Progress";
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // label_ProgressBar
            // 
            resources.ApplyResources(this.label_ProgressBar, "label_ProgressBar");
            this.label_ProgressBar.Name = "label_ProgressBar";
            // 
            // label_ProgressMessage
            // 
            resources.ApplyResources(this.label_ProgressMessage, "label_ProgressMessage");
            this.label_ProgressMessage.BackColor = System.Drawing.Color.Transparent;
            this.label_ProgressMessage.ForeColor = System.Drawing.Color.Green;
            this.label_ProgressMessage.Name = "label_ProgressMessage";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.Btn_GetMoreIPConfig);
            this.groupBox1.Controls.Add(this.IAP_Update);
            this.groupBox1.Controls.Add(this.textBox3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.button4);
            this.groupBox1.Controls.Add(this.Faddr);
            this.groupBox1.Controls.Add(this.label3);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // Btn_GetMoreIPConfig
            // 
            resources.ApplyResources(this.Btn_GetMoreIPConfig, "Btn_GetMoreIPConfig");
            this.Btn_GetMoreIPConfig.Name = "Btn_GetMoreIPConfig";
            this.Btn_GetMoreIPConfig.UseVisualStyleBackColor = true;
            this.Btn_GetMoreIPConfig.Click += new System.EventHandler(this.Btn_GetMoreIPConfig_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // Faddr
            // 
            this.Faddr.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.Faddr, "Faddr");
            this.Faddr.Name = "Faddr";
            this.Faddr.ReadOnly = true;
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // Dev_Ack
            // 
            this.Dev_Ack.Tick += new System.EventHandler(this.Dev_Ack_Tick);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // IPU_IPAddress
            // 
            this.IPU_IPAddress.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.IPU_IPAddress, "IPU_IPAddress");
            this.IPU_IPAddress.Name = "IPU_IPAddress";
            this.IPU_IPAddress.ReadOnly = true;
            // 
            // IAP_ScanDevice
            // 
            resources.ApplyResources(this.IAP_ScanDevice, "IAP_ScanDevice");
            this.IAP_ScanDevice.Name = "IAP_ScanDevice";
            this.IAP_ScanDevice.UseVisualStyleBackColor = true;
            this.IAP_ScanDevice.Click += new System.EventHandler(this.IAP_ScanDevice_Click);
            // 
            // IAP_Scan_Timer
            // 
            this.IAP_Scan_Timer.Interval = 2000;
            this.IAP_Scan_Timer.Tick += new System.EventHandler(this.IAP_Scan_Timer_Tick);
            // 
            // IAP_LVT
            // 
            resources.ApplyResources(this.IAP_LVT, "IAP_LVT");
            this.IAP_LVT.Name = "IAP_LVT";
            this.IAP_LVT.UseCompatibleStateImageBehavior = false;
            this.IAP_LVT.SelectedIndexChanged += new System.EventHandler(this.IAP_LVT_SelectedIndexChanged);
            // 
            // IAP_TimerOut
            // 
            this.IAP_TimerOut.Enabled = true;
            this.IAP_TimerOut.Interval = 500;
            this.IAP_TimerOut.Tick += new System.EventHandler(this.IAP_TimerOut_Tick);
            // 
            // IAP_Process_Timer
            // 
            this.IAP_Process_Timer.Enabled = true;
            this.IAP_Process_Timer.Interval = 10;
            this.IAP_Process_Timer.Tick += new System.EventHandler(this.IAP_Process_Timer_Tick);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // IPUpgradeTool
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.IAP_LVT);
            this.Controls.Add(this.IAP_ScanDevice);
            this.Controls.Add(this.IPU_IPAddress);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.panel_Progress);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IPUpgradeTool";
            this.Load += new System.EventHandler(this.IPUpgradeTool_Load);
            this.panel_Progress.ResumeLayout(false);
            this.panel_Progress.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #endregion
    }
    #endregion
}
