/*
 * Drives fixtures from a WPF window over one of two links chosen at startup: a network link
 * through sp_fu_be, or a serial port framed as DMX512 at 250000 baud. A 30 ms timer sends the
 * 513-slot DMXDATA buffer, which the ten sliders edit through a movable channel offset. Buttons
 * send text commands by writing start code 186 and the command text into the same buffer, then
 * sending it 25 times. A serial firmware upload runs on two threads: comUploadHandler builds a
 * reboot command, a header frame and 64-byte data frames and queues copies of them, while
 * uploadSenderLoop dequeues one 69-byte frame about every 15 ms. The queue and every serial write
 * share thisLock, and UploaderThreadRunning is the stop signal that tab changes, window closing
 * and write failures clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ShopSpot_FirmwareUpdater_Backend;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;

namespace R2_AddressSetter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Address and port name come from the start dialog; at most one of them drives the link,
        /// and the address wins when both are set.
        /// </summary>
        System.Net.IPAddress ip = null;
        String comport = null;
        private sp_fu_be sp_obj;
        private System.Timers.Timer DMXTimer = null;
        /// <summary>
        /// Chooses between the network path through sp_obj and the serial path through DMX_Port in
        /// every sender and command handler.
        /// </summary>
        private bool ethernet = false;
        private System.IO.Ports.SerialPort DMX_Port = null;
        /// <summary>
        /// Guards the upload queue and serializes whole frames on the serial port between the timer
        /// worker and the upload sender.
        /// </summary>
        private object thisLock;
        private Queue<DataPackage> queue;  // queue holding the packages for serial data

        private Thread UploaderThread;
        /// <summary>
        /// Written by the UI thread, the upload thread and the sender thread; clearing it ends both
        /// uploadSenderLoop and the packet loop in comUploadHandler.
        /// </summary>
        private bool UploaderThreadRunning = false;

        private System.Diagnostics.Stopwatch uploadSW;

        /// <summary>
        /// Slot 0 is the start code and slots 1 to 512 are the channel values; command and upload
        /// frames reuse the first 69 slots of the same array.
        /// </summary>
        private byte[] DMXDATA;
        private byte[] FirmwareData;
        /// <summary>
        /// Six bytes from the chosen file's last write time: day, month, last two digits of the
        /// year, hour, minute, second.
        /// </summary>
        private byte[] timestamp;
        private String filename = "";
        /// <summary>
        /// Byte sum of the file modulo 256, added up as each file is opened; comUploadHandler
        /// recomputes its own sum into a local instead of reading this field.
        /// </summary>
        private byte crc;
        private Thread ComUploadThread;

        private System.Timers.Timer seqTimer;
        private byte seqvalue;

        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Window1 startwindow = new Window1();
            queue = new Queue<DataPackage>();

            // Blocks until the start dialog closes, so ip and comport are known before either link
            // is built.
            startwindow.ShowDialog();

            ip = startwindow.getIP();
            comport = startwindow.getComPort();

            thisLock = new object();  // lock to get thread safe methods

            if (ip != null)
            {
                try
                {
                    ethernet = true;
                    firmware_tab.IsEnabled = true;
                    // Network setup. DMXTimer is created here but not started;
                    // TabControl_SelectionChanged enables it when tab index 1 is selected.
                    sp_obj = new sp_fu_be(ip, 1);

                    DMXDATA = new byte[513];
                    DMXDATA[0] = 0x00; // same start code as in R2

                    DMXTimer = new System.Timers.Timer();
                    DMXTimer.Interval = 30;  // 30 ms
                    DMXTimer.Elapsed += new System.Timers.ElapsedEventHandler(DMXTimer_Elapsed);

                    TabCon.SelectedIndex = 1;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    MessageBox.Show("Network is already in use");
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    this.Close();
                }
            }
            else if (comport != null)
            {
                try
                {
                    ethernet = false;
                    firmware_tab.IsEnabled = true;
                    // 250000 baud with 8 data bits, no parity and two stop bits is the DMX512 line
                    // format, so each slot takes 11 bits on the wire.
                    DMX_Port = new System.IO.Ports.SerialPort(comport, 250000, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.Two);
                    DMX_Port.Open();

                    DMXDATA = new byte[513];
                    DMXDATA[0] = 0x00; // same start code as in R2

                    DMXTimer = new System.Timers.Timer();
                    DMXTimer.Interval = 30;  // 30 ms
                    DMXTimer.Elapsed += new System.Timers.ElapsedEventHandler(DMXTimer_Elapsed);

                    TabCon.SelectedIndex = 1;

                    // The stopwatch exists only on the serial path, which is the only path that
                    // starts uploadSenderLoop.
                    uploadSW = new System.Diagnostics.Stopwatch();
                    uploadSW.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    this.Close();
                }
            }
            else
            {
                // With neither an address nor a port from the dialog, the window closes at once.
                this.Close();
            }
        }

        /// <summary>
        /// Runs on its own thread during a serial upload. In each pass it takes at most one package
        /// under the lock, sends a break and the first 69 bytes, and then waits about 15 ms outside
        /// the lock, so timer frames from DMX_Worker can go out between upload frames.
        /// </summary>
        private void uploadSenderLoop()
        {
            while (UploaderThreadRunning)
            {
                lock (thisLock)    // lock the queue before executing the rest of the method.
                {
                    if (queue.Count > 0)
                    {
                        try
                        {
                            DataPackage data = queue.Dequeue();     // data to send over serial.
                            byte[] tempdata = data.data;
                            if (tempdata != null)
                            {

                                // The 1 ms break before each write marks the start of a new DMX
                                // frame for the receiver.
                                DMX_Port.BreakState = true;
                                Thread.Sleep(1);
                                DMX_Port.BreakState = false;
                                DMX_Port.Write(tempdata, 0, 69);
                            }
                        }
                        catch
                        {
                            // A failed write stops the sender, and with it the upload.
                            UploaderThreadRunning = false;
                        }
                    }
                }
                // Elapsed.Milliseconds is only the millisecond part of the time, which is enough
                // here because the wait ends after 15 ms.
                uploadSW.Reset();
                uploadSW.Start();
                while (uploadSW.Elapsed.Milliseconds < 15)
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Event is raised when the window is closed.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            if (sp_obj != null)
            {
                // Stops the network sender; the serial sender is stopped only through the flag
                // below.
                sp_obj.closeSenderThread(false);
            }

            UploaderThreadRunning = false;

            base.OnClosed(e);
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread, so ticks can overlap; serial
        /// writes are serialized by the lock in DMX_Worker.
        /// </summary>
        void DMXTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {


            if (ethernet)
            {
                // The network packet carries only the 512 channel values; the start code in slot 0
                // is dropped by copying from index 1.
                byte[] temp = new byte[512];
                Array.Copy(DMXDATA, 1, temp, 0, 512);
                sp_obj.sendACNPacket(temp, 512, 0);
            }
            else
            {
                // Sends a single frame per tick on a pool thread, so the timer thread never blocks
                // on the port.
                System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 1);
            }
        }

        /// <summary>
        /// Sends the buffer count times. A zero start code means a full 513-byte DMX frame; any
        /// other start code sends only 69 bytes, enough for commands and upload frames. At 11 bits
        /// per slot, 513 bytes take about 22.6 ms and 69 bytes about 3 ms, plus the 1 ms break and
        /// the 12 ms pause. DMXDATA is read at each frame, so rewriting it while a worker still
        /// runs changes what that worker sends next.
        /// </summary>
        private void DMX_Worker(object obj)
        {
            int counter = 0;
            int count = (int)obj;
            while (counter++ < count)
            {
                try
                {
                    int nr = 513;
                    if (DMXDATA[0] != 0)
                    {
                        nr = 69;
                    }
                    // Timer, command and upload frames share the port, so each frame goes out
                    // whole under the lock.
                    lock (thisLock)
                    {
                        DMX_Port.BreakState = true;
                        Thread.Sleep(1);
                        DMX_Port.BreakState = false;
                        DMX_Port.Write(DMXDATA, 0, nr);
                    }
                    // The pause is taken outside the lock so other senders can use the port
                    // between frames.
                    Thread.Sleep(12);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Keeps the address box in 1..512; an empty box is allowed so the user can type. For
        /// example "600" becomes "512" and "abc" becomes "1". Setting Text raises this handler
        /// again, and the corrected value passes.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int temp = 0;
            if (tx_number.Text == "") 
            {
                return;
            }
            if (!int.TryParse(tx_number.Text, out temp))
            {
                tx_number.Text = 1.ToString(); 
            }
            else if (temp > 512)
            {
                tx_number.Text = 512.ToString();
            }
            else if (temp < 1)
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Raises the address by one, up to 512; text that does not parse resets it to 1.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                if (temp < 512)
                {
                    temp = temp + 1;
                }
                tx_number.Text = temp.ToString();
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }


        }

        /// <summary>
        /// Lowers the address by one, down to 1; text that does not parse resets it to 1.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                if (temp >=  2)
                {
                    temp = temp - 1;
                }
                tx_number.Text = temp.ToString();
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Sends the address in tx_number to the device. Text that does not parse resets the box to
        /// 1 and sends nothing.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                tx_number.Text = temp.ToString();
                // transmit a new address.
                if (ethernet)
                {
                    sp_obj.sendSetAddress((ushort)temp);
                }
                else
                {
                    // The command text fills slots 1 to 21, so the address goes into slots 22 and
                    // 23, high byte first. For example, address 300 gives 0x01 and 0x2C.
                    DMXDATA[0] = 186;
                    char[] chars = "Set Fixed DMX Address".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    DMXDATA[22] = (byte)(temp >> 8);
                    DMXDATA[23] = (byte)temp;
                    // Repeats the frame 25 times; slot 0 stays 186, so timer frames also stay 69
                    // bytes long until something sets it back to zero.
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                }
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Sends the stop-address-setting command, with the text in slots 1 onward and the same 25
        /// repeats as the other commands.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            if (ethernet)
            {
                sp_obj.sendStopAddressSetting();
            }
            else
            {
                DMXDATA[0] = 186;
                char[] chars = "Stop Address Set".ToArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    DMXDATA[1 + i] = (byte)chars[i];
                }
                System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
            }
        }

        /// <summary>
        /// Maps a slider to a buffer slot through its Tag (1 to 10) and the offset box. Offset 1
        /// with slider 1 gives slot 1, and offset 503 with slider 10 gives slot 512, the last
        /// channel.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider sl = sender as Slider;
            int channel = int.Parse((String)sl.Tag);
            int offset = 0;
            if (!int.TryParse(tb_offset.Text, out offset))
            {
                return;  // the offset box is empty while the user types
            }
            DMXDATA[channel-1 + offset] = (byte)sl.Value;
        }

        /// <summary>
        /// Keeps the offset in 1..503 so the ten sliders never pass slot 512, relabels the sliders
        /// with channel numbers offset through offset+9, and loads their positions from those
        /// slots. Setting a slider value raises slider_ValueChanged, which writes the same value
        /// back. The catch swallows any failure from loading labels or sliders.
        /// </summary>
        private void tb_offset_TextChanged(object sender, TextChangedEventArgs e)
        {
            int temp = 0;
            if (tb_offset.Text == "") return;
            if (!int.TryParse(tb_offset.Text, out temp))
            {
                tb_offset.Text = 1.ToString();
                return;
            }
            else
            {
                if (temp > 503)
                {
                    tb_offset.Text = 503.ToString();
                    temp = 503;
                }
                else if (temp < 1)
                {
                    tb_offset.Text = 1.ToString();
                    temp = 1;
                }
            }
            try
            {
                label_1.Content = temp.ToString();
                label_2.Content = (temp + 1).ToString();
                label_3.Content = (temp + 2).ToString();
                label_4.Content = (temp + 3).ToString();
                label_5.Content = (temp + 4).ToString();
                label_6.Content = (temp + 5).ToString();
                label_7.Content = (temp + 6).ToString();
                label_8.Content = (temp + 7).ToString();
                label_9.Content = (temp + 8).ToString();
                label_10.Content = (temp + 9).ToString();
                slider_1.Value = DMXDATA[temp];
                slider_2.Value = DMXDATA[temp + 1];
                slider_3.Value = DMXDATA[temp + 2];
                slider_4.Value = DMXDATA[temp + 3];
                slider_5.Value = DMXDATA[temp + 4];
                slider_6.Value = DMXDATA[temp + 5];
                slider_7.Value = DMXDATA[temp + 6];
                slider_8.Value = DMXDATA[temp + 7];
                slider_9.Value = DMXDATA[temp + 8];
                slider_10.Value = DMXDATA[temp + 9];
            }
            catch
            {

            }
        }

        /// <summary>
        /// Steps the offset up by one, up to 503; text that does not parse counts as 0 and becomes
        /// 1.
        /// </summary>
        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            int temp = 0;
            int.TryParse(tb_offset.Text, out temp);
            if (temp >= 503)
            {
                return;
            }
            else
            {
                tb_offset.Text = (temp + 1).ToString();
            }
        }

        /// <summary>
        /// Steps the offset down by one, stopping at 1.
        /// </summary>
        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            int temp = 0;
            int.TryParse(tb_offset.Text, out temp);
            if (temp <= 1)
            {
                return;
            }
            else
            {
                tb_offset.Text = (temp - 1).ToString();
            }
        }

        /// <summary>
        /// Zeroes every slot, including the start code, which sets the timer back to full 513-byte
        /// frames, and moves the visible sliders to 0.
        /// </summary>
        private void Button_Click_7(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 513; i++)
            {
                DMXDATA[i] = 0;
            }
            slider_1.Value = 0;
            slider_2.Value = 0;
            slider_3.Value = 0;
            slider_4.Value = 0;
            slider_5.Value = 0;
            slider_6.Value = 0;
            slider_7.Value = 0;
            slider_8.Value = 0;
            slider_9.Value = 0;
            slider_10.Value = 0;
        }

        /// <summary>
        /// Sets every channel to 255 but leaves the start code in slot 0 as it is.
        /// </summary>
        private void Button_Click_8(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 512; i++)
            {
                DMXDATA[i + 1] = 255;
            }
            slider_1.Value = 255;
            slider_2.Value = 255;
            slider_3.Value = 255;
            slider_4.Value = 255;
            slider_5.Value = 255;
            slider_6.Value = 255;
            slider_7.Value = 255;
            slider_8.Value = 255;
            slider_9.Value = 255;
            slider_10.Value = 255;
        }

        /// <summary>
        /// Leaving for tab 0 or 2 stops the timer and signals the upload sender to stop. Every
        /// selection change shows the modal WaitWindow. Entering tab 1 zeroes the buffer, including
        /// slot 0, and restarts the timer.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabCon = sender as TabControl;
            if (tabCon.SelectedIndex == 0 || tabCon.SelectedIndex == 2)
            {
                DMXTimer.Enabled = false;
                try
                {
                    UploaderThreadRunning = false;
                }
                catch (Exception)
                {
                }
            }
            try
            {
                WaitWindow ww = new WaitWindow();
                ww.Owner = this;
                ww.ShowDialog();
            }
            catch (Exception)
            {
            }
            if(tabCon.SelectedIndex == 1)
            {
                for (int i = 0; i < 513; i++)
                {
                    DMXDATA[i] = 0;
                }
                slider_1.Value = 0;
                slider_2.Value = 0;
                slider_3.Value = 0;
                slider_4.Value = 0;
                slider_5.Value = 0;
                slider_6.Value = 0;
                slider_7.Value = 0;
                slider_8.Value = 0;
                slider_9.Value = 0;
                slider_10.Value = 0;
                DMXTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Loads the chosen firmware file into FirmwareData and records its size, its last write
        /// time as six bytes in timestamp, and the byte sum in crc.
        /// </summary>
        private void bt_Openfile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "ELVABEX ShopSpot Files (*.binary)|*.binary";
            dialog.InitialDirectory = Environment.CurrentDirectory;
            dialog.Title = "Please select a firmware file to upload.";

            if (dialog.ShowDialog() == true)
            {
               
                timestamp = new byte[6];
                lb_filename.Text = dialog.FileName;
                filename = dialog.FileName;
                FileInfo info = new FileInfo(dialog.FileName);
                lb_timestamp.Content = info.LastWriteTime.ToString();
                timestamp[0] = (byte)info.LastWriteTime.Day;
                timestamp[1] = (byte)info.LastWriteTime.Month;
                // Takes the last two digits of the four-digit year as a number, so the year fits
                // in one byte.
                timestamp[2] = Convert.ToByte(info.LastWriteTime.Year.ToString().Substring(2,2));
                timestamp[3] = (byte)info.LastWriteTime.Hour;
                timestamp[4] = (byte)info.LastWriteTime.Minute;
                timestamp[5] = (byte)info.LastWriteTime.Second;
                lb_filesize.Content = info.Length.ToString()+" bytes";
                FirmwareData = File.ReadAllBytes(dialog.FileName);
                for (int i = 0; i < info.Length; i++)
                {
                    crc = (byte)(crc + FirmwareData[i]);
                }
            }
        }

        /// <summary>
        /// Starts an upload on the chosen link; the start button stays disabled until the upload
        /// reports Done or ends.
        /// </summary>
        private void bt_start_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to upload until a file is chosen.
            if (FirmwareData == null)
            {
                return;
            }
            this.Dispatcher.Invoke(new Action(() =>
                {
                    bt_start.IsEnabled = false;
                }), DispatcherPriority.Normal, new object[] { });

            if (ethernet)
            {
                if (sp_obj != null)
                {
                    sp_obj.setFileName(filename);
                    if (cb_force.IsChecked == true)
                    {
                        sp_obj.SetForceUpload(true);
                    }
                    else
                    {
                        sp_obj.SetForceUpload(false);
                    }
                    // On the network path, progress is driven by the _DataPacketSend event rather
                    // than by a loop here.
                    progress.Maximum = sp_obj.Get_numberOfPackets();
                    progress.Minimum = 0;
                    // The event is static, so the handler is removed before it is added again, and
                    // repeated uploads keep one subscription.
                    sp_fu_be._DataPacketSend -= new EventDelegate(sp_fu_be__DataPacketSend);
                    sp_fu_be._DataPacketSend += new EventDelegate(sp_fu_be__DataPacketSend);
                    sp_obj.StartUpload();
                }
            }
            else
            {
                // Serial progress counts 50 units for the reboot phase plus 10 for each data
                // packet, with the packet count rounded up as in comUploadHandler.
                progress.Maximum = (((FirmwareData.Length + 63) / 64) * 10) + 50;
                progress.Minimum = 0;
                progress.Value = 0;
                bt_start.IsEnabled = false;
                // The upload runs on its own thread so the UI stays responsive during the
                // multi-second sleeps; Start() passes null as the unused context.
                ComUploadThread = new Thread(comUploadHandler);
                ComUploadThread.Start();
            }
        }

        /// <summary>
        /// Builds the serial upload frames and pushes copies of them to the queue. First it queues
        /// the reboot command 50 times and waits 5 s. Then it sends a header frame as packet 0,
        /// followed by one frame per 64-byte chunk, each queued 10 times. Each frame is 69 bytes:
        /// start code, two counter bytes, two CRC bytes and 64 data bytes.
        /// </summary>
        private void comUploadHandler(Object context)
        {
            // The byte sum for the header is recomputed here from zero on each upload.
            byte crc = 0;
            for (int i = 0; i < FirmwareData.Length; i++)
            {
                crc += FirmwareData[i];
            }
            // Starts the sender before anything is queued so frames go out as soon as they arrive.
            UploaderThread = new Thread(this.uploadSenderLoop);
            UploaderThread.Priority = ThreadPriority.AboveNormal;
            UploaderThreadRunning = true;
            UploaderThread.Start();
            int packetCounter = 0;
            // Rounds up: for example 1000 bytes gives 15 full chunks plus 40 bytes, so 16 packets.
            int nr_of_packets = FirmwareData.Length / 64;
            if ((FirmwareData.Length % 64) > 0)
            {
                nr_of_packets++;
            }
            byte forceUpload = 0;
            // The checkbox belongs to the UI thread, so it is read through the dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
                {
                    if (cb_force.IsChecked == true)
                    {
                        forceUpload = 1;
                    }
                }), DispatcherPriority.Normal, new object[] { });

            int file_offset = 0;
            do
            {
                if (packetCounter == 0)
                {
                    DMXDATA[0] = 186;
                    char[] chars = "Reboot ShopSpot".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    DataPackage data = new DataPackage();
                    // Each queued package holds its own copy, as DMXDATA is rewritten while
                    // earlier packets still wait in the queue.
                    data.data = (byte[])DMXDATA.Clone();
                    data.size = 69;
                    for (int i = 0; i < 50; i++)
                    {
                        lock (thisLock)
                        {
                            queue.Enqueue(data);
                        }
                    }
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Value = 50;
                        lb_progress.Content = (50).ToString() + " of " + ((nr_of_packets * 10) + 50).ToString();
                    }), DispatcherPriority.Normal, new object[] { });
                    // Gives the device time to restart before the header frame is built.
                    Thread.Sleep(5000);
                }
                // Header layout: counter 0, file length, packet count, byte sum, the six timestamp
                // bytes, force flag, the fixed bytes 1 to 9, and then Crc8.CRC_16 over slots 1 to
                // 23 in slots 24 and 25, high byte first.
                if (packetCounter == 0)
                {
                    DMXDATA[0] = 0x00; // same start code as in R2
                    DMXDATA[1] = (byte)(packetCounter >> 8);
                    DMXDATA[2] = (byte)packetCounter;
                    // Only the low 16 bits of the length fit in slots 3 and 4.
                    DMXDATA[3] = (byte)(FirmwareData.Length >> 8);
                    DMXDATA[4] = (byte)FirmwareData.Length;
                    DMXDATA[5] = (byte)(nr_of_packets >> 8);
                    DMXDATA[6] = (byte)nr_of_packets;
                    DMXDATA[7] = crc;
                    DMXDATA[8] = timestamp[0];
                    DMXDATA[9] = timestamp[1];
                    DMXDATA[10] = timestamp[2];
                    DMXDATA[11] = timestamp[3];
                    DMXDATA[12] = timestamp[4];
                    DMXDATA[13] = timestamp[5];
                    DMXDATA[14] = forceUpload;
                    DMXDATA[15] = 0x01;
                    DMXDATA[16] = 0x02;
                    DMXDATA[17] = 0x03;
                    DMXDATA[18] = 0x04;
                    DMXDATA[19] = 0x05;
                    DMXDATA[20] = 0x06;
                    DMXDATA[21] = 0x07;
                    DMXDATA[22] = 0x08;
                    DMXDATA[23] = 0x09;
                    byte[] tempData = new byte[23];
                    for (int i = 0; i < 23; i++)
                    {
                        tempData[i] = DMXDATA[i + 1];
                    }

                    int crc16tmp = Crc8.CRC_16(tempData, 23);
                    DMXDATA[24] = (byte)(crc16tmp >> 8);
                    DMXDATA[25] = (byte)crc16tmp;
                }
                else
                {
                    DMXDATA[0] = 0x00; // same start code as in R2
                    DMXDATA[1] = (byte)(packetCounter >> 8);
                    DMXDATA[2] = (byte)packetCounter;
                    // A full chunk copies 64 bytes to slots 5 to 68. Its CRC goes in slots 3 and
                    // 4, and file_offset moves on by 64.
                    if ((FirmwareData.Length - file_offset) >= (64))
                    {
                        byte[] tempData = new byte[64];
                        Array.Copy(FirmwareData, file_offset, tempData, 0, 64);
                        Array.Copy(FirmwareData, file_offset, DMXDATA, 5, 64);
                        int tempInt = Crc8.CRC_16(tempData, 64);
                        DMXDATA[3] = (byte)(tempInt >> 8);
                        DMXDATA[4] = (byte)(tempInt);
                        file_offset = file_offset + 64;
                    }
                    else
                    {
                        // The tail chunk is the remainder of length modulo 64; for 1000 bytes that
                        // is 40 bytes starting at offset 960, which brings file_offset to the file
                        // length and ends the loop.
                        byte[] tempData = new byte[64];
                        Array.Copy(FirmwareData, file_offset, tempData, 0, (FirmwareData.Length % 64));
                        Array.Copy(FirmwareData, file_offset, DMXDATA, 5, (FirmwareData.Length % 64));
                        int tempInt = Crc8.CRC_16(tempData, (FirmwareData.Length % 64));
                        DMXDATA[3] = (byte)(tempInt >> 8);
                        DMXDATA[4] = (byte)(tempInt);
                        file_offset = file_offset + (FirmwareData.Length % 64);
                    }
                }
                DataPackage data2 = new DataPackage();
                data2.data = (byte[])DMXDATA.Clone();
                data2.size = 69;
                // Each packet is queued 10 times, and each data packet adds 10 progress units.
                for (int i = 0; i < 10; i++)
                {
                    lock (thisLock)
                    {
                        queue.Enqueue(data2);
                    }
                }
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Packet p shows p*10+50 units; for the 1000-byte file, packet 16 reaches 210,
                    // the maximum.
                    progress.Value = (packetCounter * 10) + 50;
                    lb_progress.Content = (50 + (packetCounter * 10)).ToString() + " of " + ((nr_of_packets * 10) + 50).ToString();
                }), DispatcherPriority.Normal, new object[] { });

                if (packetCounter == 0)
                {
                    // A longer pause after the header than between data packets.
                    Thread.Sleep(2500);
                }
                else
                {
                    Thread.Sleep(125);
                }
                packetCounter = packetCounter + 1;
            } while ((file_offset < FirmwareData.Length) && UploaderThreadRunning);
            // The code waits for the queue to drain before stopping the sender, so the queued
            // repeats still go out. A tab switch, closing the window or a failed write stops the
            // sender, and the upload ends without Done.
            while (queue.Count > 0 && UploaderThreadRunning)
            {
                Thread.Sleep(1);
            }
            // The flag is still set only if the queue drained without a stop signal, which decides
            // between "Done" and "Stopped".
            bool sent = UploaderThreadRunning;
            UploaderThreadRunning = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                bt_start.IsEnabled = true;
                lb_progress.Content = sent ? "Done" : "Stopped";
            }), DispatcherPriority.Normal, new object[] { });
        }

        /// <summary>
        /// Raised by sp_fu_be for each packet sent on the network path; the UI update is marshalled
        /// to the dispatcher. The upload shows "Done" once the sent count reaches the total.
        /// </summary>
        void sp_fu_be__DataPacketSend(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
                {
                    progress.Value = sp_obj.Get_numberOfPacketsSend();
                    if (sp_obj.Get_numberOfPacketsSend() >= sp_obj.Get_numberOfPackets())
                    {
                        lb_progress.Content = "Done";
                        bt_start.IsEnabled = true;
                    }
                    else
                    {
                        lb_progress.Content = sp_obj.Get_numberOfPacketsSend().ToString() + " of " + sp_obj.Get_numberOfPackets().ToString();
                    }
                }), DispatcherPriority.Normal, new object[] { });
            
        }

        /// <summary>
        /// Sends the UnlinkFast command. The address box must parse, although its value is not
        /// sent; a parse failure resets it to 1 and sends nothing.
        /// </summary>
        private void Button_Click_9(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                tx_number.Text = temp.ToString();
                if (ethernet)
                {
                    sp_obj.sendUnlinkFast();
                }
                else
                {
                    DMXDATA[0] = 186;
                    char[] chars = "Set UnlinkFast".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                }
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Each press stops the previous 5 ms timer and starts a new one.
        /// </summary>
        private void Button_Click_10(object sender, RoutedEventArgs e)
        {
            if (seqTimer != null)
            {
                seqTimer.Stop();
            }
            seqTimer = new System.Timers.Timer();
            seqTimer.Elapsed += new System.Timers.ElapsedEventHandler(seqTimer_Elapsed);
            seqTimer.Interval = 5;
            seqTimer.Start();
        }

        /// <summary>
        /// Sweeps slider 1 upward; seqvalue is a byte, so 255 wraps to 0. Each step runs
        /// slider_ValueChanged, which updates the buffer slot under slider 1.
        /// </summary>
        void seqTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                slider_1.Value = seqvalue++;
            }), DispatcherPriority.Normal, new object[] { });
        }

        /// <summary>
        /// Sends the ClearDefaultV command; as in the other command handlers, the address box must
        /// parse first.
        /// </summary>
        private void Button_Click_11(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                tx_number.Text = temp.ToString();
                if (ethernet)
                {
                    sp_obj.SendString("ClearDefaultV");
                }
                else
                {
                    DMXDATA[0] = 186;
                    char[] chars = "ClearDefaultV".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                }
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Sends the DisableCRMX command; the button for it is hidden until Ctrl+T is pressed.
        /// </summary>
        private void Button_Click_12(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = int.Parse(tx_number.Text);
                tx_number.Text = temp.ToString();
                if (ethernet)
                {
                    sp_obj.SendString("DisableCRMX");
                }
                else
                {
                    DMXDATA[0] = 186;
                    char[] chars = "DisableCRMX".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                }
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

        /// <summary>
        /// Requires Control alone as the modifier, so Ctrl+Shift+T does not show the button.
        /// </summary>
        private void TabCon_KeyDown(object sender, KeyEventArgs e)
        {
            if(Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.T)
            {
                bt_disableCRMX.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Sends StorePreset and then asks for confirmation. Yes sends ConfirmStore; No sends the
        /// stop-address-setting command. On the serial path the buffer is rewritten while the
        /// earlier 25-frame worker may still be sending.
        /// </summary>
        private void Button_Click_13(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ethernet)
                {
                    sp_obj.SendString("StorePreset");
                }
                else
                {
                    DMXDATA[0] = 186;
                    char[] chars = "StorePreset".ToArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DMXDATA[1 + i] = (byte)chars[i];
                    }
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                }
                MessageBoxResult result = MessageBox.Show("Confirm store command", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    if (ethernet)
                    {
                        sp_obj.SendString("ConfirmStore");
                    }
                    else
                    {
                        DMXDATA[0] = 186;
                        char[] chars = "ConfirmStore".ToArray();
                        for (int i = 0; i < chars.Length; i++)
                        {
                            DMXDATA[1 + i] = (byte)chars[i];
                        }
                        System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                    }
                }
                else
                {
                    if (ethernet)
                    {
                        sp_obj.sendStopAddressSetting();
                    }
                    else
                    {
                        DMXDATA[0] = 186;
                        char[] chars = "Stop Address Set".ToArray();
                        for (int i = 0; i < chars.Length; i++)
                        {
                            DMXDATA[1 + i] = (byte)chars[i];
                        }
                        System.Threading.ThreadPool.UnsafeQueueUserWorkItem(new System.Threading.WaitCallback(DMX_Worker), 25);
                    }
                }
            }
            catch
            {
                tx_number.Text = 1.ToString();
            }
        }

    }
}
