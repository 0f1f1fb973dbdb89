// Stand-in for the BR8 amplifier, not the device itself: it listens on 127.0.0.1:PORT, serves one
// link after another, answers the 5-byte commands that WELROTRAStream writes and streams frames of
// sines, channel c at c + 1 Hz. Run it as: dotnet run --project stubs/BR8Amplifier -- PORT [nine
// impedance values].
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BR8Amplifier
{
    public class Amplifier
    {
        /// <summary>
        /// Peak of each sine in counts, about an eighth of the 24-bit full scale.
        /// </summary>
        const double Amplitude = 1000000;

        private readonly TcpListener listener;
        private readonly int[] impedance;
        private readonly object writeLock = new object();
        private volatile bool streaming;
        private Thread streamer;

        public Amplifier(int port, int[] impedance)
        {
            this.impedance = impedance;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            int[] impedance = new int[9];
            for (int i = 0; i < 9 && i + 1 < args.Length; i++)
            {
                impedance[i] = int.Parse(args[i + 1]);
            }
            Amplifier amplifier = new Amplifier(int.Parse(args[0]), impedance);
            Console.WriteLine("BR8 stand-in listening on 127.0.0.1:" + amplifier.Port);
            amplifier.Run();
        }

        /// <summary>
        /// Serves one link after another, for ever.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("link opened");
                    Serve(client.GetStream());
                    Console.WriteLine("link closed");
                }
            }
        }

        private void Serve(NetworkStream link)
        {
            byte[] command = new byte[5];
            try
            {
                while (true)
                {
                    link.ReadExactly(command, 0, 5);
                    switch (command[1])
                    {
                        case 0x07:
                            StopStreaming();
                            int resolution = (command[2] >> 4) == 0 ? 24 : 16;
                            int rate = 1 << (command[2] & 0x0F);
                            int channelCode = command[3] & 0x0F;
                            Console.WriteLine("start: " + resolution + "-bit, " + rate + " Hz, " + (1 << channelCode) +
                                " channels, gain code " + (command[3] >> 4));
                            streaming = true;
                            streamer = new Thread(() => StreamFrames(link, resolution, rate, channelCode));
                            streamer.Start();
                            break;
                        case 0x02:
                            Console.WriteLine("gain code " + (command[3] >> 4));
                            break;
                        case 0x04:
                            Console.WriteLine("notch off");
                            break;
                        case 0x05:
                            Console.WriteLine("notch " + (command[2] == 0 ? "60" : "50") + " Hz");
                            break;
                        case 0x01:
                            Console.WriteLine("impedance");
                            byte[] reply = new byte[30];
                            reply[0] = 0xFE;
                            reply[1] = 0x20;
                            for (int i = 0; i < 9; i++)
                            {
                                reply[2 + 3 * i] = (byte)i;
                                reply[3 + 3 * i] = (byte)(impedance[i] >> 8);
                                reply[4 + 3 * i] = (byte)impedance[i];
                            }
                            reply[29] = 0xFF;
                            lock (writeLock)
                            {
                                link.Write(reply, 0, 30);
                            }
                            break;
                        case 0x00:
                            Console.WriteLine("stop");
                            StopStreaming();
                            break;
                        default:
                            Console.WriteLine("unknown command " + command[1].ToString("X2"));
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // The link was closed.
            }
            StopStreaming();
        }

        private void StopStreaming()
        {
            streaming = false;
            if (streamer != null)
            {
                streamer.Join();
                streamer = null;
            }
        }

        /// <summary>
        /// Sends every frame that is due by the clock, one a sample period.
        /// </summary>
        private void StreamFrames(NetworkStream link, int resolution, int rate, int channelCode)
        {
            int channels = 1 << channelCode;
            Stopwatch clock = Stopwatch.StartNew();
            long sample = 0;
            try
            {
                while (streaming)
                {
                    MemoryStream frames = new MemoryStream();
                    for (long due = (long)(clock.Elapsed.TotalSeconds * rate); sample < due; sample++)
                    {
                        frames.WriteByte((byte)(0xF0 + sample % 16));
                        frames.WriteByte((byte)channelCode);
                        for (int c = 0; c < (channels == 64 ? 65 : channels); c++)
                        {
                            int value = (int)(Amplitude * Math.Sin(2 * Math.PI * (c + 1) * sample / rate));
                            frames.WriteByte((byte)(value >> 16));
                            frames.WriteByte((byte)(value >> 8));
                            if (resolution == 24)
                            {
                                frames.WriteByte((byte)value);
                            }
                        }
                        frames.Write(new byte[channels > 16 ? channels / 8 : 2]);
                    }
                    lock (writeLock)
                    {
                        link.Write(frames.GetBuffer(), 0, (int)frames.Length);
                    }
                    Thread.Sleep(1);
                }
            }
            catch (IOException)
            {
                // The link was closed.
            }
        }
    }
}
