using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ShopSpot_FirmwareUpdater_Backend
{
    public delegate void EventDelegate(object sender, EventArgs e);

    /// <summary>
    /// Sends DMX frames as E1.31 (sACN) packets from one local address. Command and firmware
    /// frames are queued and sent by a sender thread, one about every 15 ms.
    /// </summary>
    public class sp_fu_be
    {
        private const int ACN_PORT = 5568;
        private const string SOURCE_NAME = "R2_AddressSetter";

        /// <summary>
        /// Raised after each firmware data packet is queued.
        /// </summary>
        public static event EventDelegate _DataPacketSend;

        private UdpClient udp;
        private IPEndPoint target;
        private ushort universe;
        private byte[] cid;
        private byte sequence = 0;
        private object sendLock = new object();

        private object thisLock = new object();  // guards the queue
        private Queue<DataPackage> queue = new Queue<DataPackage>();
        private Thread senderThread;
        private volatile bool senderThreadRunning;

        private byte[] firmwareData;
        private byte crc;
        private byte[] timestamp;
        private byte forceUpload;
        private int numberOfPackets;
        private int numberOfPacketsSend;

        /// <summary>
        /// Binds to (ip, 5568); throws SocketException when another socket holds it. Packets go
        /// to the universe's multicast group, or to SACN_TARGET when that holds an IP address.
        /// </summary>
        public sp_fu_be(IPAddress ip, int universe)
        {
            this.universe = (ushort)universe;
            cid = Guid.NewGuid().ToByteArray();
            udp = new UdpClient(new IPEndPoint(ip, ACN_PORT));
            IPAddress targetIP;
            if (!IPAddress.TryParse(Environment.GetEnvironmentVariable("SACN_TARGET") ?? "", out targetIP))
            {
                targetIP = new IPAddress(new byte[] { 239, 255, (byte)(universe >> 8), (byte)universe });
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ip.GetAddressBytes());
            }
            target = new IPEndPoint(targetIP, ACN_PORT);

            senderThreadRunning = true;
            senderThread = new Thread(senderLoop);
            senderThread.IsBackground = true;
            senderThread.Start();
        }

        /// <summary>
        /// Sends one E1.31 data packet at once: startCode followed by data[0..length).
        /// </summary>
        public void sendACNPacket(byte[] data, int length, byte startCode)
        {
            byte[] packet = new byte[126 + length];
            // root layer
            packet[1] = 0x10;  // preamble size
            Encoding.ASCII.GetBytes("ASC-E1.17", 0, 9, packet, 4);  // packet identifier, 3 zeros follow
            setFlagsAndLength(packet, 16);
            packet[21] = 0x04;
            Array.Copy(cid, 0, packet, 22, 16);
            // framing layer
            setFlagsAndLength(packet, 38);
            packet[43] = 0x02;
            Encoding.ASCII.GetBytes(SOURCE_NAME, 0, SOURCE_NAME.Length, packet, 44);
            packet[108] = 100;  // priority
            packet[113] = (byte)(universe >> 8);
            packet[114] = (byte)universe;
            // DMP layer
            setFlagsAndLength(packet, 115);
            packet[117] = 0x02;
            packet[118] = 0xA1;
            packet[122] = 0x01;  // address increment
            packet[123] = (byte)((length + 1) >> 8);
            packet[124] = (byte)(length + 1);
            packet[125] = startCode;
            Array.Copy(data, 0, packet, 126, length);
            lock (sendLock)
            {
                packet[111] = sequence++;
                udp.Send(packet, packet.Length, target);
            }
        }

        private static void setFlagsAndLength(byte[] packet, int offset)
        {
            int value = 0x7000 | (packet.Length - offset);
            packet[offset] = (byte)(value >> 8);
            packet[offset + 1] = (byte)value;
        }

        public void sendSetAddress(ushort address)
        {
            byte[] frame = makeCommand("Set Fixed DMX Address");
            frame[22] = (byte)(address >> 8);
            frame[23] = (byte)address;
            queueFrame(frame, 25);
        }

        public void sendStopAddressSetting()
        {
            SendString("Stop Address Set");
        }

        public void sendUnlinkFast()
        {
            SendString("Set UnlinkFast");
        }

        public void SendString(string text)
        {
            queueFrame(makeCommand(text), 25);
        }

        /// <summary>
        /// A 69-byte command frame: start code 186, then the ASCII text from slot 1.
        /// </summary>
        private static byte[] makeCommand(string text)
        {
            byte[] frame = new byte[69];
            frame[0] = 186;
            Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 1);
            return frame;
        }

        private void queueFrame(byte[] frame, int count)
        {
            DataPackage data = new DataPackage();
            data.data = frame;
            data.size = frame.Length;
            lock (thisLock)
            {
                for (int i = 0; i < count; i++)
                {
                    queue.Enqueue(data);
                }
            }
        }

        private void senderLoop()
        {
            while (senderThreadRunning)
            {
                DataPackage data = null;
                lock (thisLock)
                {
                    if (queue.Count > 0)
                    {
                        data = queue.Dequeue();
                    }
                }
                if (data != null)
                {
                    try
                    {
                        byte[] slots = new byte[data.size - 1];
                        Array.Copy(data.data, 1, slots, 0, slots.Length);
                        sendACNPacket(slots, slots.Length, data.data[0]);
                    }
                    catch
                    {
                    }
                }
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Ends the sender thread, with waitForQueue only once the queue is empty, and closes the
        /// socket.
        /// </summary>
        public void closeSenderThread(bool waitForQueue)
        {
            while (waitForQueue && queue.Count > 0)
            {
                Thread.Sleep(1);
            }
            senderThreadRunning = false;
            senderThread.Join();
            udp.Close();
        }

        /// <summary>
        /// Reads the firmware file, its 8-bit sum, its timestamp (day, month, two-digit year,
        /// hour, minute, second of the last write) and the count of 64-byte packets.
        /// </summary>
        public void setFileName(string path)
        {
            firmwareData = File.ReadAllBytes(path);
            crc = 0;
            for (int i = 0; i < firmwareData.Length; i++)
            {
                crc += firmwareData[i];
            }
            DateTime time = new FileInfo(path).LastWriteTime;
            timestamp = new byte[6];
            timestamp[0] = (byte)time.Day;
            timestamp[1] = (byte)time.Month;
            timestamp[2] = Convert.ToByte(time.Year.ToString().Substring(2, 2));
            timestamp[3] = (byte)time.Hour;
            timestamp[4] = (byte)time.Minute;
            timestamp[5] = (byte)time.Second;
            numberOfPackets = firmwareData.Length / 64;
            if ((firmwareData.Length % 64) > 0)
            {
                numberOfPackets++;
            }
        }

        public void SetForceUpload(bool force)
        {
            forceUpload = (byte)(force ? 1 : 0);
        }

        public int Get_numberOfPackets()
        {
            return numberOfPackets;
        }

        public int Get_numberOfPacketsSend()
        {
            return numberOfPacketsSend;
        }

        /// <summary>
        /// Returns at once; the upload runs on its own background thread.
        /// </summary>
        public void StartUpload()
        {
            numberOfPacketsSend = 0;
            Thread uploadThread = new Thread(uploadHandler);
            uploadThread.IsBackground = true;
            uploadThread.Start();
        }

        /// <summary>
        /// Reboot command 50 times and 5 s for the fixture to restart, then the header (packet 0)
        /// 10 times and 2.5 s, then each data packet 10 times, 125 ms apart.
        /// </summary>
        private void uploadHandler()
        {
            queueFrame(makeCommand("Reboot ShopSpot"), 50);
            Thread.Sleep(5000);

            // header: counter 0, length, packet count, sum, timestamp, force flag, 0x01..0x09 and
            // the CRC-16 of slots 1..23
            byte[] frame = new byte[69];
            frame[3] = (byte)(firmwareData.Length >> 8);
            frame[4] = (byte)firmwareData.Length;
            frame[5] = (byte)(numberOfPackets >> 8);
            frame[6] = (byte)numberOfPackets;
            frame[7] = crc;
            Array.Copy(timestamp, 0, frame, 8, 6);
            frame[14] = forceUpload;
            for (int i = 0; i < 9; i++)
            {
                frame[15 + i] = (byte)(i + 1);
            }
            setCRC(frame, 1, 23, 24);
            queueFrame(frame, 10);
            Thread.Sleep(2500);

            // data: counter, CRC-16 of the payload, up to 64 file bytes from slot 5
            for (int packetCounter = 1; packetCounter <= numberOfPackets; packetCounter++)
            {
                int offset = (packetCounter - 1) * 64;
                int length = Math.Min(64, firmwareData.Length - offset);
                frame = new byte[69];
                frame[1] = (byte)(packetCounter >> 8);
                frame[2] = (byte)packetCounter;
                Array.Copy(firmwareData, offset, frame, 5, length);
                setCRC(frame, 5, length, 3);
                queueFrame(frame, 10);

                numberOfPacketsSend++;
                EventDelegate handler = _DataPacketSend;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
                Thread.Sleep(125);
            }
        }

        /// <summary>
        /// Writes the CRC-16 of frame[start..start+length), high byte first, at frame[at].
        /// </summary>
        private static void setCRC(byte[] frame, int start, int length, int at)
        {
            byte[] tempData = new byte[length];
            Array.Copy(frame, start, tempData, 0, length);
            int crc16 = Crc8.CRC_16(tempData, length);
            frame[at] = (byte)(crc16 >> 8);
            frame[at + 1] = (byte)crc16;
        }
    }
}
