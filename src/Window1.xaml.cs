/*
 * A dialog where the user picks either a local IPv4 address or a serial port name. The caller
 * reads the choice through getIP or getComPort after the window closes. Cancel clears both values,
 * while OK leaves whatever the selection handlers last stored. The radio buttons switch which
 * combo box is enabled and clear the other box's selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.IO.Ports;

namespace R2_AddressSetter
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, INotifyPropertyChanged
    {
        private ObservableCollection<IPAddress> _Addresses;
        private IPAddress selectedIP;
        private string selectedcomport;

        public Window1()
        {
            InitializeComponent();

            _Addresses = new ObservableCollection<IPAddress>();

            NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface n in networks)
            {
                IPInterfaceProperties x = n.GetIPProperties();

                foreach (IPAddressInformation info in x.UnicastAddresses)
                {
                    if (!IPAddress.IsLoopback(info.Address) && info.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        // Adds through the property, which returns the collection created above,
                        // so no change notification is raised during construction.
                        Addresses.Add(info.Address);
                    }
                }
            }

            // Port names are read once here, so a port that appears after the window opens is not
            // listed.
            cb_serial.ItemsSource = SerialPort.GetPortNames();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The cancel path nulls both choices so the caller sees that nothing was chosen.
            selectedIP = null;
            selectedcomport = null;

            Close();
        }




        public ObservableCollection<IPAddress> Addresses
        {
            get
            {
                return _Addresses;
            }
            set
            {
                if (value != _Addresses)
                {
                    _Addresses = value;
                    NotifyPropertyChanged("Addresses");
                }
            }
        }

        protected internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Becomes null when the selection is cleared, since SelectedItem is then null.
            selectedIP = (sender as ComboBox).SelectedItem as IPAddress;
            bt_ok.IsEnabled = true;
        }

        public IPAddress getIP()
        {
            return selectedIP;
        }

        public string getComPort()
        {
            return selectedcomport;
        }

        private void bt_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting the index to -1 raises the ethernet SelectionChanged handler, which sets
                // selectedIP to null and enables OK.
                cb_ethernet.SelectedIndex = -1;
                cb_ethernet.IsEnabled = false;

                cb_serial.IsEnabled = true;
            }
            catch { }
        }

        private void RadioButton_Checked_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // This raises cb_serial_SelectionChanged, which sets selectedcomport to null.
                cb_serial.SelectedIndex = -1;

                cb_ethernet.IsEnabled = true;

                cb_serial.IsEnabled = false;
            }
            catch { }
        }

        private void cb_serial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            selectedcomport = (sender as ComboBox).SelectedItem as string;
            bt_ok.IsEnabled = true;
        }
    }
}
