namespace JALRATIX.SerialPortUpgradeTool
{
    /// <summary>
    /// CRC16 校验 (CRC-16/MODBUS: 多项式 0xA001 反向, 初值 0xFFFF)
    /// </summary>
    public static class CRC16
    {
        /// <summary>
        /// 计算 data[0..len) 的CRC16, 返回两个字节: [0] 低字节, [1] 高字节
        /// </summary>
        public static byte[] ConCRC(ref byte[] data, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
