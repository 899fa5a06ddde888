using System.Windows;
using System.Windows.Controls;
using System.Timers;

namespace R2_AddressSetter
{
    /// <summary>
    /// Interaktionslogik für WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        long counter = 0;

        public WaitWindow()
        {
            InitializeComponent();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so every touch of the
            // window goes through the Dispatcher. At 10 ms per tick, 200 ticks fill the bar in
            // about two seconds.
            Timer t1 = new Timer();
            t1.Interval = 10;
            t1.Elapsed += t1_Elapsed;
            t1.Start();
        }

        void t1_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Counted on the UI thread, so overlapping ticks neither lose a count nor close twice.
            Dispatcher.Invoke(() =>
            {
                counter++;
                progress.Value = counter;

                // 200 matches the progress bar Maximum, so changing one means changing the other.
                if(counter == 200)
                {
                    ((Timer)sender).Stop();
                    Close();
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
