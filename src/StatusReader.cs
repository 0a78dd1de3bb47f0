using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;

namespace PelvoLia
{
    /// <summary>
    /// Reads a tank controller's status document (http://Address/status.xml) and keeps the last
    /// status it answered.
    /// </summary>
    public class StatusReader
    {
        public class ValueHistoryInstance
        {
            public string ProbeName { get; set; }

            public double Recording { get; set; }
        }

        public class OutletInstance
        {
            public string OutletName { get; set; }

            public string State { get; set; }
        }

        private ControllerInstance controller;

        public StatusReader(ControllerInstance controller)
        {
            this.controller = controller;
            this.ProbeReadings = new List<ValueHistoryInstance>();
            this.Outlets = new List<OutletInstance>();
        }

        #region Properties
        public bool Connected { get; private set; }

        /// <summary>
        /// Why the last read failed.
        /// </summary>
        public string Result { get; private set; }

        /// <summary>
        /// The time of the last good read, DateTime.MinValue until the first one.
        /// </summary>
        public DateTime UpdateTime { get; private set; }

        /// <summary>
        /// The probes of the last good read; each read replaces the list rather than changing it.
        /// </summary>
        public List<ValueHistoryInstance> ProbeReadings { get; private set; }

        public List<OutletInstance> Outlets { get; private set; }
        #endregion

        /// <summary>
        /// Reads the controller's status; an address that makes no valid URI throws
        /// UriFormatException after Result has been set.
        /// </summary>
        public void ReadHtmlStatus()
        {
            this.ReadStatus(null);
        }

        /// <summary>
        /// Sets an outlet to AUTO, ON or OFF and reads the status that the controller answers.
        /// </summary>
        public void SetOutletState(string outletName, string state)
        {
            this.ReadStatus(outletName + "_state=" + state);
        }

        private void ReadStatus(string postData)
        {
            this.Connected = false;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + this.controller.Address + "/status.xml");
                if (MainForm.WebTimeout > 0)
                    request.Timeout = MainForm.WebTimeout * 1000;

                if (postData != null)
                {
                    Utilities.WriteHtmlStream(request, postData, this.controller.UserName, this.controller.Password);
                }
                else if (!String.IsNullOrEmpty(this.controller.UserName) && !String.IsNullOrEmpty(this.controller.Password))
                {
                    request.Credentials = new NetworkCredential(this.controller.UserName, this.controller.Password);
                }

                XmlDocument document = new XmlDocument();
                using (WebResponse response = request.GetResponse())
                {
                    document.Load(response.GetResponseStream());
                }

                List<ValueHistoryInstance> probes = new List<ValueHistoryInstance>();
                foreach (XmlNode node in document.SelectNodes("/status/probes/probe"))
                {
                    probes.Add(new ValueHistoryInstance { ProbeName = node["name"].InnerText, Recording = double.Parse(node["value"].InnerText, CultureInfo.InvariantCulture) });
                }

                List<OutletInstance> outlets = new List<OutletInstance>();
                foreach (XmlNode node in document.SelectNodes("/status/outlets/outlet"))
                {
                    outlets.Add(new OutletInstance { OutletName = node["name"].InnerText, State = node["state"].InnerText });
                }

                this.ProbeReadings = probes;
                this.Outlets = outlets;
                this.UpdateTime = DateTime.Now;
                this.Connected = true;
            }
            catch (UriFormatException)
            {
                this.Result = string.Format("'{0}' is not a valid address", this.controller.Address);
                throw;
            }
            catch (WebException e)
            {
                this.Result = e.Message;
            }
            catch (XmlException e)
            {
                this.Result = e.Message;
            }
            catch (FormatException e)
            {
                this.Result = e.Message;
            }
            finally
            {
                this.controller.OnStatusChanged();
            }
        }
    }
}
