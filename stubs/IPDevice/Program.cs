// Stand-in for the IP devices on the network (hardware, not rebuilt here). It plays one or more
// devices on loopback addresses, answering the IP upgrade tool's telegrams as the tool expects.
//   mono IPDevice.exe APPID VERSION [APPID VERSION ...]      (hex, e.g. 0450 21 F01B 10)
// Device N answers from 127.0.0.(N+1):3671; scan requests are taken at 127.0.0.1:3671.
// A device that receives a whole firmware image writes it to received-<its IP>.bin in the
// working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JALRATIX.IPDevice
{
    class Device
    {
        public readonly UdpClient Socket;
        public readonly byte[] ScanReply = new byte[27];

        public Device(int number, ushort appId, byte version)
        {
            Socket = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0." + (number + 1)), 3671));
            ScanReply[0] = 0x0B;
            ScanReply[1] = 0xC4;
            ScanReply[2] = 0xFF;
            ScanReply[3] = 0xFF;
            ScanReply[12] = version;
            ScanReply[13] = (byte)(appId >> 8);
            ScanReply[14] = (byte)appId;
            // a body code unique to each device
            for (int i = 0; i < 12; i++) ScanReply[15 + i] = (byte)(number * 16 + i);
            Console.WriteLine("device {0} at {1}: APPID {2:X4}, version {3}.{4}", number, Socket.Client.LocalEndPoint, appId, version >> 4, version & 0xF);
            new Thread(Upgrade) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers the upgrade telegrams: start (F1), data (02) and finish (F2), each checked by
        /// its CRC16. The answer carries the telegram's sequence number, opcode and a status:
        /// 0 good, 1 unknown opcode, 2 CRC wrong.
        /// </summary>
        void Upgrade()
        {
            var image = new MemoryStream();
            string ip = ((IPEndPoint)Socket.Client.LocalEndPoint).Address.ToString();
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] telegram = Socket.Receive(ref from);
                if (telegram.Length < 7 || telegram[0] != 0x0B || telegram[1] != 0xC3) continue;
                int length = telegram[4] * 256 + telegram[5];
                if (telegram.Length < length + 2) continue;
                byte status = 0;
                byte[] crc = JALRATIX.SerialPortUpgradeTool.CRC16.ConCRC(ref telegram, length);
                if (crc[0] != telegram[length] || crc[1] != telegram[length + 1]) status = 2;
                else if (telegram[6] == 0xF1) image = new MemoryStream();
                else if (telegram[6] == 0x02)
                {
                    image.Position = (telegram[9] << 16) + (telegram[10] << 8) + telegram[11];
                    image.Write(telegram, 13, length - 13);
                }
                else if (telegram[6] == 0xF2)
                {
                    File.WriteAllBytes("received-" + ip + ".bin", image.ToArray());
                    Console.WriteLine("device at {0}: received {1} bytes into received-{0}.bin", ip, image.Length);
                }
                else status = 1;
                byte[] answer = { 0x0B, 0xC4, telegram[2], telegram[3], 0x00, 0x08, telegram[6], status };
                Socket.Send(answer, answer.Length, from);
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var devices = new List<Device>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                devices.Add(new Device(devices.Count + 1, Convert.ToUInt16(args[i], 16), Convert.ToByte(args[i + 1], 16)));
            if (devices.Count == 0)
            {
                Console.WriteLine("usage: IPDevice.exe APPID VERSION [APPID VERSION ...]   (hex, e.g. 0450 21 F01B 10)");
                return;
            }
            var scan = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3671));
            Console.WriteLine("scan requests at {0}", scan.Client.LocalEndPoint);
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = scan.Receive(ref from);
                if (request.Length < 4 || request[0] != 0x0B || request[1] != 0xC3 || request[2] != 0xFF || request[3] != 0xFF) continue;
                foreach (Device device in devices) device.Socket.Send(device.ScanReply, device.ScanReply.Length, from);
            }
        }
    }
}
