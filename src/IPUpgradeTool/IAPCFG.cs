/*
 * Plain value struct grouping, per device model, an ID, a version byte, a display name and
 * unsigned 32-bit address and size values.
 */
namespace JALRATIX.IPUpgradeTool
{
    /// <summary>
    /// 设备型号的升级配置
    /// </summary>
    public struct IAPCFG
    {
        public uint APPID;
        public byte APPVer;
        public string DeviceName;
        public uint AppStartAddress;
        public uint ParaAddress;
        public uint FlashSize;
        public uint IAPStartAddress;
        public uint PageSize;
        public uint BaseAddress;
    }
}
