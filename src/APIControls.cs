/*
 * Connects to a DVR through OpnDvrLib and shows its live cameras, plus still images and AVI files,
 * on up to three full-screen displays. A background thread opens and keeps the site connection and
 * registers LiveCallbackEx. That callback decodes frames for the cameras listed by any display and
 * pushes them into each enabled display's DivDrawArea. createDisplay and updateDisplay place a
 * display on a monitor, lay out its panes with CreateDivision, and rebuild the live masks that
 * tell the DVR which channels to stream; SeqThread optionally cycles a display through its panes.
 * The caller's thread, the connection thread, the native callback and the sequencing threads all
 * share apiData and the three display fields without locking.
 */
namespace Software_Spot_Monitor
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using OpnDvrLib;
    using Software_Spot_Monitor.Video;

    internal class APIControls
    {
        /// <summary>
        /// Runs ConnectionThread; Connect replaces this reference with a new thread on each call.
        /// </summary>
        private Thread DVRConnection;
        /// <summary>
        /// Slot for DisplayNumber 1, and for any number other than 2 or 3, since those fall to the
        /// default case; the live callback reads it on the DVR's thread.
        /// </summary>
        private VideoDisplay primaryDisplay;
        private VideoDisplay secondaryDisplay;
        private VideoDisplay tertiaryDisplay;
        /// <summary>
        /// Bit n-1 is set for camera n, for cameras 1 to 32; for example, cameras "1,3" give binary
        /// 101, which is 5. createDisplay and updateDisplay only OR bits in, and updateDisplay
        /// clears the mask only for display 1.
        /// </summary>
        private int liveMask;
        /// <summary>
        /// Same scheme for cameras from 33 upward, so camera 34 sets bit 1; it is sent to the DVR
        /// only when the site reports more than 32 cameras.
        /// </summary>
        private int liveMaskEx;
        private EventLog Log;
        /// <summary>
        /// Connection settings, native handles and the two run flags, shared by the caller,
        /// ConnectionThread and LiveCallbackEx.
        /// </summary>
        private OpnApiData apiData = new OpnApiData();
        /// <summary>
        /// When true, each decoded frame carries the camera's position name as its desc; read per
        /// frame, so a change through OSDName applies from the next frame.
        /// </summary>
        private bool bOSDName = true;
        /// <summary>
        /// Folder under the common application data directory from which pane sources that are not
        /// camera numbers (images and AVI files) are loaded.
        /// </summary>
        private string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SoftwareSpotMonitor", "Files");

        /// <summary>
        /// Keeps the event log that logging writes to; no connection is made until Connect.
        /// </summary>
        public APIControls(EventLog logSource)
        {
            this.Log = logSource;
        }

        public void Dispose()
        {
            try
            {
                // Disconnect clears bConnect, so the connection thread leaves its loop, and closes
                // any open native handles before the library is freed.
                this.Disconnect();
                OpnDvrAPI.DVRFreeLibrary();
                // This handle keeps the callback delegate reachable for native code; it is freed
                // only after the live stream has been stopped above.
                if (this.apiData.gcHandle.IsAllocated)
                {
                    this.apiData.gcHandle.Free();
                }
                if (this.primaryDisplay != null)
                {
                    // Clearing seqEnabled makes the display's SeqThread leave its loop at its next
                    // check; the secondary display also has its form closed and its slot emptied.
                    this.primaryDisplay.config.seqEnabled = false;
                    this.primaryDisplay.drawArea.Dispose();
                }
                if (this.secondaryDisplay != null)
                {
                    this.secondaryDisplay.config.seqEnabled = false;
                    this.secondaryDisplay.form.Close();
                    this.secondaryDisplay = null;
                }
                if (this.tertiaryDisplay != null)
                {
                    this.tertiaryDisplay.config.seqEnabled = false;
                    this.tertiaryDisplay.drawArea.Dispose();
                }
                this.Log.Close();
            }
            catch (Exception exception)
            {
                // Any failure during teardown is shown to the user instead of being logged, since
                // the log may already be closed.
                MessageBox.Show(exception.Message);
            }
        }

        public void logging(string message, EventLogEntryType type)
        {
            // Used for connection results, display creation and update messages, and sequencing
            // errors.
            this.Log.WriteEntry(message, type);
        }

        public void Connect(string sIPAddress, int iPort, string sUsername, string sPassword)
        {
            // Stores the target and sets bConnect with isConnected false, so the new thread's
            // first pass attempts a connection; the call returns at once and the outcome appears
            // only in the log.
            this.apiData.IPAddress = sIPAddress;
            this.apiData.Port = iPort;
            this.apiData.Username = sUsername;
            this.apiData.Password = sPassword;
            this.apiData.isConnected = false;
            this.apiData.bConnect = true;
            // A previous connection thread is not stopped here; callers switching recorders call
            // Disconnect first, as IsNewDVRConnection does.
            this.DVRConnection = new Thread(new ThreadStart(this.ConnectionThread));
            this.DVRConnection.Start();
        }

        /// <summary>
        /// Ends the connection thread's loop, and tears down the link when a connection handle
        /// exists. The return value is always true.
        /// </summary>
        public bool Disconnect()
        {
            // With no handle open, only the flag is cleared and the connection thread ends on its
            // own after its current sleep.
            this.apiData.bConnect = false;
            if (this.apiData.DvrHandle != 0)
            {
                this.apiData.isConnected = false;
                Thread.Sleep(250);
                // Teardown runs stop live, disconnect site, close connection, then the decoder;
                // both handles are reset to 0 so later code treats the link as closed.
                OpnDvrAPI.DVRStopLive(this.apiData.DvrHandle);
                OpnDvrAPI.DVRDisconnectSite(this.apiData.DvrHandle);
                OpnDvrAPI.DVRCloseConnection(this.apiData.DvrHandle);
                if (this.apiData.hDecoder != 0)
                {
                    OpnDvrDecAPI.DVRDecoderClose(this.apiData.hDecoder);
                    this.apiData.hDecoder = 0;
                }
                this.apiData.DvrHandle = 0;
            }
            return true;
        }

        /// <summary>
        /// Returns true either when nothing is connected, without connecting, so the caller must
        /// call Connect, or when any of the four settings differ, in which case it reconnects
        /// itself. Example: same address and credentials but a new port leads to Disconnect, a 250
        /// ms pause, Connect with the new values, and true. False means a live link with identical
        /// settings already exists.
        /// </summary>
        public bool IsNewDVRConnection(string sIPAddress, int iPort, string sUsername, string sPassword)
        {
            if (!this.apiData.isConnected)
            {
                return true;
            }
            if (((this.apiData.IPAddress != sIPAddress) || (this.apiData.Port != iPort)) || ((this.apiData.Username != sUsername) || (this.apiData.Password != sPassword)))
            {
                this.Disconnect();
                Thread.Sleep(250);
                this.Connect(sIPAddress, iPort, sUsername, sPassword);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retry loop running on its own thread until bConnect is cleared. While not connected it
        /// opens a handle if none exists, connects the site, reads site and camera info, opens a
        /// decoder, registers LiveCallbackEx and starts live video. While connected it only sleeps
        /// 250 ms per pass, so a reconnect happens only when Disconnect or the callback clears
        /// isConnected.
        /// </summary>
        private void ConnectionThread()
        {
            OpnDvrAPI.DVRResult result;
            OpnDvrAPI.LiveCallBackDelegate callback = null;
            IntPtr callbackPointer;
            int index;
            // The library is initialised once per thread start, before the first connection
            // attempt.
            OpnDvrAPI.DVRInitLibrary(false);
            while (this.apiData.bConnect)
            {
                try
                {
                    if (!this.apiData.isConnected)
                    {
                        // A nonzero handle is reused, as happens after the callback clears
                        // isConnected on a live link.
                        if (this.apiData.DvrHandle == 0)
                        {
                            this.apiData.DvrHandle = OpnDvrAPI.DVROpenConnection2(0);
                            if (this.apiData.DvrHandle == 0)
                            {
                                throw new Exception("Failed to initiate connection.");
                            }
                        }
                        result = OpnDvrAPI.DVRConnectSite(this.apiData.DvrHandle,
                                                            this.apiData.IPAddress,
                                                            this.apiData.Port,
                                                            this.apiData.Username,
                                                            this.apiData.Password,
                                                            8000);
                        if (result != OpnDvrAPI.DVRResult.DERR_SUCCESS)
                        {
                            // The failed handle is closed and zeroed so the next attempt opens a
                            // fresh one.
                            OpnDvrAPI.DVRCloseConnection(this.apiData.DvrHandle);
                            this.apiData.DvrHandle = 0;
                            // Result codes 5 and 6 share the credentials message, and 8 and 10
                            // share the socket message; any other code gets the generic message.
                            switch ((int)result)
                            {
                                case 5:
                                    throw new Exception("Unable to connect to recorder, username or password is incorrect.");

                                case 6:
                                    throw new Exception("Unable to connect to recorder, username or password is incorrect.");

                                case 10:
                                    throw new Exception("Unable to connect to recorder, socket error.");

                                case 8:
                                    throw new Exception("Unable to connect to recorder, socket error.");
                            }
                            throw new Exception("Unable to connect to recorder.");
                        }
                        this.logging("Connected Succesfully", EventLogEntryType.Information);
                        // Frees the handle left from an earlier connection before a new delegate
                        // is registered below.
                        if (this.apiData.gcHandle.IsAllocated)
                        {
                            this.apiData.gcHandle.Free();
                        }
                        // Set before reading site info; if that read fails, the catch clears it
                        // again and the loop retries.
                        this.apiData.isConnected = true;
                        this.apiData.DvrSiteInfo.cbSize = Marshal.SizeOf(typeof(OpnDvrAPI.DVRSiteInfo));
                        result = OpnDvrAPI.DVRGetSiteInfo(this.apiData.DvrHandle, ref this.apiData.DvrSiteInfo);
                        if (result != OpnDvrAPI.DVRResult.DERR_SUCCESS)
                        {
                            OpnDvrAPI.DVRCloseConnection(this.apiData.DvrHandle);
                            this.apiData.DvrHandle = 0;
                            throw new Exception("Unable to retrieve site info");
                        }
                        // Indexed by camera number minus 1, because camera numbers passed to the
                        // API below start at 1.
                        this.apiData.DvrCameraInfo = new OpnDvrAPI.DVRCameraInfo[this.apiData.DvrSiteInfo.nCameraCount];
                        // A decoder left from an earlier connection is closed before a new one is
                        // opened.
                        if (this.apiData.hDecoder != 0)
                        {
                            OpnDvrDecAPI.DVRDecoderClose(this.apiData.hDecoder);
                        }
                        this.apiData.hDecoder = OpnDvrDecAPI.DVRDecoderOpen();
                        index = 0;
                        while (index < this.apiData.DvrSiteInfo.nCameraCount)
                        {
                            this.apiData.DvrCameraInfo[index] = new OpnDvrAPI.DVRCameraInfo();
                            this.apiData.DvrCameraInfo[index].cbSize = Marshal.SizeOf(this.apiData.DvrCameraInfo[index]);
                            OpnDvrAPI.DVRGetCameraInfo(
                                this.apiData.DvrHandle,
                                index + 1,
                                ref this.apiData.DvrCameraInfo[index]);
                            // Sets the decoder's output format code and flip mode for every camera
                            // channel from 1 to nCameraCount.
                            OpnDvrDecAPI.DVRDecoderSetFormat(this.apiData.hDecoder, index + 1, 0x32424752, OpnDvrDecAPI.FlipMode.TOP_BOTTOM_FLIP);
                            index++;
                        }
                        OpnDvrAPI.DVRSetCallbackFlag(this.apiData.DvrHandle, 1);
                        callback = new OpnDvrAPI.LiveCallBackDelegate(this.LiveCallbackEx);
                        // The local delegate would be the only managed reference to the callback;
                        // the GCHandle keeps it alive for as long as native code holds its
                        // function pointer.
                        this.apiData.gcHandle = GCHandle.Alloc(callback);
                        callbackPointer = Marshal.GetFunctionPointerForDelegate(callback);
                        result = OpnDvrAPI.DVRStartLiveEx(this.apiData.DvrHandle, callbackPointer.ToInt32(), 0, OpnDvrAPI.DVRVideoDataType.DV_SV_FRAME);
                        // Applying the masks here means bits set by createDisplay before any
                        // connection existed still reach the DVR once the link is up.
                        OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 0, liveMask);
                        if (this.apiData.DvrSiteInfo.nCameraCount > 32)
                        {
                            OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 1, liveMaskEx);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Every failure above ends here: it is logged as an error and isConnected is
                    // cleared, so the loop retries.
                    this.logging(exception.Message, EventLogEntryType.Error);
                    this.apiData.isConnected = false;
                }
                // Checked right after an attempt, so a Disconnect during connection stops the
                // thread without the 5 s wait.
                if (!this.apiData.bConnect)
                {
                    break;
                }
                if (!this.apiData.isConnected)
                {
                    // A failed or lost link waits 5 s plus the 250 ms below, 5.25 s in all,
                    // between attempts.
                    Thread.Sleep(5000);
                }
                Thread.Sleep(250);
            }
            // Cleanup on exit; it is skipped when Disconnect has already closed the handle and set
            // it to 0.
            if (this.apiData.DvrHandle != 0)
            {
                OpnDvrAPI.DVRStopLive(this.apiData.DvrHandle);
                OpnDvrAPI.DVRDisconnectSite(this.apiData.DvrHandle);
                OpnDvrAPI.DVRCloseConnection(this.apiData.DvrHandle);
                this.apiData.DvrHandle = 0;
            }
        }

        /// <summary>
        /// Native live callback, run on the DVR library's thread. A Param1 from 1 to nCameraCount
        /// is a camera number, and Param2 is the address of that camera's DVRCaptureData; any other
        /// Param1 is an event code with Param2 as its value. A frame is decoded only if some
        /// display that exists, whether enabled or not, lists the camera in camerasToDecode, and it
        /// is pushed only to enabled displays.
        /// </summary>
        public void LiveCallbackEx(int hndDVR, uint Param1, uint Param2, uint CallbackInstance)
        {
            try
            {
                // Example: with 16 cameras, Param1 = 5 is a frame from camera 5, while Param1 =
                // 0xf1 (241) is over 16 and goes to the event branch.
                if ((Param1 > 0) && (Param1 <= this.apiData.DvrSiteInfo.nCameraCount))
                {
                    bool decode = false;
                    if (this.primaryDisplay != null)
                    {
                        // Matching is by string, so a pane token must be written exactly as the
                        // decimal camera number, such as "5" and not "05", for its frames to be
                        // decoded.
                        foreach (string listed in this.primaryDisplay.camerasToDecode)
                        {
                            if (listed == Param1.ToString())
                            {
                                decode = true;
                            }
                        }
                    }
                    if (this.secondaryDisplay != null)
                    {
                        foreach (string listed in this.secondaryDisplay.camerasToDecode)
                        {
                            if (listed == Param1.ToString())
                            {
                                decode = true;
                            }
                        }
                    }
                    if (this.tertiaryDisplay != null)
                    {
                        foreach (string listed in this.tertiaryDisplay.camerasToDecode)
                        {
                            if (listed == Param1.ToString())
                            {
                                decode = true;
                            }
                        }
                    }
                    if (decode)
                    {
                        BufferData data = new BufferData();
                        // Param2 is widened through long to an address and read as the capture
                        // structure.
                        OpnDvrAPI.DVRCaptureData structure = (OpnDvrAPI.DVRCaptureData)Marshal.PtrToStructure((IntPtr)((long)Param2), typeof(OpnDvrAPI.DVRCaptureData));
                        int camera = (int)Param1;
                        DateTime now = DateTime.Now;
                        uint pFormat = 0;
                        byte[] decoded = null;
                        uint copySize = 0;
                        // Decoding runs push, prepare, pop in that order; if any step fails, the
                        // frame is dropped without logging.
                        if (OpnDvrDecAPI.DVRDecoderPush(this.apiData.hDecoder, camera, structure.lpEncFrameData, structure.dwEncFrameSize) == OpnDvrDecAPI.DECResult.DRC_SUCCESS)
                        {
                            OpnDvrDecAPI.DVRDecoderPrepareInfo info = new OpnDvrDecAPI.DVRDecoderPrepareInfo();
                            if (OpnDvrDecAPI.DVRDecoderPrepare(this.apiData.hDecoder, ref info) == OpnDvrDecAPI.DECResult.DRC_SUCCESS)
                            {
                                // The output buffer is sized from the decoder's reported size
                                // before pop fills it.
                                decoded = new byte[info.dwDecodeSize];
                                if (OpnDvrDecAPI.DVRDecoderPop(this.apiData.hDecoder, decoded, ref pFormat) != OpnDvrDecAPI.DECResult.DRC_SUCCESS)
                                {
                                    return;
                                }
                                copySize = info.dwDecodeSize;
                                // When the decoder reports this format code, the frame is
                                // converted to 3 bytes per pixel; for example, a 704 by 480 frame
                                // gives copySize = 704 × 480 × 3 = 1,013,760 bytes.
                                if (pFormat == 0x32555559)
                                {
                                    byte[] rgb = new byte[copySize = (uint)((structure.nWidth * structure.nHeight) * 3)];
                                    OpnDvrDecAPI.DVRConvertYUV2RGB(decoded, rgb, structure.nWidth, structure.nHeight, true);
                                    decoded = rgb;
                                }
                                using (Bitmap bitmap = new Bitmap(structure.nWidth, structure.nHeight, PixelFormat.Format24bppRgb))
                                {
                                    BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                                    if (bits != null)
                                    {
                                        try
                                        {
                                            // Copies copySize bytes straight to Scan0. This assumes a
                                            // tightly packed buffer with no row padding.
                                            Marshal.Copy(decoded, 0, bits.Scan0, (int)copySize);
                                        }
                                        finally
                                        {
                                            // Unlocking in finally keeps the bitmap usable even if
                                            // the copy throws.
                                            bitmap.UnlockBits(bits);
                                        }
                                        using (MemoryStream stream = new MemoryStream())
                                        {
                                            bitmap.Save(stream, ImageFormat.Bmp);
                                            stream.Position = 0;
                                            uint length = (uint)stream.Length;
                                            byte[] buffer = new byte[length];
                                            stream.Read(buffer, 0, (int)length);
                                            data.width = structure.nWidth;
                                            data.height = structure.nHeight;
                                            // The pushed data holds the decoded pixel bytes, their
                                            // size, frame dimensions, arrival time and, with OSD
                                            // names on, the camera's position name from
                                            // DvrCameraInfo at index camera − 1.
                                            data.buffer = decoded;
                                            data.bufferSize = (int)copySize;
                                            data.bufferTime = now;
                                            data.desc = this.bOSDName ? this.apiData.DvrCameraInfo[camera - 1].lpszPositionName : "";
                                        }
                                    }
                                }
                                // The same BufferData instance goes to every enabled display;
                                // empty or disabled slots are skipped.
                                if ((this.primaryDisplay != null) && this.primaryDisplay.enabled)
                                {
                                    this.primaryDisplay.drawArea.PushData(hndDVR, camera, data);
                                }
                                if ((this.secondaryDisplay != null) && this.secondaryDisplay.enabled)
                                {
                                    this.secondaryDisplay.drawArea.PushData(hndDVR, camera, data);
                                }
                                if ((this.tertiaryDisplay != null) && this.tertiaryDisplay.enabled)
                                {
                                    this.tertiaryDisplay.drawArea.PushData(hndDVR, camera, data);
                                }
                            }
                        }
                    }
                    return;
                }
                else
                {
                    int eventValue = (int)Param2;
                    // Param1 is cut to short before matching event codes.
                    switch (((short)Param1))
                    {
                        // For event 0xf1, Param2 is a bit mask over cameras: each camera whose bit
                        // is clear gets a black 10 by 10 image on every enabled display. Example:
                        // with 4 cameras and Param2 = binary 1011, only camera 3 has a clear bit
                        // and gets the image; 0xffffffff has every bit set and is skipped.
                        case 0xf1:
                            if (Param2 != 0xffffffff)
                            {
                                BufferData blank = new BufferData();
                                Bitmap bitmap = new Bitmap(10, 10);
                                for (int i = 0; i < bitmap.Height; i++)
                                {
                                    for (int j = 0; j < bitmap.Width; j++)
                                    {
                                        bitmap.SetPixel(i, j, Color.Black);
                                    }
                                }
                                DateTime time = DateTime.Now;
                                ImageConverter converter = new ImageConverter();
                                // The blank holds encoded image bytes rather than raw pixels, and
                                // its width and height stay 0.
                                byte[] buffer = (byte[])converter.ConvertTo(bitmap, typeof(byte[]));
                                bitmap.Dispose();
                                blank.width = 0;
                                blank.height = 0;
                                blank.buffer = buffer;
                                blank.bufferSize = buffer.Length;
                                blank.bufferTime = time;
                                blank.desc = "";
                                for (int x = 0; x < this.apiData.DvrSiteInfo.nCameraCount; x++)
                                {
                                    if (((long)Param2 & (1 << x)) == 0L)
                                    {
                                        if ((this.primaryDisplay != null) && this.primaryDisplay.enabled)
                                        {
                                            this.primaryDisplay.drawArea.PushData(hndDVR, x + 1, blank);
                                        }
                                        if ((this.secondaryDisplay != null) && this.secondaryDisplay.enabled)
                                        {
                                            this.secondaryDisplay.drawArea.PushData(hndDVR, x + 1, blank);
                                        }
                                        if ((this.tertiaryDisplay != null) && this.tertiaryDisplay.enabled)
                                        {
                                            this.tertiaryDisplay.drawArea.PushData(hndDVR, x + 1, blank);
                                        }
                                    }
                                }
                            }
                            return;

                        // Event 0xf6 with value 2 clears isConnected, so the connection thread
                        // runs a full connect again on its next pass, reusing the still-open
                        // handle.
                        case 0xf6:
                            switch (eventValue)
                            {
                                case 2:
                                    this.apiData.isConnected = false;
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a full-screen display for one slot. Its monitor is the first screen whose device
        /// name's last character appears in Monitor, falling back to the first screen. The form is
        /// sized to that screen's bounds and filled with one DivDrawArea, pane config.index is laid
        /// out, and the display is stored and, when sequencing is on, given its own sequencing
        /// thread. Finally the cameras of all its panes are ORed into the live masks and sent.
        /// Errors are logged, not thrown.
        /// </summary>
        public void createDisplay(int DisplayNumber, DisplayConfiguration config, string Monitor)
        {
            try
            {
                VideoDisplay display = new VideoDisplay();
                display.config = config;
                display.form = new Display();
                display.screen = Screen.AllScreens[0];
                foreach (Screen screen in Screen.AllScreens)
                {
                    // Example: Monitor "Display 2" matches a screen whose device name ends in '2'.
                    if (Monitor.Contains(screen.DeviceName[screen.DeviceName.Length - 1].ToString()))
                    {
                        display.screen = screen;
                        break;
                    }
                }
                // The form is shown before its bounds are set, then resized to cover the whole
                // chosen screen.
                display.form.Show();
                display.form.Top = display.screen.Bounds.Top;
                display.form.Left = display.screen.Bounds.Left;
                display.form.Width = display.screen.Bounds.Width;
                display.form.Height = display.screen.Bounds.Height;
                display.drawArea = new DivDrawArea();
                Point location = new Point(0, 0);
                Size size = new Size(display.form.Width, display.form.Height);
                display.rectangle = new Rectangle(location, size);
                display.form.SuspendLayout();
                display.drawArea.Width = display.rectangle.Width;
                display.drawArea.Height = display.rectangle.Height;
                display.drawArea.Top = display.rectangle.Top;
                display.drawArea.Left = display.rectangle.Left;
                display.form.Controls.Add(display.drawArea);
                display.drawArea.LoadData();
                display.form.ResumeLayout();
                // Panes are laid out before the display is stored in its slot, so the live
                // callback sees it only once camerasToDecode is filled.
                this.CreateDivision(display, display.config.index);
                switch (DisplayNumber)
                {
                    case 3:
                        this.tertiaryDisplay = display;
                        this.tertiaryDisplay.enabled = true;
                        if (this.tertiaryDisplay.config.seqEnabled)
                        {
                            // Each sequencing thread is started in a single-threaded apartment
                            // with its VideoDisplay as its argument.
                            this.tertiaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.tertiaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.tertiaryDisplay.seqThread.Start(this.tertiaryDisplay);
                        }
                        break;

                    case 2:
                        this.secondaryDisplay = display;
                        this.secondaryDisplay.enabled = true;
                        if (this.secondaryDisplay.config.seqEnabled)
                        {
                            this.secondaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.secondaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.secondaryDisplay.seqThread.Start(this.secondaryDisplay);
                        }
                        break;

                    default:
                        this.primaryDisplay = display;
                        this.primaryDisplay.enabled = true;
                        if (this.primaryDisplay.config.seqEnabled)
                        {
                            this.primaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.primaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.primaryDisplay.seqThread.Start(this.primaryDisplay);
                        }
                        break;
                }
                // Every pane of the configuration counts, not only the one shown. Tokens without a
                // "." are camera numbers; for example, "1,5,34" sets liveMask bits 0 and 4 (17)
                // and liveMaskEx bit 1 (2). Tokens with a "." are files and are skipped.
                foreach (string[] pane in display.config.seqPanes)
                {
                    foreach (string source in pane[2].Split(new char[] { ',' }))
                    {
                        if (!source.Contains("."))
                        {
                            if (Convert.ToInt32(source) < 33)
                            {
                                this.liveMask |= 1 << (Convert.ToInt32(source) - 1);
                                continue;
                            }
                            this.liveMaskEx |= 1 << (Convert.ToInt32(source) - 33);
                        }
                    }
                }
                // The handle may still be 0 before a connection exists; ConnectionThread sends
                // these masks again after each successful connect.
                OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 0, liveMask);
                if (this.apiData.DvrSiteInfo.nCameraCount > 32)
                {
                    OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 1, liveMaskEx);
                }
                this.logging("Display " + DisplayNumber.ToString() + " created succesfully.", EventLogEntryType.Information);
            }
            catch (Exception exception)
            {
                this.logging(exception.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Applies a new configuration to one slot. An empty slot that should be on, or a disabled
        /// one that should be on, is built anew by createDisplay. An enabled slot that should be
        /// off is marked disabled, has its sequencing stopped and its form closed. An enabled slot
        /// that stays on is rebuilt in place with the new config. A slot that is off and should
        /// stay off is left alone.
        /// </summary>
        public void updateDisplay(int DisplayNumber, DisplayConfiguration config, string Monitor, bool enabled)
        {
            try
            {
                // The masks are cleared only when display 1 is updated, so callers updating every
                // display must start with display 1 for the masks to reflect only the current
                // configurations; a display that is switched off returns early and adds no bits.
                if (DisplayNumber == 1)
                {
                    this.liveMask = 0;
                    this.liveMaskEx = 0;
                }
                VideoDisplay display = null;
                switch (DisplayNumber)
                {
                    case 3:
                        if ((this.tertiaryDisplay == null) && !enabled)
                        {
                            return;
                        }
                        if (this.tertiaryDisplay == null)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (!this.tertiaryDisplay.enabled && !enabled)
                        {
                            return;
                        }
                        if (!this.tertiaryDisplay.enabled && enabled)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (this.tertiaryDisplay.enabled && !enabled)
                        {
                            this.tertiaryDisplay.enabled = false;
                            this.tertiaryDisplay.config.seqEnabled = false;
                            this.tertiaryDisplay.form.Close();
                            return;
                        }
                        display = this.tertiaryDisplay;
                        break;

                    case 2:
                        if ((this.secondaryDisplay == null) && !enabled)
                        {
                            return;
                        }
                        if (this.secondaryDisplay == null)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (!this.secondaryDisplay.enabled && !enabled)
                        {
                            return;
                        }
                        if (!this.secondaryDisplay.enabled && enabled)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (this.secondaryDisplay.enabled && !enabled)
                        {
                            this.secondaryDisplay.enabled = false;
                            this.secondaryDisplay.config.seqEnabled = false;
                            this.secondaryDisplay.form.Close();
                            return;
                        }
                        display = this.secondaryDisplay;
                        break;

                    default:
                        if ((this.primaryDisplay == null) && !enabled)
                        {
                            return;
                        }
                        if (this.primaryDisplay == null)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (!this.primaryDisplay.enabled && !enabled)
                        {
                            return;
                        }
                        if (!this.primaryDisplay.enabled && enabled)
                        {
                            this.createDisplay(DisplayNumber, config, Monitor);
                            return;
                        }
                        if (this.primaryDisplay.enabled && !enabled)
                        {
                            this.primaryDisplay.enabled = false;
                            this.primaryDisplay.config.seqEnabled = false;
                            this.primaryDisplay.form.Close();
                            return;
                        }
                        display = this.primaryDisplay;
                        break;
                }
                // The old config's flag is cleared and the 1.25 s wait exceeds SeqThread's 1 s
                // tick, so the old thread can see it and exit before display.config is replaced
                // below and a new thread may start.
                display.config.seqEnabled = false;
                Thread.Sleep(1250);
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (Monitor.Contains(screen.DeviceName[screen.DeviceName.Length - 1].ToString()))
                    {
                        display.screen = screen;
                        break;
                    }
                }
                // A form closed earlier by disabling is disposed, so a new form and draw area are
                // created and loaded.
                if (display.form.IsDisposed)
                {
                    display.form = new Display();
                    display.form.Show();
                    display.drawArea = new DivDrawArea();
                    display.form.Controls.Add(display.drawArea);
                    display.drawArea.LoadData();
                }
                display.form.Top = display.screen.Bounds.Top;
                display.form.Left = display.screen.Bounds.Left;
                display.form.Width = display.screen.Bounds.Width;
                display.form.Height = display.screen.Bounds.Height;
                Point location = new Point(0, 0);
                Size size = new Size(display.form.Width, display.form.Height);
                display.rectangle = new Rectangle(location, size);
                display.form.SuspendLayout();
                display.drawArea.Width = display.rectangle.Width;
                display.drawArea.Height = display.rectangle.Height;
                display.drawArea.Top = display.rectangle.Top;
                display.drawArea.Left = display.rectangle.Left;
                display.form.ResumeLayout();
                // The new config takes effect from here; CreateDivision and the sequencing check
                // below read it.
                display.config = config;
                this.CreateDivision(display, display.config.index);
                switch (DisplayNumber)
                {
                    case 3:
                        if (this.tertiaryDisplay.config.seqEnabled)
                        {
                            this.tertiaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.tertiaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.tertiaryDisplay.seqThread.Start(this.tertiaryDisplay);
                        }
                        break;

                    case 2:
                        if (this.secondaryDisplay.config.seqEnabled)
                        {
                            this.secondaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.secondaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.secondaryDisplay.seqThread.Start(this.secondaryDisplay);
                        }
                        break;

                    default:
                        if (this.primaryDisplay.config.seqEnabled)
                        {
                            this.primaryDisplay.seqThread = new Thread(new ParameterizedThreadStart(this.SeqThread));
                            this.primaryDisplay.seqThread.SetApartmentState(ApartmentState.STA);
                            this.primaryDisplay.seqThread.Start(this.primaryDisplay);
                        }
                        break;
                }
                // Adds this display's cameras from the new config to the masks, then sends them as
                // in createDisplay.
                foreach (string[] pane in config.seqPanes)
                {
                    foreach (string source in pane[2].Split(new char[] { ',' }))
                    {
                        if (!source.Contains("."))
                        {
                            if (Convert.ToInt32(source) < 33)
                            {
                                this.liveMask |= 1 << (Convert.ToInt32(source) - 1);
                                continue;
                            }
                            this.liveMaskEx |= 1 << (Convert.ToInt32(source) - 33);
                        }
                    }
                }
                OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 0, this.liveMask);
                if (this.apiData.DvrSiteInfo.nCameraCount > 32)
                {
                    OpnDvrAPI.DVRSetLiveMaskEx(this.apiData.DvrHandle, 1, this.liveMaskEx);
                }
                this.logging("Display " + DisplayNumber.ToString() + " updated succesfully.", EventLogEntryType.Information);
            }
            catch (Exception exception)
            {
                this.logging(exception.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Lays out one pane, seqPanes[index], whose entries are: layout name, seconds to show, and
        /// a comma-separated source list. Sources fill areas 1, 2, 3 and so on, in order. Example:
        /// "3,intro.avi,logo.png" maps camera 3 to area 1, plays intro.avi in area 2 and shows
        /// logo.png as a still in area 3.
        /// </summary>
        private void CreateDivision(VideoDisplay display, int index)
        {
            string[] pane = (string[])display.config.seqPanes[index];
            // A layout name not listed here leaves the draw area's previous division unchanged.
            switch (pane[0])
            {
                case "Single Camera":
                    display.drawArea.Division = DivDrawArea.DivType.Div1;
                    break;

                case "4 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div4;
                    break;

                case "9 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div9;
                    break;

                case "16 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div16;
                    break;

                case "7 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div7;
                    break;

                case "10 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div10;
                    break;

                case "13 Camera Division":
                    display.drawArea.Division = DivDrawArea.DivType.Div13;
                    break;
            }
            int area = 1;
            // Emptied on each call, so only the cameras of the pane now shown are decoded by the
            // live callback.
            Array.Resize(ref display.camerasToDecode, 0);
            foreach (string source in pane[2].Split(new char[] { ',' }))
            {
                // Tokens without a "." are camera numbers: each is mapped to its area on the
                // current DVR handle and added to camerasToDecode.
                if (!source.Contains("."))
                {
                    display.drawArea.MapChannelToArea(area, this.apiData.DvrHandle, Convert.ToInt32(source));
                    Array.Resize(ref display.camerasToDecode, display.camerasToDecode.Length + 1);
                    display.camerasToDecode[display.camerasToDecode.Length - 1] = source;
                }
                else if (source.Contains("|"))
                {
                    // A "file|flag" token, such as "clip.avi|true", plays the file with the parsed
                    // boolean; it needs a "." to reach this branch.
                    string[] parts = source.Split(new char[] { '|' });
                    display.drawArea.PlayAVIData(area, Path.Combine(this.filePath, parts[0]), Convert.ToBoolean(parts[1]));
                }
                else if (Path.GetExtension(source).ToLower() == ".avi")
                {
                    // A plain .avi token plays with the flag set to false; the extension check
                    // ignores case.
                    display.drawArea.PlayAVIData(area, Path.Combine(this.filePath, source), false);
                }
                else
                {
                    Bitmap bitmap = new Bitmap(Path.Combine(this.filePath, source));
                    BufferData data = new BufferData();
                    DateTime time = DateTime.Now;
                    ImageConverter converter = new ImageConverter();
                    byte[] buffer = (byte[])converter.ConvertTo(bitmap, typeof(byte[]));
                    data.width = bitmap.Width;
                    data.height = bitmap.Height;
                    bitmap.Dispose();
                    data.buffer = buffer;
                    data.bufferSize = buffer.Length;
                    data.bufferTime = time;
                    data.desc = "file";
                    // Any other file is loaded as an image; the area is first mapped to channel 0
                    // on handle 0, so no live camera feeds it, and the still is then pushed with
                    // desc "file".
                    display.drawArea.MapChannelToArea(area, 0, 0);
                    display.drawArea.PushImageData(area, data);
                }
                area++;
            }
        }

        /// <summary>
        /// Cycles a display through its panes while config.seqEnabled stays true. When secondsLeft
        /// reaches 0 it lays out the pane at index, takes that pane's duration, and moves index on,
        /// wrapping to 0 after the last pane. Then it counts down in 1 s sleeps. Example: durations
        /// 10 and 5 show pane 0 for about 10 s and pane 1 for about 5 s, then repeat; a duration of
        /// 0 moves on after a single 1 s tick.
        /// </summary>
        private void SeqThread(object displayConfig)
        {
            VideoDisplay display = (VideoDisplay)displayConfig;
            int index = 0;
            int secondsLeft = 0;
            while (display.config.seqEnabled)
            {
                try
                {
                    if (secondsLeft == 0)
                    {
                        string[] pane = (string[])display.config.seqPanes[index];
                        secondsLeft = Convert.ToInt32(pane[1]);
                        this.CreateDivision(display, index);
                        index++;
                    }
                    // Checked again after the layout, so clearing the flag during CreateDivision
                    // ends the thread before it sleeps.
                    if (!display.config.seqEnabled)
                    {
                        return;
                    }
                    Thread.Sleep(1000);
                    if (secondsLeft > 0)
                    {
                        secondsLeft--;
                    }
                    if (index >= display.config.seqPanes.Count)
                    {
                        index = 0;
                    }
                }
                catch (Exception exception)
                {
                    // Errors are logged and the loop continues with the same counters.
                    this.logging(exception.Message, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Read by LiveCallbackEx for each decoded frame to decide whether desc carries the
        /// camera's position name.
        /// </summary>
        public bool OSDName
        {
            get =>
                this.bOSDName;
            set =>
                this.bOSDName = value;
        }
    }

    /// <summary>
    /// Connection state shared between threads: handles are 0 when not open, bConnect keeps
    /// ConnectionThread running, and isConnected tells it whether to attempt a connection.
    /// </summary>
    public class OpnApiData
    {
        public int DvrHandle;
        public int hDecoder;
        public OpnDvrAPI.DVRSiteInfo DvrSiteInfo;
        /// <summary>
        /// Filled on each connect with one entry per camera, at index camera − 1; the live callback
        /// reads position names from it.
        /// </summary>
        public OpnDvrAPI.DVRCameraInfo[] DvrCameraInfo;
        public OpnDvrAPI.DVRHardwareInfo DvrHardwareInfo;
        public string IPAddress;
        public int Port;
        public string Username;
        public string Password;
        public bool isConnected;
        /// <summary>
        /// Keeps the live callback delegate alive while native code holds its pointer; freed on
        /// reconnect and in Dispose.
        /// </summary>
        public GCHandle gcHandle;
        public bool bConnect;
    }

    /// <summary>
    /// One full-screen output: its form, the screen it covers, the draw area filling it, and its
    /// configuration. enabled decides whether live frames are pushed to it, seqThread runs its pane
    /// cycling, and camerasToDecode lists the camera numbers of the pane now shown, as strings.
    /// </summary>
    public class VideoDisplay
    {
        public bool enabled;
        public Form form;
        public Screen screen;
        public Rectangle rectangle;
        public DivDrawArea drawArea;
        public DisplayConfiguration config;
        public Thread seqThread;
        public string[] camerasToDecode;

        public VideoDisplay()
        {
            // Starting empty lets the live callback loop over it before CreateDivision has filled
            // it.
            this.camerasToDecode = new string[0];
        }
    }
}
