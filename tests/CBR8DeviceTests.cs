/*
 * Drives CBR8Device end to end by pointing BLUETOOTH_DEVICES at a loopback port. That port has
 * either an Amplifier serving on it, no listener at all, or a bare listener that the test accepts
 * on itself. The first test runs impedance, start, notch, gain, the sample wait, stop and the
 * reads. The others check failed connects, stop before start, and that a new connect or Dispose
 * closes the previous link.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BR8Amplifier;
using Selteno;
using Xunit;

namespace tests
{
    /// <summary>
    /// CBR8Device as the host program joins it, over the Bluetooth stand-in and the amplifier
    /// stand-in. The tests here set BLUETOOTH_DEVICES, so they share one class and run in turn.
    /// </summary>
    public class CBR8DeviceTests
    {
        [Fact]
        public unsafe void RunsTheJobsAgainstTheAmplifier()
        {
            int[] expectedImpedance = { 10, 20, 300, 4000, 5, 60, 700, 8000, 9 };
            // Port 0 lets the system choose a free port, which is read back through Port; the
            // background thread lets the test process end while Run loops.
            Amplifier amplifier = new Amplifier(0, expectedImpedance);
            new Thread(amplifier.Run) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", "0080980E3977=127.0.0.1:" + amplifier.Port);

            CBR8Device device = new CBR8Device(0);
            Assert.True(device.connect("0080980E3977"), device.getLastError());
            int[] impedance = new int[9];
            fixed (int* pImpedance = impedance)
            {
                Assert.True(device.getImpedanceOfflineSignal(pImpedance), device.getLastError());
            }
            Assert.Equal(expectedImpedance, impedance);

            Assert.True(device.start(24, 1000, 8, 6), device.getLastError());
            Assert.True(device.setNotchFilter(true, false), device.getLastError());
            Assert.True(device.setGain(8), device.getLastError());
            Stopwatch wait = Stopwatch.StartNew();
            // Waits at most 10 seconds; this loop does not fail by itself, and only the later
            // assert on pending does.
            while (device.getPendingSamplesCount() < 64 && wait.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(10);
            }
            // stop runs on a task so that a hang fails the assert after 10 seconds instead of
            // blocking the test.
            Task<bool> stopping = Task.Run(() => device.stop());
            Assert.True(stopping.Wait(10000) && stopping.Result, device.getLastError());

            int pending = (int)device.getPendingSamplesCount();
            Assert.True(pending >= 64);
            // Sized for pending + 1 samples of 8 floats each, so the overlong request below still
            // stays inside the buffer.
            float[] data = new float[8 * (pending + 1)];
            fixed (float* pData = data)
            {
                // All or nothing: one sample too many takes none.
                Assert.False(device.getData(pData, pending + 1));
                Assert.Equal(pending, (int)device.getPendingSamplesCount());
                Assert.True(device.getData(pData, pending));
            }
            Assert.Equal(0u, device.getPendingSamplesCount());
            Assert.Equal(0, device.getDataLostCount());
            Assert.Contains(data, v => v != 0);
            Assert.All(data, v => Assert.InRange(Math.Abs(v), 0, 2.4f / 1365));
            device.Dispose();
        }

        [Fact]
        public void ConnectFailsForAnUnknownAddressAndForADeviceThatDoesNotAnswer()
        {
            // Starting and then stopping a listener yields a port with nobody listening on it, so
            // connecting to it is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", "0080980E3977=127.0.0.1:" + port);

            CBR8Device device = new CBR8Device(0);
            // The last digit differs from the address in the setting, so this device is not among
            // the remembered ones.
            Assert.False(device.connect("0080980E3978"));
            Assert.EndsWith("Bluetooth address 0080980E3978 seems not valid.", device.getLastError());
            Assert.False(device.connect("0080980E3977"));
            Assert.Contains("device 0080980E3977:System.Exception: ", device.getLastError());
        }

        [Fact]
        public void StopBeforeStartFailsAndReconnectOrDisposeClosesTheLink()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", "0080980E3977=127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);

            CBR8Device device = new CBR8Device(0);
            Assert.False(device.stop());
            Assert.True(device.connect("0080980E3977"), device.getLastError());
            Socket first = listener.AcceptSocket();
            Assert.True(device.connect("0080980E3977"), device.getLastError());
            Socket second = listener.AcceptSocket();
            // The first link should end when connecting again, and the second on Dispose, so
            // Receive then returns 0 bytes; the 5-second timeout makes a link left open throw
            // instead of hanging.
            first.ReceiveTimeout = second.ReceiveTimeout = 5000;
            Assert.Equal(0, first.Receive(new byte[1]));
            device.Dispose();
            Assert.Equal(0, second.Receive(new byte[1]));
            listener.Stop();
        }
    }
}
