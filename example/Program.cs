using System;
using System.Net;
using System.Threading;

namespace mcast
{
    /// <summary>
    /// Example: streams a file to a multicast group for some seconds, printing the statistics once
    /// a second. Arguments: local address, file, description, group:port, rate, serial, seconds.
    /// </summary>
    class TProgram
    {
        static int Main(string[] args)
        {
            TDataStreamer streamer;
            try
            {
                streamer = new TDataStreamer(IPAddress.Parse(args[0]), args[1], args[2], args[3],
                    uint.Parse(args[4]), ushort.Parse(args[5]));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            using (streamer)
            {
                Console.WriteLine("IsNetOK: " + streamer.IsNetOK);
                int seconds = int.Parse(args[6]);
                for (int i = 0; i < seconds; i++)
                {
                    Thread.Sleep(1000);
                    Console.WriteLine(streamer.ToString() + ", progress: " + streamer.STAT_Progress +
                        "%, rate: " + streamer.STAT_OutputRate + " B/s");
                }
            }
            return 0;
        }
    }
}
