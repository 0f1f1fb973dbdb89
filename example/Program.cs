// Does the host acquisition program's part with CBR8Device: connect, impedance, start, notch,
// gain, samples, stop. Run it as: dotnet run --project example -- BLUETOOTH_ADDRESS
using System;
using System.Diagnostics;
using System.Threading;
using Selteno;

namespace example
{
    class Program
    {
        const int ChannelCount = 8;
        const int BlockSize = 64;
        const int BlockCount = 4;

        /// <summary>
        /// Shared by Main and Fail, so Fail reports the error left by whichever device call failed.
        /// </summary>
        static CBR8Device m_oDevice = new CBR8Device(0);

        /// <summary>
        /// Prints the device's last error and ends the program, reading thread and all.
        /// </summary>
        static void Fail()
        {
            Console.WriteLine("Error: " + m_oDevice.getLastError());
            // Exit ends the process at once, even from inside the wait loop, so stop and Dispose
            // are skipped on this path.
            Environment.Exit(1);
        }

        static unsafe void Main(string[] args)
        {
            if (!m_oDevice.connect(args[0]))
                Fail();

            int[] vi32Impedance = new int[9];
            fixed (int* pvi32Impedance = vi32Impedance)
            {
                if (!m_oDevice.getImpedanceOfflineSignal(pvi32Impedance))
                    Fail();
            }
            Console.WriteLine("Impedance: " + string.Join(" ", vi32Impedance));

            if (!m_oDevice.start(24, 1000, ChannelCount, 6) || !m_oDevice.setNotchFilter(true, false) || !m_oDevice.setGain(8))
                Fail();

            // Samples are stored one after another, ChannelCount floats each: 8 * 64 * 4 = 2048
            // floats for 256 samples.
            float[] vf32Data = new float[ChannelCount * BlockSize * BlockCount];
            for (int i = 0; i < BlockCount; i++)
            {
                Stopwatch oWait = Stopwatch.StartNew();
                // Polls every 10 ms until a whole block is buffered, and fails once 5 seconds pass
                // without one.
                while (m_oDevice.getPendingSamplesCount() < BlockSize)
                {
                    if (oWait.Elapsed.TotalSeconds > 5)
                        Fail();
                    Thread.Sleep(10);
                }
                // Block i starts at float ChannelCount * BlockSize * i, so block 2 starts at 8 *
                // 64 * 2 = 1024.
                fixed (float* pvf32Data = &vf32Data[ChannelCount * BlockSize * i])
                {
                    if (!m_oDevice.getData(pvf32Data, BlockSize))
                        Fail();
                }
            }
            // Prints every 32nd of the 256 samples read, from 0 through 224, each as its 8 channel
            // values.
            for (int i = 0; i < 8; i++)
            {
                Console.WriteLine("Sample " + i * 32 + ": " + string.Join(" ", new ArraySegment<float>(vf32Data, ChannelCount * i * 32, ChannelCount)));
            }
            Console.WriteLine("Data lost: " + m_oDevice.getDataLostCount());

            if (!m_oDevice.stop())
                Fail();
            m_oDevice.Dispose();
        }
    }
}
