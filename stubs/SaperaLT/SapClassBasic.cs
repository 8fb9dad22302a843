// Stand-in for the Sapera LT SDK's acquisition classes (DALSA.SaperaLT.SapClassBasic):
// a simulated camera whose settings come from the CCF file, plain Name=Value lines,
// and whose frames carry its dark level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DALSA.SaperaLT.SapClassBasic
{
    public static class SapManager
    {
        private static readonly string[] Servers = { "System", "Simulated_Camera" };

        public static int GetServerCount()
        {
            return Servers.Length;
        }

        public static string GetServerName(int index)
        {
            return Servers[index];
        }
    }

    public class SapLocation
    {
        /// <summary>
        /// This stub ignores both arguments; the SDK's SapLocation keeps the server name and
        /// resource index that select the device.
        /// </summary>
        public SapLocation(string serverName, int resourceIndex)
        {
        }
    }

    public class SapAcqDevice : IDisposable
    {
        private readonly string m_ConfigFile;
        private readonly Dictionary<string, string> m_Features = new Dictionary<string, string>();

        public SapAcqDevice(SapLocation location, string configFile)
        {
            m_ConfigFile = configFile;
        }

        public bool Initialized { get; private set; }

        // Reads the CCF file; a missing file fails as a camera does on a missing configuration
        public bool Create()
        {
            if (!File.Exists(m_ConfigFile))
                return false;

            foreach (string line in File.ReadAllLines(m_ConfigFile))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                    m_Features[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            Initialized = true;
            return true;
        }

        public bool GetFeatureValue(string name, out string value)
        {
            return m_Features.TryGetValue(name, out value);
        }

        public bool GetFeatureValue(string name, out double value)
        {
            value = 0;
            return m_Features.TryGetValue(name, out string text) &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public bool SetFeatureValue(string name, long value)
        {
            if (!m_Features.ContainsKey(name))
                return false;
            m_Features[name] = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        internal int GetInt(string name)
        {
            GetFeatureValue(name, out double value);
            return (int)value;
        }

        public bool Destroy()
        {
            Initialized = false;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }
    }

    public class SapBuffer : IDisposable
    {
        public enum MemoryType
        {
            ScatterGather,
            ScatterGatherPhysical
        }

        private readonly SapAcqDevice m_Device;
        private IntPtr[] m_Frames;

        public SapBuffer(int count, SapAcqDevice device, MemoryType type)
        {
            Count = count;
            m_Device = device;
        }

        public static bool IsBufferTypeSupported(SapLocation location, MemoryType type)
        {
            return type == MemoryType.ScatterGather;
        }

        public int Count { get; }
        public int Index { get; internal set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Initialized { get { return m_Frames != null; } }

        // Count frames of Width x Height 16-bit pixels, as the device is set up
        public bool Create()
        {
            if (!m_Device.Initialized)
                return false;
            Width = m_Device.GetInt("Width");
            Height = m_Device.GetInt("Height");
            if (Width <= 0 || Height <= 0)
                return false;

            m_Frames = new IntPtr[Count];
            for (int i = 0; i < Count; i++)
                m_Frames[i] = Marshal.AllocHGlobal(Width * Height * 2);
            Index = 0;
            return true;
        }

        public bool Clear()
        {
            for (int i = 0; i < Count; i++)
                Fill(i, 0);
            return true;
        }

        public bool GetAddress(int index, out IntPtr address)
        {
            address = m_Frames[index];
            return true;
        }

        internal unsafe void Fill(int index, ushort value)
        {
            ushort* pixel = (ushort*)m_Frames[index];
            for (int i = Width * Height; i > 0; i--)
                *pixel++ = value;
        }

        public bool Destroy()
        {
            lock (this)
            {
                if (m_Frames != null)
                {
                    foreach (IntPtr frame in m_Frames)
                        Marshal.FreeHGlobal(frame);
                }
                m_Frames = null;
            }
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }
    }

    /// <summary>
    /// This stub keeps no extra trash buffer, so notifications always carry Trash false; the SDK's
    /// class adds a buffer that takes frames when no other buffer is free.
    /// </summary>
    public class SapBufferWithTrash : SapBuffer
    {
        public SapBufferWithTrash(int count, SapAcqDevice device, MemoryType type)
            : base(count, device, type)
        {
        }
    }

    public class SapXferPair
    {
        public enum XferEventType
        {
            EndOfFrame
        }

        public enum CycleMode
        {
            SynchronousWithTrash
        }

        public XferEventType EventType { get; set; }
        public CycleMode Cycle { get; set; }
    }

    public class SapXferNotifyEventArgs : EventArgs
    {
        public object Context { get; internal set; }
        public bool Trash { get; internal set; }
        public int EventCount { get; internal set; }
    }

    public delegate void SapXferNotifyHandler(object sender, SapXferNotifyEventArgs args);

    // Transfer from the camera to the buffers, on a thread of its own
    public class SapAcqDeviceToBuf : IDisposable
    {
        private class Run
        {
            public volatile bool Stopped;
            public volatile bool Aborted;
        }

        private readonly SapAcqDevice m_Device;
        private readonly SapBuffer m_Buffers;
        private Run m_Run;

        public SapAcqDeviceToBuf(SapAcqDevice device, SapBuffer buffers)
        {
            m_Device = device;
            m_Buffers = buffers;
            Pairs = new[] { new SapXferPair() };
        }

        public SapXferPair[] Pairs { get; }
        public event SapXferNotifyHandler XferNotify;
        public object XferNotifyContext { get; set; }
        public bool Initialized { get; private set; }

        // Whether more frames will come
        public bool Grabbing
        {
            get
            {
                Run run = m_Run;
                return run != null && !run.Stopped;
            }
        }

        public bool Create()
        {
            Initialized = m_Device.Initialized && m_Buffers.Initialized;
            return Initialized;
        }

        public bool Grab()
        {
            return Start(0);
        }

        public bool Snap()
        {
            return Start(1);
        }

        // Stops after the current frame
        public bool Freeze()
        {
            Run run = m_Run;
            if (run != null)
                run.Stopped = true;
            return true;
        }

        // Stops at once
        public bool Abort()
        {
            Run run = m_Run;
            if (run != null)
            {
                run.Aborted = true;
                run.Stopped = true;
            }
            return true;
        }

        private bool Start(int frames)
        {
            if (!Initialized || Grabbing)
                return false;

            Run run = new Run();
            m_Run = run;
            Thread thread = new Thread(() => Transfer(run, frames));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        private void Transfer(Run run, int frames)
        {
            double frameRate;
            if (!m_Device.GetFeatureValue("AcquisitionFrameRate", out frameRate) || frameRate <= 0)
                frameRate = 10;
            ushort darkLevel = (ushort)m_Device.GetInt("DarkLevel");

            int count = 0;
            while (!run.Stopped)
            {
                Thread.Sleep((int)(1000 / frameRate));
                lock (m_Buffers)
                {
                    if (run.Aborted || !m_Buffers.Initialized)
                        return;
                    int index = count % m_Buffers.Count;
                    m_Buffers.Fill(index, darkLevel);
                    m_Buffers.Index = index;
                }
                count++;
                if (frames > 0 && count >= frames)
                    run.Stopped = true;

                XferNotify?.Invoke(this, new SapXferNotifyEventArgs { Context = XferNotifyContext, Trash = false, EventCount = count });
            }
        }

        public bool Destroy()
        {
            Abort();
            Initialized = false;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }
    }
}
