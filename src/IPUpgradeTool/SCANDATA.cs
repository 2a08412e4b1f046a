/*
 * Pairs the raw bytes of one device reply with the endpoint they came from.
 */
using System.Net;

namespace JALRATIX.IPUpgradeTool
{
    /// <summary>
    /// 扫描到的设备应答报文及其地址
    /// </summary>
    public struct SCANDATA
    {
        public byte[] DeviceData;
        public IPEndPoint DeviceIP;
    }
}
