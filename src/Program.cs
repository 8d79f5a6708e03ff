/*
 * Reads the settings, connects to the recorder and creates the enabled displays 1 to 3. A
 * two-second timer then calls Poll, which reloads the settings when the file's write time changes
 * and applies every display again on a change or once the link stops pending. Start must run
 * before Poll, which reads the loaded settings. Poll logs its own errors and the timer keeps
 * going, while an error in Start or the message loop is logged and ends the program.
 */
namespace Software_Spot_Monitor
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// The start: reads the settings file, connects to the recorder, opens the enabled displays and
    /// applies changes of the settings file while it runs. Esc in a display window ends it.
    /// </summary>
    internal class Program
    {
        private const string LogSource = "Software Spot Monitor";
        private readonly APIControls api;
        private readonly string path;
        private Settings settings;
        private DateTime written;
        private bool linkPending = true;

        internal Program(APIControls api, string path)
        {
            this.api = api;
            this.path = path;
        }

        [STAThread]
        private static void Main()
        {
            if (!EventLog.SourceExists(LogSource))
            {
                EventLog.CreateEventSource(LogSource, "Application");
            }
            APIControls api = new APIControls(new EventLog("Application", ".", LogSource));
            try
            {
                Program program = new Program(api, Settings.FilePath);
                program.Start();
                // A Windows Forms timer, so each Poll runs on the UI thread inside the
                // Application.Run loop.
                Timer timer = new Timer();
                timer.Interval = 2000;
                timer.Tick += delegate { program.Poll(); };
                timer.Start();
                // With no main form, this returns only when Application.Exit is called, as Esc in
                // a display window does.
                Application.Run();
            }
            catch (Exception exception)
            {
                api.logging(exception.Message, EventLogEntryType.Error);
            }
            api.Dispose();
        }

        internal void Start()
        {
            this.Load();
            this.api.OSDName = this.settings.OSDName;
            this.api.Connect(this.settings.IPAddress, this.settings.Port, this.settings.Username, this.settings.Password);
            for (int number = 1; number <= 3; number++)
            {
                DisplaySettings display = this.settings.Display(number);
                if (display.Enabled)
                {
                    this.api.createDisplay(number, display.Configuration(), display.Monitor);
                }
            }
        }

        /// <summary>
        /// Applies a changed settings file, and the displays again when the link has come up, since
        /// live panes are linked to the connection that is up when they are made.
        /// </summary>
        internal void Poll()
        {
            try
            {
                // Any difference counts as a change, an older time as well as a newer one.
                bool changed = File.GetLastWriteTimeUtc(this.path) != this.written;
                if (changed)
                {
                    this.Load();
                }
                bool pending = this.api.IsNewDVRConnection(this.settings.IPAddress, this.settings.Port, this.settings.Username, this.settings.Password);
                // linkPending starts true, so the first tick where the check returns false applies
                // the displays once; on later ticks linkPending is false and nothing is applied
                // again.
                if (changed || (this.linkPending && !pending))
                {
                    this.api.OSDName = this.settings.OSDName;
                    for (int number = 1; number <= 3; number++)
                    {
                        DisplaySettings display = this.settings.Display(number);
                        // Enabled is passed so that a display turned off in the file can be
                        // switched off; Start creates only the enabled ones.
                        this.api.updateDisplay(number, display.Configuration(), display.Monitor, display.Enabled);
                    }
                }
                this.linkPending = pending;
            }
            catch (Exception exception)
            {
                this.api.logging(exception.Message, EventLogEntryType.Error);
            }
        }

        private void Load()
        {
            // Taken before parsing. If the parse throws, the time is already stored and the old
            // settings stay in use until the file changes again.
            this.written = File.GetLastWriteTimeUtc(this.path);
            this.settings = Settings.Load(this.path);
        }
    }
}
