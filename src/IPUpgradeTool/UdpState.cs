/*
 * Bundles a UDP client and a remote endpoint in one object, so both can travel through a single
 * state argument.
 */
using System.Net;
using System.Net.Sockets;

namespace JALRATIX.IPUpgradeTool
{
    /// <summary>
    /// 异步接收时传递的UDP连接与远端地址
    /// </summary>
    public class UdpState
    {
        public UdpClient UdpClient;
        public IPEndPoint IP;

        public UdpState(UdpClient udpClient, IPEndPoint ip)
        {
            UdpClient = udpClient;
            IP = ip;
        }
    }
}
