using System.Collections.Generic;

namespace PelvoLia
{
    /// <summary>
    /// The settings and master list of tank controllers that MainForm saves to SavedSettings.xml.
    /// </summary>
    public class SavedSettings
    {
        public int Version { get; set; }

        public int PollInterval { get; set; }

        public int WebTimeout { get; set; }

        public List<ControllerInstance> Controllers { get; set; }
    }
}
