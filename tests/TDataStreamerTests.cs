/*
 * Checks TDataStreamer end to end: each test writes a temp file with MakeFile, joins the
 * streamer's group and port with a UdpClient before constructing the streamer so no early datagram
 * is missed, decodes received datagrams with Word and Long, and deletes the file once both are
 * disposed. Each test uses its own group and port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace mcast.Tests
{
    /// <summary>
    /// Streams to 239.x groups from 127.0.0.1 and receives on loopback; .ci/run gives them a
    /// network namespace of their own with only lo up.
    /// </summary>
    public class TDataStreamerTests
    {
        static readonly IPAddress ccLocal = IPAddress.Loopback;

        /// <summary>
        /// Bytes depend on their index, so a chunk copied to the wrong offset fails the comparison
        /// with the file.
        /// </summary>
        static string MakeFile(int size)
        {
            string name = Path.GetTempFileName();
            File.WriteAllBytes(name, Enumerable.Range(0, size).Select(i => (byte)(i * 31 + i / 251)).ToArray());
            return name;
        }

        static UdpClient Join(string group, int port)
        {
            UdpClient client = new UdpClient(port);
            client.JoinMulticastGroup(IPAddress.Parse(group), ccLocal);
            // Makes Receive throw after five seconds instead of hanging the test when nothing
            // arrives.
            client.Client.ReceiveTimeout = 5000;
            return client;
        }

        static int Word(byte[] d, int at)
        {
            return (d[at] << 8) | d[at + 1];
        }

        static long Long(byte[] d, int at)
        {
            // Big-endian 32-bit read from two words, e.g. bytes 0, 0, 11, 184 give 3000.
            return ((long)Word(d, at) << 16) | (uint)Word(d, at + 2);
        }

        [Fact]
        public void StreamsFileAsDataAndDescriptionPDUs()
        {
            string file = MakeFile(3000);
            byte[] got = new byte[3000];
            HashSet<long> offsets = new HashSet<long>();
            byte[] desc = null;
            IPEndPoint from = null;
            using (UdpClient client = Join("239.1.2.3", 45001))
            using (TDataStreamer streamer = new TDataStreamer(ccLocal, file, "test file", "239.1.2.3:45001", 100000, 7))
            {
                Assert.True(streamer.IsNetOK);
                // Ends once three distinct offsets and a description have arrived; 3000 bytes in
                // 1360-byte chunks give offsets 0, 1360 and 2720.
                while (offsets.Count < 3 || desc == null)
                {
                    byte[] d = client.Receive(ref from);
                    if (d[0] == 2)
                    {
                        desc = d;
                        continue;
                    }
                    // Data datagrams start with type 1, the value 16 and serial 7; big-endian
                    // fields follow: chunk index at byte 4, the value 2 at byte 6, offset at byte
                    // 8 and file length at byte 12.
                    Assert.Equal(new byte[] { 1, 16, 0, 7 }, d.Take(4));
                    long offset = Long(d, 8);
                    Assert.Equal(offset / 1360, Word(d, 4));
                    Assert.Equal(2, Word(d, 6));
                    Assert.Equal(3000, Long(d, 12));
                    // Payload follows the 16 header bytes: 1360 each for the first two chunks, 280
                    // for the last.
                    Assert.Equal(Math.Min(1360, 3000 - offset), d.Length - 16);
                    Array.Copy(d, 16, got, offset, d.Length - 16);
                    offsets.Add(offset);
                }
                Assert.Equal(File.ReadAllBytes(file), got);
                // Type 2, the value 4, serial 7, then 1 and the text length 9, then the text
                // itself.
                Assert.Equal(new byte[] { 2, 4, 0, 7, 1, 9 }.Concat("test file".Select(c => (byte)c)), desc);

                // The next pass starts a second after the last chunk.
                Thread.Sleep(200);
                Assert.Equal(1u, streamer.STAT_FileCompleted);
                Assert.Equal(100u, streamer.STAT_Progress);
                Assert.Contains("File len: 3000", streamer.ToString());
            }
            File.Delete(file);
        }

        [Fact]
        public void DisposeStopsSending()
        {
            string file = MakeFile(300000);
            IPEndPoint from = null;
            using (UdpClient client = Join("239.1.2.4", 45002))
            using (TDataStreamer streamer = new TDataStreamer(ccLocal, file, "d", "239.1.2.4:45002", 100000, 1))
            {
                client.Receive(ref from);
                // Disposed again by the using block, so a second Dispose must not throw.
                streamer.Dispose();
                Thread.Sleep(50);
                // Drains datagrams queued before Dispose; the one-second poll then must find
                // nothing new.
                while (client.Available > 0)
                    client.Receive(ref from);
                Assert.False(client.Client.Poll(1000000, SelectMode.SelectRead));
                // The file is closed too, so it can be opened for sole use.
                new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
            File.Delete(file);
        }

        [Fact]
        public void HoldsOutputToRate()
        {
            // At 20000 B/s this file takes about five seconds, so sending lasts the whole
            // three-second window.
            string file = MakeFile(100000);
            long payload = 0;
            IPEndPoint from = null;
            Stopwatch watch = Stopwatch.StartNew();
            using (UdpClient client = Join("239.1.2.5", 45003))
            using (TDataStreamer streamer = new TDataStreamer(ccLocal, file, "d", "239.1.2.5:45003", 20000, 1))
            {
                while (watch.ElapsedMilliseconds < 3000)
                {
                    byte[] d = client.Receive(ref from);
                    if (d[0] == 1)
                        payload += d.Length - 16;
                }
                // Only data payload counts; the limit is half again the rate, e.g. 90000 bytes
                // after 3 seconds.
                Assert.True(payload < 1.5 * 20000 * watch.Elapsed.TotalSeconds, payload + " bytes");
                Assert.True(streamer.STAT_OutputRate > 0);
            }
            File.Delete(file);
        }

        [Fact]
        public void RejectsBadSettings()
        {
            string file = MakeFile(100);
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, "d", "239.1.2.6:80", 999, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, "d", "239.1.2.6:80", 1250001, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, "d", "223.1.2.6:80", 1000, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, "d", "240.1.2.6:80", 1000, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file + ".none", "d", "239.1.2.6:80", 1000, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, new string('x', 256), "239.1.2.6:80", 1000, 1));
            Assert.ThrowsAny<Exception>(() => new TDataStreamer(ccLocal, file, "файл", "239.1.2.6:80", 1000, 1));

            // Port 80 is refused by NetInit, so nothing here sends; the thread must end quietly
            // rather than fail a second later and take the test host down.
            using (TDataStreamer streamer = new TDataStreamer(ccLocal, file, "d", "224.0.0.1:80", 1000, 1))
            {
                Assert.False(streamer.IsNetOK);
                Thread.Sleep(1500);
            }
            using (new TDataStreamer(ccLocal, file, "d", "239.255.255.255:80", 1250000, 1))
            {
            }
            File.Delete(file);
        }
    }
}
