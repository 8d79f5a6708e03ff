// Stand-in for the recorder SDK's managed API, which cannot be had here: a small working
// replacement with only the members that APIControls calls. It talks to the stand-in recorder
// (stubs/Recorder) over TCP in length-prefixed strings; a frame's string is followed by the
// length and bytes of its JPEG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace OpnDvrLib
{
    public static class OpnDvrAPI
    {
        public enum DVRResult { DERR_SUCCESS = 0, DERR_FAILED = 1, DERR_LOGIN = 5, DERR_UNREACHABLE = 8, DERR_NOT_CONNECTED = 9 }

        public enum DVRVideoDataType { DV_SV_FRAME }

        public delegate void LiveCallBackDelegate(int hndDVR, uint Param1, uint Param2, uint CallbackInstance);

        [StructLayout(LayoutKind.Sequential)]
        public struct DVRSiteInfo
        {
            public int cbSize;
            public int nCameraCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DVRCameraInfo
        {
            public int cbSize;
            public string lpszPositionName;
        }

        public struct DVRHardwareInfo
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DVRCaptureData
        {
            public IntPtr lpEncFrameData;
            public uint dwEncFrameSize;
            public int nWidth;
            public int nHeight;
        }

        private class Site
        {
            public TcpClient client;
            public Stream stream;
            public string[] cameras;
            public LiveCallBackDelegate callback;
        }

        private const uint StatusVideo = 0xf1;
        private const uint StatusLink = 0xf6;
        private static readonly Dictionary<int, Site> sites = new Dictionary<int, Site>();
        // Its thunk lies where Mono puts the callback's, so it gives the upper half of a pointer
        // that was passed as 32 bits.
        private static readonly LiveCallBackDelegate probe = delegate { };

        /// <summary>
        /// The lowest free handle from 1.
        /// </summary>
        internal static int AddHandle<T>(Dictionary<int, T> handles, T value)
        {
            lock (handles)
            {
                int handle = 1;
                while (handles.ContainsKey(handle))
                {
                    handle++;
                }
                handles[handle] = value;
                return handle;
            }
        }

        internal static T Find<T>(Dictionary<int, T> handles, int handle) where T : class
        {
            lock (handles)
            {
                handles.TryGetValue(handle, out T value);
                return value;
            }
        }

        public static DVRResult DVRInitLibrary(bool unused)
        {
            return DVRResult.DERR_SUCCESS;
        }

        public static DVRResult DVRFreeLibrary()
        {
            List<int> handles;
            lock (sites)
            {
                handles = new List<int>(sites.Keys);
            }
            foreach (int handle in handles)
            {
                DVRCloseConnection(handle);
            }
            return DVRResult.DERR_SUCCESS;
        }

        public static int DVROpenConnection2(int unused)
        {
            return AddHandle(sites, new Site());
        }

        public static DVRResult DVRCloseConnection(int handle)
        {
            DVRDisconnectSite(handle);
            lock (sites)
            {
                sites.Remove(handle);
            }
            return DVRResult.DERR_SUCCESS;
        }

        /// <summary>
        /// Connects within timeout milliseconds and logs in; a link the handle had is dropped first.
        /// </summary>
        public static DVRResult DVRConnectSite(int handle, string address, int port, string username, string password, int timeout)
        {
            Site site = Find(sites, handle);
            if (site == null)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            DVRDisconnectSite(handle);
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(address, port).Wait(timeout))
                {
                    throw new IOException("timed out");
                }
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = timeout;
                Send(stream, "LOGIN\t" + username + "\t" + password);
                string[] reply = new BinaryReader(stream).ReadString().Split('\t');
                if (reply[0] != "OK")
                {
                    client.Close();
                    return DVRResult.DERR_LOGIN;
                }
                stream.ReadTimeout = Timeout.Infinite;
                site.cameras = new string[reply.Length - 1];
                Array.Copy(reply, 1, site.cameras, 0, site.cameras.Length);
                site.stream = stream;
                site.client = client;
                return DVRResult.DERR_SUCCESS;
            }
            catch (Exception)
            {
                client.Close();
                return DVRResult.DERR_UNREACHABLE;
            }
        }

        /// <summary>
        /// Stops live video and closes the link.
        /// </summary>
        public static DVRResult DVRDisconnectSite(int handle)
        {
            if (DVRStopLive(handle) != DVRResult.DERR_SUCCESS)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            Site site = Connected(handle);
            site.client.Close();
            site.client = null;
            return DVRResult.DERR_SUCCESS;
        }

        private static Site Connected(int handle)
        {
            Site site = Find(sites, handle);
            return ((site != null) && (site.client != null)) ? site : null;
        }

        public static DVRResult DVRGetSiteInfo(int handle, ref DVRSiteInfo info)
        {
            Site site = Connected(handle);
            if (site == null)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            info.nCameraCount = site.cameras.Length;
            return DVRResult.DERR_SUCCESS;
        }

        public static DVRResult DVRGetCameraInfo(int handle, int camera, ref DVRCameraInfo info)
        {
            Site site = Connected(handle);
            if ((site == null) || (camera < 1) || (camera > site.cameras.Length))
            {
                return DVRResult.DERR_FAILED;
            }
            info.lpszPositionName = site.cameras[camera - 1];
            return DVRResult.DERR_SUCCESS;
        }

        /// <summary>
        /// Frames always come through the callback here, so there is nothing to set.
        /// </summary>
        public static DVRResult DVRSetCallbackFlag(int handle, int flag)
        {
            return (Connected(handle) == null) ? DVRResult.DERR_NOT_CONNECTED : DVRResult.DERR_SUCCESS;
        }

        /// <summary>
        /// Starts a thread that calls the callback: Param1 = camera and Param2 = the address of a
        /// DVRCaptureData for a frame, or Param1 = status code (0xf1 video mask, 0xf6 link lost).
        /// </summary>
        public static DVRResult DVRStartLiveEx(int handle, int callback, int instance, DVRVideoDataType type)
        {
            Site site = Connected(handle);
            if (site == null)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            long upper = Marshal.GetFunctionPointerForDelegate(probe).ToInt64() & ~0xffffffffL;
            IntPtr pointer = new IntPtr(upper | (uint)callback);
            site.callback = (LiveCallBackDelegate)Marshal.GetDelegateForFunctionPointer(pointer, typeof(LiveCallBackDelegate));
            Send(site.stream, "LIVE");
            Thread thread = new Thread(delegate () { Live(handle, site, site.stream, (uint)instance); });
            thread.IsBackground = true;
            thread.Start();
            return DVRResult.DERR_SUCCESS;
        }

        private static void Live(int handle, Site site, Stream stream, uint instance)
        {
            IntPtr memory = IntPtr.Zero;
            int memorySize = 0;
            int header = Marshal.SizeOf(typeof(DVRCaptureData));
            BinaryReader reader = new BinaryReader(stream);
            try
            {
                while (true)
                {
                    string[] words = reader.ReadString().Split(' ');
                    LiveCallBackDelegate callback = site.callback;
                    if ((callback == null) || (site.stream != stream))
                    {
                        break;
                    }
                    if (words[0] == "VIDEO")
                    {
                        callback(handle, StatusVideo, uint.Parse(words[1]), instance);
                        continue;
                    }
                    // FRAME camera width height, then the JPEG's length and bytes.
                    byte[] frame = reader.ReadBytes(reader.ReadInt32());
                    if (header + frame.Length > memorySize)
                    {
                        LowMemory.Free(memory, memorySize);
                        memorySize = header + frame.Length * 2;
                        memory = LowMemory.Allocate(memorySize);
                    }
                    DVRCaptureData data = new DVRCaptureData();
                    data.lpEncFrameData = memory + header;
                    data.dwEncFrameSize = (uint)frame.Length;
                    data.nWidth = int.Parse(words[2]);
                    data.nHeight = int.Parse(words[3]);
                    Marshal.Copy(frame, 0, data.lpEncFrameData, frame.Length);
                    Marshal.StructureToPtr(data, memory, false);
                    callback(handle, uint.Parse(words[1]), (uint)memory.ToInt64(), instance);
                }
            }
            catch (Exception)
            {
                LiveCallBackDelegate callback = site.callback;
                if ((callback != null) && (site.stream == stream))
                {
                    callback(handle, StatusLink, 2, instance);
                }
            }
            finally
            {
                LowMemory.Free(memory, memorySize);
            }
        }

        /// <summary>
        /// Sends a live mask (index 0 is cameras 1-32, 1 is cameras 33-64) to the recorder.
        /// </summary>
        public static DVRResult DVRSetLiveMaskEx(int handle, int index, int mask)
        {
            Site site = Connected(handle);
            if (site == null)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            try
            {
                Send(site.stream, "MASK " + index + " " + (uint)mask);
                return DVRResult.DERR_SUCCESS;
            }
            catch (Exception)
            {
                return DVRResult.DERR_FAILED;
            }
        }

        public static DVRResult DVRStopLive(int handle)
        {
            Site site = Connected(handle);
            if (site == null)
            {
                return DVRResult.DERR_NOT_CONNECTED;
            }
            site.callback = null;
            return DVRResult.DERR_SUCCESS;
        }

        private static void Send(Stream stream, string message)
        {
            lock (stream)
            {
                new BinaryWriter(stream).Write(message);
            }
        }

        /// <summary>
        /// Memory below 4 GiB, since APIControls reads the 32-bit Param2 as a pointer.
        /// </summary>
        private static class LowMemory
        {
            [DllImport("libc")]
            private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int file, IntPtr offset);

            [DllImport("libc")]
            private static extern int munmap(IntPtr address, UIntPtr length);

            public static IntPtr Allocate(int size)
            {
                // Read and write, private and anonymous; the hint is moved until the kernel takes one.
                for (long hint = 0x10000000; hint < 0xf0000000; hint += 0x1000000)
                {
                    IntPtr memory = mmap(new IntPtr(hint), (UIntPtr)(uint)size, 3, 0x22, -1, IntPtr.Zero);
                    if ((ulong)memory.ToInt64() + (ulong)size <= 0x100000000UL)
                    {
                        return memory;
                    }
                    if (memory.ToInt64() != -1)
                    {
                        munmap(memory, (UIntPtr)(uint)size);
                    }
                }
                throw new OutOfMemoryException("No memory below 4 GiB");
            }

            public static void Free(IntPtr memory, int size)
            {
                if (memory != IntPtr.Zero)
                {
                    munmap(memory, (UIntPtr)(uint)size);
                }
            }
        }
    }
}
