// Stand-in for the 32feet.NET 3.x Bluetooth API that WELROTRAStream calls; no radio is reached.
// The remembered devices come from the setting BLUETOOTH_DEVICES, entries ADDRESS=HOST:PORT
// separated by ';', and the serial link to a device is a TCP connection to its HOST:PORT.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly string address;

        internal BluetoothAddress(string address)
        {
            this.address = address;
        }

        /// <summary>
        /// The address text as the setting wrote it.
        /// </summary>
        public override string ToString()
        {
            return address;
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable
    }

    public class BluetoothRadio
    {
        private static readonly BluetoothRadio primaryRadio = new BluetoothRadio();

        public static BluetoothRadio PrimaryRadio
        {
            get { return primaryRadio; }
        }

        public RadioMode Mode { get; set; }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairing succeeds with a remembered device, whatever the PIN.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return BluetoothClient.RememberedDevices().Exists(d => d[0] == device.ToString());
        }
    }

    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }
    }

    public class BluetoothClient
    {
        private TcpClient tcpClient;

        /// <summary>
        /// Each remembered device as its address and its HOST:PORT; none when the setting is unset.
        /// </summary>
        internal static List<string[]> RememberedDevices()
        {
            List<string[]> devices = new List<string[]>();
            string setting = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") ?? "";
            foreach (string entry in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                devices.Add(entry.Split(new char[] { '=' }, 2));
            }
            return devices;
        }

        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
            foreach (string[] device in RememberedDevices())
            {
                if (found.Count < maxDevices)
                {
                    found.Add(new BluetoothDeviceInfo(new BluetoothAddress(device[0])));
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Opens the link to the device's HOST:PORT; a refused connection throws as a failed link
        /// would.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            foreach (string[] device in RememberedDevices())
            {
                if (device[0] == remoteEP.Address.ToString())
                {
                    string[] hostPort = device[1].Split(':');
                    tcpClient = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
                    return;
                }
            }
            throw new SocketException((int)SocketError.HostNotFound);
        }

        public NetworkStream GetStream()
        {
            return tcpClient.GetStream();
        }

        /// <summary>
        /// Closes the link, if one was opened.
        /// </summary>
        public void Dispose()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
        }
    }
}
