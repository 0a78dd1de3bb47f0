using System;
using System.Xml.Serialization;

namespace PelvoLia
{
    /// <summary>
    /// One tank and the controller that serves its status over HTTP.
    /// </summary>
    public class ControllerInstance
    {
        public delegate void StatusChanged(object sender, EventArgs e);

        /// <summary>
        /// Raised after every status read, good or failed, on the thread that read.
        /// </summary>
        public event EventHandler StatusChangedEvent;

        public ControllerInstance()
        {
            this.LastStatus = new StatusReader(this);
        }

        public string TankName { get; set; }

        /// <summary>
        /// host[:port] of the tank controller.
        /// </summary>
        public string Address { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The last status read from the controller; it is not saved, so a fresh start waits for
        /// the first read.
        /// </summary>
        [XmlIgnore]
        public StatusReader LastStatus { get; private set; }

        internal void OnStatusChanged()
        {
            EventHandler handler = this.StatusChangedEvent;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
