using System;
using System.Linq;
using System.Net;
using System.IO;


namespace mcast
{
    /// <summary>
    /// Data packet: a 16-byte header (version, type, serial, packet number, packet count, offset,
    /// total size), all multi-byte fields big-endian, followed by the raw file bytes.
    /// </summary>
    public class TStreamerDPU_Payload
    {
        
        /// <summary>
        /// inBuff is stored by reference and written out as-is, so its length is the payload
        /// length; the last chunk of a file is shorter.
        /// </summary>
        public TStreamerDPU_Payload(byte[] inBuff, ushort totalPacketCount,ushort currPacketNum,ushort serialNum,uint currOffset,uint totalSize)
        {
            mTotalPacketCount = totalPacketCount;
            mCurrPacketNum = currPacketNum;
            mSerialNum = serialNum;
            mCurrOffset = currOffset;
            mTotalSize = totalSize;
            mDataBuff = inBuff;
        }

        /// <summary>
        /// Builds a new buffer on each call; the header is always 16 bytes, so a full 1360-byte
        /// chunk gives a 1376-byte datagram.
        /// </summary>
        public byte[] CreatePDUBuff()
        {
            MemoryStream outStream = new MemoryStream();
            BinaryWriter bWr = new BinaryWriter(outStream); 


            //версия PDU
            outStream.WriteByte(1);
            //тип PDU
            outStream.WriteByte(16);
            //номер трансфера(сквозной номер файла)
            outStream.WriteByte(System.Convert.ToByte((mSerialNum >> 8) & 0xFF));
            // Serial number is written high byte first.
            outStream.WriteByte(System.Convert.ToByte(mSerialNum & 0xFF));
            //порядк.номер части файла
            outStream.WriteByte(System.Convert.ToByte((mCurrPacketNum >> 8) & 0xFF));
            outStream.WriteByte(System.Convert.ToByte(mCurrPacketNum & 0xFF));
            //количество частей файла
            outStream.WriteByte(System.Convert.ToByte((mTotalPacketCount >> 8) & 0xFF));
            outStream.WriteByte(System.Convert.ToByte(mTotalPacketCount & 0xFF));
            //смещение
            
            bWr.Write(IPAddress.HostToNetworkOrder(Convert.ToInt32(mCurrOffset)));
            //суммарный размер файла
            bWr.Write(IPAddress.HostToNetworkOrder(Convert.ToInt32(mTotalSize)));
            //слеудют данные размером mDataBuff.Count();
            bWr.Write(mDataBuff);
            return outStream.ToArray();
               

        }


        private ushort mTotalPacketCount;
        private ushort mCurrPacketNum;
        private ushort mSerialNum;
        private uint mCurrOffset;
        private uint mTotalSize;
        private byte[] mDataBuff;
    }


    
}
