using System;
using System.Linq;
using System.IO;


namespace mcast
{
    /// <summary>
    /// Description packet: version, type, two-byte serial, a source byte, a one-byte length, then
    /// one byte per character.
    /// </summary>
    public class TStreamerDPU_Desc
    {
        
        public TStreamerDPU_Desc(ushort serialNum,string description)
        {
            mDesc = description;
            mSerialNum = serialNum;
        }

        /// <summary>
        /// Convert.ToByte throws OverflowException if the description is longer than 255 characters
        /// or holds a character above 255; TDataStreamer calls this in its constructor, so such
        /// text is rejected there.
        /// </summary>
        public byte[] CreatePDUBuff()
        {
            MemoryStream outStream = new MemoryStream();

            //версия PDU
            outStream.WriteByte(2);
            //тип PDU
            outStream.WriteByte(4);
            //номер трансфера(сквозной номер файла)
            outStream.WriteByte(System.Convert.ToByte((mSerialNum >> 8) & 0xFF));
            outStream.WriteByte(System.Convert.ToByte(mSerialNum & 0xFF));
            //от куда передод [перед header  пишется desc буффер]
            outStream.WriteByte(1);
            //длина буффера = длине строки
            outStream.WriteByte(System.Convert.ToByte(mDesc.Length));
            //а потом само описание
            foreach (char c in mDesc)
            {
                // Each character is narrowed to a single byte, so the length byte equals both the
                // character count and the byte count.
                outStream.WriteByte(System.Convert.ToByte(c));
            }

            return outStream.ToArray();
        }


        private string mDesc;
        private ushort mSerialNum;
    }
}
