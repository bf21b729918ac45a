using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace mcast
{
    /// <summary>
    /// Streams one file to a multicast group in a loop on a background thread, pacing output
    /// against a one-second sliding window of sent offsets.
    /// </summary>
    public class TDataStreamer : IDisposable
    {
        /// <summary>
        /// One sample of the window: when a step began and how many bytes of the current pass had
        /// been sent by then.
        /// </summary>
        private class TMeasureElement
        {
            public DateTime mTime;
            public uint mOffset;

            public TMeasureElement(DateTime d, uint o)
            {
                mTime = d;
                mOffset = o;
            }
        };

        // Максимальный размер датаграммы для передачи через мультикаст-группу 
        //MRU = 1360
        public readonly ushort ccDefaultPacketSize = 1360;
        

        public readonly UInt16 ccMinMeasureQueueSize = 10;
        public readonly UInt16 ccMaxMeasureQueueSize = 100;
        /// <summary>
        /// Caps the packets per loop step; set from the data rate in the constructor, so faster
        /// rates send larger bursts between 5 ms sleeps.
        /// </summary>
        public UInt16 ccMaxMeasurePacketBurst = 1;
        public readonly UInt16 ccMaxMeasureDataSzie = 50000;
        public readonly UInt16 ccMeasureIterationSleep = 5;
        public readonly TimeSpan ccMeasureTime = TimeSpan.FromMilliseconds(1000);

        // Параметры работы мультикат-группы
        //UDP  отправляем
        Socket mSendSocket;
        IPEndPoint mRemoteEndpoint;

        //CEL->stream (Скорость потока)
        private uint mDataRate;
        //int Transfer (Сквозной номер трансфера)
        private ushort mSerialNum;
        //Опиание трансфера 
        private string mDescription; 
        //Description PDU, built once in the constructor so a bad description throws there
        private byte[] mDescPDU;
        //Имя файла трансфера 
        private string mFileName;
        //object full path mFi.FullName
        private FileInfo mFi;
        // для работы с Файлом CBasicBackupFileSystemObject
        FileStream mFileStream;
        //Общее количество пакетов
        private uint mTotalPacketCount;  


        private IPAddress mLocalAddress;
        private IPAddress mRemoteIP;
        private int mRemotePort;

        //  Thread
        ThreadStart mThreadHandler = null;
        Thread mThread = null;
        bool mThreadExitFlag = false;

        // for sync
        private object mLockThread = new object();
        private object mLockDataAccess = new object();

        // Измеряемые и отображаемые параметры

        // Состояния 
        private bool mIsNetOK = false;
      


        private uint mSTAT_Progress = 0;
        private uint mSTAT_PktSent = 0;
        private uint mSTAT_OutputRate = 0;
        private uint mSTAT_FileCompleted = 0; 

        ////////////////////////////////////////////////////
        // Доступ к измеряемым параметрам через in thread

        //Внутренние переменные
        private UInt32 mCurrOffset;     // Offset в файле   
        private UInt32 mTotalSize = 0;  // Общий размер файла       

        ////////////////////////////////////////////////////
        public TDataStreamer(IPAddress localAddress,string fileName, string description,string remoteEndpoint,
                   uint dataRate, ushort serialNum)
        {
            mLocalAddress = localAddress;
            // Rate is in bytes per second; the top limit of 1250000 is 10 Mbit/s.
            if ((dataRate<1000)||(dataRate>1250000))
                throw new Exception("Скорость потока должна находиться в пределах 1000-1250000");
            mDataRate = dataRate;
            mSerialNum = serialNum;
            mDescription = description;
            mDescPDU = new TStreamerDPU_Desc(mSerialNum, mDescription).CreatePDUBuff();
            //////////////////////////
            
            if (mDataRate > 1000000)
                ccMaxMeasurePacketBurst = 20;
            else if (mDataRate > 500000)
                ccMaxMeasurePacketBurst = 5;
            else if (mDataRate > 125000)
                ccMaxMeasurePacketBurst = 2;
            else if (mDataRate >= 1000)
                ccMaxMeasurePacketBurst = 1;


            ////////////////////////////////////////////////////
            // параметры потока
            mFileName = fileName;
            // The fake scheme only lets Uri split "address:port"; with no port given Port comes
            // back as -1, so NetInit fails and IsNetOK is false.
            Uri newUri = new Uri("fake://" + remoteEndpoint);      
            mRemoteIP = IPAddress.Parse(newUri.Host);
            mRemotePort = newUri.Port;


            // The IPv4 Address property holds the first octet in its low byte, so this tests the
            // 224-239 multicast range.
            byte Oct1 = (byte)(mRemoteIP.Address & 0xFF);
            if (Oct1 > 239 || Oct1 < 224) //Диапазон 224.0.0.0 to 239.255.255.255
                throw new Exception("Адрес не ялвяется мультикаст-адресом");
                        
          
            // Получить доступ к файлу
            mFi = new FileInfo(fileName);
            // Чтение указанного файла
            mFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            //Проверки входных парамтеров и чтение загружаемого файла          
            //Размер файла не должен превышать 4Гбайт
            if ((mFi.Length > 0xFFFFFFFF))
            {
                mFileStream.Close();
                throw new Exception("File size if too big");
            }
            mTotalSize = (uint)mFi.Length;

            //Расчитаем колилчество пакетов для передачи файла  
            mTotalPacketCount = mTotalSize / ccDefaultPacketSize;
            // The counter is the index of the last packet, not a count: 2720 bytes gives 2720/1360
            // = 2, minus 1 = 1, for packets 0 and 1. It is truncated to ushort when sent; an
            // empty file keeps 0, for its one empty packet.
            if ((mTotalSize % ccDefaultPacketSize) == 0 && mTotalPacketCount > 0) mTotalPacketCount--;

            ////////////////////
            lock (mLockDataAccess)
            {
                // On a failed setup the thread still starts, but it sends nothing and ends.
                mIsNetOK = NetInit();
            }
            ////////////////////
            // Запустить поток загрузки
            mThreadHandler = new ThreadStart(Job);
            mThread = new Thread(mThreadHandler);
            mThread.Start();
            
        }


        /// <summary>
        /// Spins without sleeping until the thread sees the flag; the loop reads it at most every 5
        /// ms plus one burst.
        /// </summary>
        public void Dispose()
        {
            mThreadExitFlag = true;
            while (mThread.IsAlive)
            {
            }
            if (mSendSocket != null)
                mSendSocket.Close();
            mFileStream.Close();
        }

        public UInt32 STAT_FileCompleted
        {
            get
            {
                lock (mLockDataAccess)
                {
                    return mSTAT_FileCompleted;
                }
            }

        }        
        public UInt32 STAT_PktSent
        {
            get
            {
                lock (mLockDataAccess)
                {
                    return mSTAT_PktSent;
                }
            }

        }
        public UInt32 STAT_Progress
        {
            get
            {
                lock (mLockDataAccess)
                {
                    // Also covers an empty file, which would otherwise divide by zero.
                    if (mCurrOffset >= mTotalSize)
                        return 100;
                    else
                        return Convert.ToUInt32(((Double)mCurrOffset / mTotalSize * 100));
                }
            }

        }

        public UInt32 STAT_OutputRate
        {
            get
            {
                lock (mLockDataAccess)
                {
                    return mSTAT_OutputRate;
                }
            }

        }
        public bool IsNetOK
        {
            get
            {
                lock (mLockDataAccess)
                {
                    return mIsNetOK;
                }
            }

        }

        // Примитивный интерфейс
        public override string ToString()
        {
            string resp;
            lock (mLockDataAccess)
            {
                resp = "";
                resp = resp + "Packet send: " + this.STAT_PktSent.ToString();
                resp = resp + ", completed: " + this.mSTAT_FileCompleted.ToString();
                resp = resp + ", File len: " + this.mFi.Length.ToString();
                return resp;
            }
        }

        /// <summary>
        /// Ports below 1024 are refused. The socket is bound to the chosen local address so
        /// multicast leaves through that interface; TTL 10 limits how many routers it crosses.
        /// </summary>
        private bool NetInit()
        {
            try
            {
                //TStreamerDPU UDP_PU - создает UDP
                if ((mRemotePort<1024)||(mRemotePort>65535))
                    return false;
               
                mSendSocket = new Socket(AddressFamily.InterNetwork,
                                      SocketType.Dgram, ProtocolType.Udp);
                mRemoteEndpoint = new IPEndPoint(mRemoteIP, mRemotePort);
                
                //подготавливаем Адрес из которго будет отправлен сокет 
                IPEndPoint localIpEndPoint = new IPEndPoint(mLocalAddress,0);
                //bind = бинд сокета к локальному адресу
                //указываем с какого сокета отправлять
                mSendSocket.Bind(localIpEndPoint);
                //TTL - время жизни мультикаст пакета
                mSendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 10);

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            
        }
        
        //Основной цикл
        void Job()
        {
            Queue<TMeasureElement> Measure = new Queue<TMeasureElement>();
            TMeasureElement MeasureElement = null;
            // Only read after MeasureElement is set.
            TimeSpan MeasureTime = TimeSpan.Zero;
            DateTime MeasureCurrTime;
            int actailRead;
            
            ushort currPacketNumLoc = 0;
            uint currOffsetLoc=0;

            // Starts true so the first step runs the pass reset.
            bool doRelAfterCompleet = true;

            if (!IsNetOK)
                return;

            while (true)
            {
            
                // Выход по закрытию соединения
                lock (mLockThread)
                    if (mThreadExitFlag)
                        return;

                if (doRelAfterCompleet)
                {
                    doRelAfterCompleet = false;

                    currPacketNumLoc = 0;
                    currOffsetLoc = 0;
                    Measure.Clear();
                    mFileStream.Seek(0, SeekOrigin.Begin);
                    // Pause of one second between passes and before the first.
                    Thread.Sleep(1000);
                }

                ////////Замер скорости/////////
                MeasureCurrTime = DateTime.UtcNow; 
                          
                MeasureElement = null;
                // Drops samples older than the one-second window but always keeps at least ten;
                // MeasureElement ends as the oldest kept sample, or null while the queue is short.
                while (Measure.Count > ccMinMeasureQueueSize)
                {                    
                    MeasureElement = Measure.Peek();                    

                    MeasureTime = MeasureCurrTime - MeasureElement.mTime;
                    if (MeasureTime > ccMeasureTime)
                        Measure.Dequeue();
                    else
                        break;
                }

                // Queue is capped at 100 samples; when full, no new sample is added until old ones
                // age out.
                if (Measure.Count < ccMaxMeasureQueueSize)
                {
                    Measure.Enqueue(new TMeasureElement(MeasureCurrTime, currOffsetLoc));
                }

                Int64 BURST;
                if (MeasureElement != null)
                {
                    // Bytes still allowed: the rate times the window length minus bytes sent in
                    // it. At 100000 B/s over 0.5 s with 30000 sent, 20000 may go now.
                    BURST = Convert.ToInt64((mDataRate * (MeasureTime.TotalMilliseconds / 1000)) - (currOffsetLoc - MeasureElement.mOffset));
                    
                    lock (mLockDataAccess)
                    {
                        // Measured rate of the window in bytes per second; a zero window length
                        // gives infinity here and Convert throws.
                        mSTAT_OutputRate = Convert.ToUInt32((currOffsetLoc - MeasureElement.mOffset) / (MeasureTime.TotalMilliseconds / 1000));
                    }
                }
                else
                    BURST = 0;

                UInt16 burstPacketCount = 0;
                UInt32 burstTotal = 0;
                
                    
                //////////////////
                while (BURST > 0 && burstPacketCount <= ccMaxMeasurePacketBurst && burstTotal <= ccMaxMeasureDataSzie && !doRelAfterCompleet)
                {
                    //Конвертация дочитанного файла в Payload для UDP пакета
                    byte[] buff = new byte[ccDefaultPacketSize];
                    actailRead = mFileStream.Read(buff, 0, ccDefaultPacketSize);
                    // A short read marks the final chunk: it ends the burst, and the pass resets on
                    // the next step.
                    if (actailRead != ccDefaultPacketSize)
                    {                        
                        //this meand complete
                        Array.Resize<byte>(ref buff, actailRead);
                        doRelAfterCompleet = true;
                        lock (mLockDataAccess)
                        {
                            mSTAT_FileCompleted++;
                        }
                    }

                    TStreamerDPU_Payload payload = new TStreamerDPU_Payload(buff, (ushort)mTotalPacketCount, currPacketNumLoc, mSerialNum, currOffsetLoc, mTotalSize);
                    mSendSocket.SendTo(payload.CreatePDUBuff(), mRemoteEndpoint);

                    // Only correct while a chunk stays under 65536 bytes.
                    currOffsetLoc += Convert.ToUInt16(actailRead);
                    lock (mLockDataAccess)
                    {
                        mCurrOffset = currOffsetLoc;
                    }
                    currPacketNumLoc++;
                    lock (mLockDataAccess)
                    {
                        mSTAT_PktSent++;
                    }

                    burstPacketCount++;
                    burstTotal += ccDefaultPacketSize;                  
                    if (BURST > ccDefaultPacketSize)
                        BURST -= ccDefaultPacketSize;
                    else
                        BURST = 0;

                }/// END while  (BURST > 0 && burstPacketCount <= ccMaxMeasurePacketBurst && burstTotal <= ccMaxMeasureDataSzie)

                // Checked once per step, so a description goes out only when the count lands
                // exactly on a multiple of ten; its own increment also counts in STAT_PktSent.
                if (STAT_PktSent % 10 == 0)
                {
                    // Надо отправить описание
                    mSendSocket.SendTo(mDescPDU, mRemoteEndpoint);
                    lock (mLockDataAccess)
                    {
                        mSTAT_PktSent++;
                    }
                }

                Thread.Sleep(ccMeasureIterationSleep);

            }//end While true
            

        }


    }
}
