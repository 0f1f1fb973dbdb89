/*
 * Drives one Bluetooth amplifier through a WELROTRAStream and buffers its sample frames for a
 * caller that polls. connect opens a Stream, and setGain and setNotchFilter forward settings.
 * start hands that Stream to the device and launches a background thread that reads one frame at a
 * time into a queue. getData drains the queue into a caller-supplied float buffer, and stop ends
 * the thread and then the device acquisition. Failures are reported as a false return plus text
 * kept for getLastError rather than as exceptions, and the boolean results are marshalled as
 * single bytes for native callers.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using api_comm;

namespace Selteno
{
    /// <summary>
    /// Wraps one amplifier. m_oLock guards the queue, flags and error text, and m_oLockBR8
    /// serialises every WELROTRAStream call. Public methods take m_oLock before m_oLockBR8, and the
    /// reading thread never holds both at once.
    /// </summary>
    public class CBR8Device : IDisposable
    {
        
        /// <summary>
        /// Created in the constructor and never reassigned here; the null checks before each use
        /// only guard the call, and every call on it runs under m_oLockBR8.
        /// </summary>
        WELROTRAStream                         m_oWELROTRAStream;
        /// <summary>
        /// Set by connect, passed to WELROTRAStream.Start by start, and closed by a later connect
        /// or by Dispose.
        /// </summary>
        Stream                            m_oStream;
        
        String                            m_sLastError = "No error";
        /// <summary>
        /// Each element is one frame as returned by readData; the reading thread fills it and
        /// getData empties it.
        /// </summary>
        Queue<float[]>                    m_aSamples = new Queue<float[]>();
        /// <summary>
        /// Allocated with the default channel count, but each readDataFromDevice call replaces it
        /// with the array readData returned, and that reference is what gets queued.
        /// </summary>
        float[]                           m_vf32TempArray;
        
        bool                              m_bIsConnected = false;
        bool                              m_bIsAcquiring = false;
        /// <summary>
        /// Defaults to 8 until start sets it; getData uses it as the frame stride and copy length.
        /// </summary>
        int                               m_i32ChannelCount = 8;
        UInt32                            m_ui32SamplingRate;
        String                            m_sBluetoothAddress;
        UInt32                            m_ui32Resolution;
        Int32                             m_i32Gain;
        /// <summary>
        /// Overwritten on every read with whatever readData reports; this class never sums the
        /// values.
        /// </summary>
        Int32                             m_i32DataLostCount = 0;


        /// <summary>
        /// Calls stop only while acquisition is flagged as running, so an idle device is left
        /// untouched.
        /// </summary>
        private void stopIfAcquiring()
        {
            if(m_bIsAcquiring)
            {
                this.stop();
            }
        }

        /// <summary>
        /// Created by each successful start and joined by stop.
        /// </summary>
        Thread                            m_readingThread;

        Object                            m_oLock = new Object();
        Object                            m_oLockBR8 = new Object();
        /// <summary>
        /// Used only to name the reading thread.
        /// </summary>
        UInt32                            m_ui32Index;

        public static unsafe sbyte*       m_sLastErrorTemp;


        /// <summary>
        /// No connection is made here; the index only labels the reading thread.
        /// </summary>
        public CBR8Device(UInt32 ui32Index)
        {

            m_oWELROTRAStream = new WELROTRAStream();
            
            m_vf32TempArray = new float[m_i32ChannelCount];

            m_ui32Index = ui32Index;
        }

        #region:C# Interface
        
        /// <summary>
        /// m_bIsConnected is set only when connectBT returns a non-null stream; the address is
        /// stored first so both failure messages can include it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean connect(String sBluetoothAddress)
        {
            
            lock (m_oLock)
            {
                m_sBluetoothAddress = sBluetoothAddress;

                // Connect to the device 
                try
                {
                    lock (m_oLockBR8)
                    {
                        
                        if(m_oWELROTRAStream == null)
                        {
                            this.m_sLastError = "WELROTRAStream null.";
                            return false;
                        }

                        // A stream from an earlier connect is closed once another takes its place.
                        Stream oOldStream = m_oStream;
                        m_oStream = m_oWELROTRAStream.connectBT(m_sBluetoothAddress);
                        // The reference comparison keeps a stream from being closed when connectBT
                        // hands back the same object again.
                        if(oOldStream != null && oOldStream != m_oStream)
                        {
                            oOldStream.Close();
                        }
                    }
                }
                catch(Exception ex)
                {
                    // return error: unable to connect
                    m_sLastError = "Failed to connect to bluetooth device. Exception raised when trying to connect to bluetooth device " + 
                        m_sBluetoothAddress + ":" + ex.ToString();
                    return false;
                }

                // A null result without an exception is reported as an invalid address.
                if(m_oStream == null)
                {
                    // return error: unable to connect
                    m_sLastError = "Failed to connect to bluetooth device. Bluetooth address " + 
                        m_sBluetoothAddress + " seems not valid.";
                    return false;
                }

                // Everything is ok, we are connected 
                m_bIsConnected = true;
                
            }
            
            return true;
        }

        /// <summary>
        /// The gain is stored before ChangeGain runs, so the field holds the requested value even
        /// when the call fails; start later overwrites it with its own argument.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean setGain(Int32 i32Gain)
        {

            lock (m_oLock)
            {
                m_i32Gain = i32Gain;

                try
                {
                    lock (m_oLockBR8)
                    {
                        
                        if(m_oWELROTRAStream == null)
                        {
                            this.m_sLastError = "WELROTRAStream null.";
                            return false;
                        }

                        m_oWELROTRAStream.ChangeGain(m_i32Gain);
                    }
                }
                catch (Exception ex)
                {
                    m_sLastError = "Failed to change gain. Exception raised: " + ex.ToString();
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// m_bIsAcquiring is set and the reading thread created only after WELROTRAStream.Start
        /// succeeds. A failed start therefore leaves no thread for stop to join.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean start(UInt32 ui32Resolution, UInt32 ui32SampleRate, UInt32 ui32ChannelCount, Int32 i32Gain)
        {

            lock (m_oLock)
            {
                m_ui32Resolution = ui32Resolution;
                m_ui32SamplingRate = ui32SampleRate;
                // The cast is unchecked by default, so a count above Int32.MaxValue becomes
                // negative.
                m_i32ChannelCount = (Int32)ui32ChannelCount;
                m_i32Gain = i32Gain;

                try
                {
                    lock (m_oLockBR8)
                    {
                        
                        if(m_oWELROTRAStream == null)
                        {
                            this.m_sLastError = "WELROTRAStream null.";
                            return false;
                        }

                        // Start acquisition 
                        m_oWELROTRAStream.Start(m_oStream, (Int32)m_ui32Resolution, (Int32)m_ui32SamplingRate, 
                            m_i32ChannelCount, m_i32Gain);
                    }
                }
                catch (Exception ex)
                {
                    // return error: unable to start
                    m_sLastError = "Failed to start the device. Exception raised:" + ex.ToString();
                    return false;
                }


                // Set under m_oLock before the thread starts, so the thread's first check of the
                // flag sees true.
                m_bIsAcquiring = true;

                //  Start the thread that will read the samples 
                m_readingThread = new Thread(new ThreadStart(this.ThreadReadDataFromDevice));
                // For example, index 2 gives the name "BR8 Acquisition n#2".
                m_readingThread.Name = "BR8 Acquisition n#" + m_ui32Index;
                m_readingThread.Start();

            }

            return true;
        }

        /// <summary>
        /// Both flags are forwarded unchanged and not stored, so start does not reapply them.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean setNotchFilter([MarshalAs(UnmanagedType.U1)] Boolean bIsNotchFilterOpen, [MarshalAs(UnmanagedType.U1)] Boolean bIsNotch60Hz)
        {

            lock (m_oLock)
            {
                try
                {
                    lock (m_oLockBR8)
                    {
                        
                        if(m_oWELROTRAStream == null)
                        {
                            this.m_sLastError = "WELROTRAStream null.";
                            return false;
                        }

                        m_oWELROTRAStream.ChangeNotchFilter(bIsNotchFilterOpen, bIsNotch60Hz);
                    }
                }
                catch (Exception ex)
                {
                    m_sLastError = "Failed to change notch filter. Exception raised: " + ex.ToString();
                    return false;
                }

            }

            return true;
        }



        
        /// <summary>
        /// Counts frames, not individual float values.
        /// </summary>
        public UInt32 getPendingSamplesCount()
        {
            lock (m_oLock)
            {
                return (UInt32)this.m_aSamples.Count;
            }
        }

        public Int32 getDataLostCount()
        {
            lock (m_oLock)
            {
                return this.m_i32DataLostCount;
            }
        }

        /// <summary>
        /// Copies all or nothing: if fewer frames are queued than requested, it returns false and
        /// copies none. The caller's buffer must hold i32SampleCount × channel count floats, frame
        /// after frame. For example, 8 channels and 3 samples place frame k at float offset 8k, in
        /// 24 floats. A count of zero or less copies nothing and returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean getData(float* vf32Data, Int32 i32SampleCount)
        {

            lock (m_oLock)
            {
                // Check there's enough samples in queue 
                if (this.m_aSamples.Count < i32SampleCount)
                {
                    return false;
                }

                // Put the requested amount of samples in vf32Data
                for (Int32 i32SampleIndex = 0; i32SampleIndex < i32SampleCount; i32SampleIndex++)
                {
                    // Pointer arithmetic on float* advances in floats, not bytes.
                    IntPtr vIntPtr = new IntPtr(vf32Data + (m_i32ChannelCount * i32SampleIndex));

                    // The copy length is the configured channel count, not the dequeued array's
                    // own length.
                    Marshal.Copy(this.m_aSamples.Dequeue(), 0, vIntPtr, m_i32ChannelCount);
                }
            }

            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean stop()
        {

            // Only the flag change and the thread check happen under m_oLock. Join runs after that
            // lock is released, because the reading thread takes m_oLock to enqueue and to read
            // the flag, and joining while holding it would wait forever.
            lock (m_oLock)
            {
                // Stop acquisition  
                m_bIsAcquiring = false;

                // No start has succeeded yet, so there is no reading thread to join.
                if(m_readingThread == null)
                {
                    this.m_sLastError = "Failed to stop device. Acquisition was not started.";
                    return false;
                }
            }

            // The thread exits only after its current read returns. WELROTRAStream.Stop runs after
            // that, so no read overlaps it.
            m_readingThread.Join();
            
            // Stop the sampling 
            try
            {
                lock (m_oLockBR8)
                {
                    
                    if(m_oWELROTRAStream == null)
                    {
                        this.m_sLastError = "WELROTRAStream null.";
                        return false;
                    }

                    m_oWELROTRAStream.Stop();
                }
            }
            catch (Exception ex)
            {
                m_sLastError = "Failed to stop device. Exception raised: " + ex.ToString();

                return false;
            }

            return true;
        }

        /// <summary>
        /// The caller's buffer must hold as many Int32 values as getImpedanceOffline returns, since
        /// the whole array is copied.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean getImpedanceOfflineSignal(Int32* pvi32Array)
        {
            int[] impedanceOffline;

            lock (m_oLock)
            {
                try
                {
                    lock (m_oLockBR8)
                    {
                        
                        if(m_oWELROTRAStream == null)
                        {
                            this.m_sLastError = "WELROTRAStream null.";
                            return false;
                        }

                        impedanceOffline = m_oWELROTRAStream.getImpedanceOffline();
                    }
                }
                catch (Exception ex)
                {
                    m_sLastError = "Failed to get impendance. Exception raised: " + ex.ToString();
                    pvi32Array = null;
                    return false;
                }
            }
                
            // Copies from the local array after both locks are released.
            Marshal.Copy( impedanceOffline, 0, new IntPtr(pvi32Array), impedanceOffline.Length );
            
            return true;
        }



        /// <summary>
        /// Lets callers replace the error text under the same lock getLastError uses.
        /// </summary>
        public void setLastError(String sError)
        {
            lock (m_oLock)
            {
                m_sLastError = sError;
            }
        }

        public String getLastError()
        {
            lock (m_oLock)
            {
                return m_sLastError;
            }
        }

        #endregion

        /// <summary>
        /// Reads exactly one frame per call. On an exception it records the error and returns
        /// false, and nothing is enqueued.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private Boolean readDataFromDevice()
        { 
        
            // Read data from the device
            try
            {
                lock (m_oLockBR8)
                {
                    if(m_oWELROTRAStream == null)
                    {
                        this.m_sLastError = "WELROTRAStream null.";
                        return false;
                    }

                    // readData writes the lost-data count through the out, while m_oLockBR8 is
                    // held.
                    m_vf32TempArray = m_oWELROTRAStream.readData(out m_i32DataLostCount);
                }
            }
            catch (Exception ex)
            {
                m_sLastError = "Failed to read data. Exception raised: " + ex.ToString();
                return false;
            }

            // Transfer
            lock (m_oLock)
            {
                // The queue has no upper bound, and frames accumulate until getData drains them.
                m_aSamples.Enqueue(m_vf32TempArray);
            }

            return true;
        }

        // Thread that read data as soon as it is available 
        private void ThreadReadDataFromDevice()
        {
            Boolean bIsAcquiring;

            do {

                // Read data from device, immediately
                this.readDataFromDevice();

                // Check if we need to exit thread, acquisition is stopped
                lock (m_oLock)
                {
                    bIsAcquiring = m_bIsAcquiring;
                }
            }while(bIsAcquiring);
        
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            // Only the disposing path stops the device, and only when acquisition is running. It
            // then closes the stream that connect opened.
            if (bDisposing)
            {
                if(this.m_bIsAcquiring)
                {
                    this.stop();
                }

                // The stream is closed only after stop has joined the reading thread and called
                // WELROTRAStream.Stop, so no read is still using it.
                if(m_oStream != null)
                {
                    m_oStream.Close();
                }
            }
        }



        /// <summary>
        /// Runs the disposing path, which stops a running acquisition and closes the stream.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
    }
}
