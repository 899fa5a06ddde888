using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ShopSpot_FirmwareUpdater_Backend;
using Xunit;

// All tests that bind 127.0.0.1:5568 and 127.0.0.2:5568 stay in this one class, so they run one
// after another.
public class sp_fu_beTests : IDisposable
{
    private UdpClient receiver;
    private sp_fu_be sp_obj;

    public sp_fu_beTests()
    {
        // The constructor of sp_fu_be reads this variable, so it must be set first; it sends
        // packets unicast to the receiver instead of to the universe's multicast group.
        Environment.SetEnvironmentVariable("SACN_TARGET", "127.0.0.2");
        receiver = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 5568));
        // Without a timeout a missing packet would hang the test. In the upload test the last
        // reboot frame arrives about 750 ms in (50 × 15 ms), and the header is queued at 5 s, so
        // the gap stays under this limit.
        receiver.Client.ReceiveTimeout = 5000;
        sp_obj = new sp_fu_be(IPAddress.Parse("127.0.0.1"), 1);
    }

    public void Dispose()
    {
        // Passing false drops frames still queued, so Join waits only for the current loop step.
        sp_obj.closeSenderThread(false);
        receiver.Close();
    }

    private byte[] Receive()
    {
        IPEndPoint from = null;
        return receiver.Receive(ref from);
    }

    // Slots of a received packet: start code at [0], then the DMX slots.
    private static byte[] Slots(byte[] packet)
    {
        // The E1.31 header takes 125 bytes, so slots[0] is the start code; a 638-byte packet gives
        // 513 slots.
        byte[] slots = new byte[packet.Length - 125];
        Array.Copy(packet, 125, slots, 0, slots.Length);
        return slots;
    }

    private static int Word(byte[] p, int at)
    {
        return (p[at] << 8) | p[at + 1];
    }

    [Fact]
    public void Levels_go_out_as_E131_packets()
    {
        byte[] levels = new byte[512];
        for (int i = 0; i < 512; i++)
        {
            levels[i] = (byte)(i * 7);
        }
        sp_obj.sendACNPacket(levels, 512, 0);
        byte[] p = Receive();

        // 638 is 126 bytes of header and start code plus 512 levels. Each flags-and-length word is
        // 0x7000 OR the byte count from that layer's offset to the end of the packet.
        Assert.Equal(638, p.Length);
        Assert.Equal(0x0010, Word(p, 0));
        Assert.Equal(0, Word(p, 2));
        Assert.Equal(Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0"), p[4..16]);
        Assert.Equal(0x7000 | (638 - 16), Word(p, 16));
        Assert.Equal(new byte[] { 0, 0, 0, 4 }, p[18..22]);
        Assert.Equal(0x7000 | (638 - 38), Word(p, 38));
        Assert.Equal(new byte[] { 0, 0, 0, 2 }, p[40..44]);
        Assert.Equal(100, p[108]);
        Assert.Equal(0, p[112]);
        Assert.Equal(1, Word(p, 113));
        Assert.Equal(0x7000 | (638 - 115), Word(p, 115));
        Assert.Equal(2, p[117]);
        Assert.Equal(0xA1, p[118]);
        Assert.Equal(0, Word(p, 119));
        // Word 119 is the first property address (0) and word 121 the increment (1); word 123
        // counts the start code plus 512 slots.
        Assert.Equal(1, Word(p, 121));
        Assert.Equal(513, Word(p, 123));
        Assert.Equal(0, p[125]);
        Assert.Equal(levels, p[126..]);

        sp_obj.sendACNPacket(levels, 512, 0);
        byte[] next = Receive();
        // The sequence byte goes up by one on each send and wraps as a byte. The CID stays fixed
        // for one instance.
        Assert.Equal((byte)(p[111] + 1), next[111]);
        Assert.Equal(p[22..38], next[22..38]);
    }

    [Fact]
    public void Set_address_queues_the_command_25_times()
    {
        sp_obj.sendSetAddress(300);
        for (int i = 0; i < 25; i++)
        {
            byte[] slots = Slots(Receive());
            Assert.Equal(69, slots.Length);
            Assert.Equal(186, slots[0]);
            Assert.Equal("Set Fixed DMX Address", Encoding.ASCII.GetString(slots, 1, 21));
            // 300 is 0x012C, so the high byte is 0x01 and the low byte is 0x2C.
            Assert.Equal(0x01, slots[22]);
            Assert.Equal(0x2C, slots[23]);
        }
        // All 25 copies have been read, so the queue is empty; the shorter timeout makes the
        // expected SocketException come sooner.
        receiver.Client.ReceiveTimeout = 500;
        Assert.Throws<SocketException>(() => Receive());
    }

    [Fact]
    public void Other_commands_send_their_text()
    {
        sp_obj.sendStopAddressSetting();
        sp_obj.sendUnlinkFast();
        sp_obj.SendString("StorePreset");
        // The queue is sent first in, first out, so all 25 copies of each command arrive before
        // the next command.
        foreach (string text in new[] { "Stop Address Set", "Set UnlinkFast", "StorePreset" })
        {
            byte[] expected = new byte[69];
            expected[0] = 186;
            Encoding.ASCII.GetBytes(text, 0, text.Length, expected, 1);
            for (int i = 0; i < 25; i++)
            {
                Assert.Equal(expected, Slots(Receive()));
            }
        }
    }

    [Fact]
    public void Firmware_upload_sends_reboot_header_and_data()
    {
        string path = Path.GetTempFileName();
        byte[] file = new byte[100];
        for (int i = 0; i < file.Length; i++)
        {
            file[i] = (byte)(i * 3 + 1);
        }
        File.WriteAllBytes(path, file);
        File.SetLastWriteTime(path, new DateTime(2024, 3, 15, 13, 45, 30));
        int events = 0;
        EventDelegate counter = (sender, e) => Interlocked.Increment(ref events);
        sp_fu_be._DataPacketSend += counter;
        try
        {
            sp_obj.setFileName(path);
            sp_obj.SetForceUpload(true);
            Assert.Equal(2, sp_obj.Get_numberOfPackets());
            sp_obj.StartUpload();

            for (int i = 0; i < 50; i++)
            {
                byte[] slots = Slots(Receive());
                Assert.Equal(186, slots[0]);
                Assert.Equal("Reboot ShopSpot", Encoding.ASCII.GetString(slots, 1, 15));
            }
            byte sum = 0;
            foreach (byte b in file)
            {
                sum += b;
            }
            for (int i = 0; i < 10; i++)
            {
                byte[] slots = Slots(Receive());
                // The counter is 0. The 100-byte length is 0x0064, followed by 2 packets, the byte
                // sum, 15/3/24/13/45/30 from the write time, force flag 1, and 1 to 9.
                Assert.Equal(new byte[] { 0, 0, 0, 0, 100, 0, 2, sum, 15, 3, 24, 13, 45, 30, 1, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, slots[0..24]);
                Assert.Equal(Crc8.CRC_16(slots[1..24], 23), Word(slots, 24));
            }
            for (int packet = 1; packet <= 2; packet++)
            {
                // 100 bytes split into 64 and 36; the second frame's zero tail is not checked.
                byte[] payload = packet == 1 ? file[0..64] : file[64..100];
                for (int i = 0; i < 10; i++)
                {
                    byte[] slots = Slots(Receive());
                    Assert.Equal(0, slots[0]);
                    Assert.Equal(packet, Word(slots, 1));
                    Assert.Equal(Crc8.CRC_16(payload, payload.Length), Word(slots, 3));
                    Assert.Equal(payload, slots[5..(5 + payload.Length)]);
                }
            }
            // Each event fires right after its packet's 10 frames are queued, so both events have
            // fired before the last data frame arrives.
            Assert.Equal(2, events);
            Assert.Equal(sp_obj.Get_numberOfPackets(), sp_obj.Get_numberOfPacketsSend());
        }
        finally
        {
            // The event is static, so the handler must be removed or it would keep counting for
            // other instances.
            sp_fu_be._DataPacketSend -= counter;
            File.Delete(path);
        }
    }

    [Fact]
    public void Second_instance_on_the_same_address_throws()
    {
        Assert.Throws<SocketException>(() => new sp_fu_be(IPAddress.Parse("127.0.0.1"), 1));
    }
}

public class Crc8Tests
{
    [Fact]
    public void CRC_16_is_CCITT_FALSE()
    {
        // 0x29B1 is the standard check value of CRC-16/CCITT-FALSE for the ASCII bytes
        // "123456789".
        Assert.Equal(0x29B1, Crc8.CRC_16(Encoding.ASCII.GetBytes("123456789"), 9));
    }
}
