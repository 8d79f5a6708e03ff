namespace Software_Spot_Monitor
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// The settings file that the user edits by hand: the recorder, the camera names on screen and
    /// displays 1 to 3.
    /// </summary>
    public class Settings
    {
        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SoftwareSpotMonitor", "Settings.xml");

        public string IPAddress;
        public int Port;
        public string Username;
        public string Password;
        public bool OSDName = true;
        [XmlElement("Display")]
        public DisplaySettings[] Displays = new DisplaySettings[0];

        public static Settings Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Display 1, 2 or 3; one the file leaves out is disabled.
        /// </summary>
        public DisplaySettings Display(int number)
        {
            return (number <= this.Displays.Length) ? this.Displays[number - 1] : new DisplaySettings();
        }
    }

    public class DisplaySettings
    {
        [XmlAttribute]
        public bool Enabled;
        /// <summary>
        /// Matched against the last character of the screens' device names.
        /// </summary>
        [XmlAttribute]
        public string Monitor = "";
        /// <summary>
        /// The pane shown when not in sequence.
        /// </summary>
        [XmlAttribute]
        public int Index;
        [XmlAttribute]
        public bool SeqEnabled;
        [XmlElement("Pane")]
        public PaneSettings[] Panes = new PaneSettings[0];

        public DisplayConfiguration Configuration()
        {
            DisplayConfiguration config = new DisplayConfiguration();
            config.index = this.Index;
            config.seqEnabled = this.SeqEnabled;
            config.seqPanes = new ArrayList();
            foreach (PaneSettings pane in this.Panes)
            {
                config.seqPanes.Add(new string[] { pane.Layout, pane.Seconds, pane.Sources });
            }
            return config;
        }
    }

    /// <summary>
    /// A layout name such as "4 Camera Division", the seconds it shows in a sequence, and its
    /// areas in order: camera numbers and file names from the Files folder ("name|true" loops a
    /// video).
    /// </summary>
    public class PaneSettings
    {
        [XmlAttribute]
        public string Layout;
        [XmlAttribute]
        public string Seconds = "10";
        [XmlAttribute]
        public string Sources;
    }
}
