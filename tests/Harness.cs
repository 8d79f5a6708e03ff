using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Software_Spot_Monitor;
using Software_Spot_Monitor.Video;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives APIControls as the program does, on the test's thread, which pumps the window messages
/// while it waits. Closes what a test opened.
/// </summary>
public abstract class Harness : IDisposable
{
    /// <summary>
    /// Still images and videos named as sources are looked up here, so tests write their files into
    /// this folder.
    /// </summary>
    public static readonly string FilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SoftwareSpotMonitor", "Files");
    internal APIControls Api;
    protected EventLog Log;
    private Process recorder;

    static Harness()
    {
        // This points Mono's event log at a store under the temp folder named after this process,
        // so one run never reads another's entries. It runs before any instance is built and so
        // before a source is created.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "ssm-test-eventlog-" + Process.GetCurrentProcess().Id));
        Directory.CreateDirectory(FilesFolder);
    }

    protected Harness()
    {
        // A new source per test lets Count ignore entries that earlier tests wrote to the same
        // log.
        string source = "ssm-test-" + Guid.NewGuid().ToString("N");
        EventLog.CreateEventSource(source, "Application");
        this.Log = new EventLog("Application", ".", source);
        this.Api = new APIControls(this.Log);
    }

    public virtual void Dispose()
    {
        this.Api.Dispose();
        foreach (Display display in Application.OpenForms.OfType<Display>().ToArray())
        {
            display.Close();
        }
        this.StopRecorder();
    }

    protected bool Logged(string message)
    {
        return this.Count(message) > 0;
    }

    protected int Count(string message)
    {
        // Matches must be exact in both source and message.
        return new EventLog("Application").Entries.Cast<EventLogEntry>().Count(e => e.Source == this.Log.Source && e.Message == message);
    }

    protected static bool WaitFor(Func<bool> condition, int seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // The condition is tested before the deadline, so a condition that becomes true at the
        // last moment still counts. DoEvents lets the forms' handlers and timers run on this
        // thread between tries, every 50 ms.
        while (!condition())
        {
            if (DateTime.Now > end)
            {
                return false;
            }
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// Panes as layout name, seconds and sources, three strings each.
    /// </summary>
    protected static DisplayConfiguration Config(bool sequence, params string[] panes)
    {
        DisplayConfiguration config = new DisplayConfiguration();
        config.seqEnabled = sequence;
        config.seqPanes = new ArrayList();
        // Arguments are taken in threes, so a count that is not a multiple of three throws.
        for (int i = 0; i < panes.Length; i += 3)
        {
            config.seqPanes.Add(new string[] { panes[i], panes[i + 1], panes[i + 2] });
        }
        return config;
    }

    protected static Display LastDisplay()
    {
        return Application.OpenForms.OfType<Display>().Last();
    }

    protected static DrawArea Area(Display display, int area)
    {
        // Area numbers start at 1 and index the children of the display's single DivDrawArea.
        return (DrawArea)display.Controls.OfType<DivDrawArea>().Single().Controls[area - 1];
    }

    protected static Color Pixel(Control control, int x, int y)
    {
        using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
        {
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap.GetPixel(x, y);
        }
    }

    protected static bool Near(Color a, Color b)
    {
        // The colours match when the summed R, G and B differences are below 30.
        return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 30;
    }

    protected static int FreePort()
    {
        // Port 0 makes the system pick a free port. The listener is stopped so that the recorder
        // can bind the same port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the stand-in recorder with user admin, password secret and the cameras given.
    /// </summary>
    protected void StartRecorder(int port, string cameras)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recorder.exe");
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " admin secret " + cameras);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        this.recorder = Process.Start(start);
        // The call blocks until the recorder prints its first line, so callers connect only after
        // that.
        this.recorder.StandardOutput.ReadLine();
    }

    protected void StopRecorder()
    {
        if (this.recorder != null)
        {
            // Clearing the field makes a second call, such as the one from Dispose, do nothing.
            this.recorder.Kill();
            this.recorder.WaitForExit();
            this.recorder = null;
        }
    }
}
