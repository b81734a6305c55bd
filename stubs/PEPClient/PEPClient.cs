// Stand-in for the PEP client library: collects a message and posts it as plain XML to the PEP web service.
using System;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Sage.PEP.Client
{
    public class PEPClient
    {
        // the client's own flags, in a subkey of the service's registry key.
        private const string FlagKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Sage\PEP\Client";
        private readonly XElement _message = new XElement("upload");
        private string _url;

        public void SetURL(string url)
        {
            _url = url;
        }

        public void SetApplicationID(string applicationID)
        {
            _message.Add(new XElement("applicationID", applicationID));
        }

        public void SetTag1(string tag)
        {
            _message.Add(new XElement("tag1", tag));
        }

        public void SetTag2(string tag)
        {
            _message.Add(new XElement("tag2", tag));
        }

        public void AddCustomEnvironmentField(string key, string value)
        {
            _message.Add(new XElement("customEnvironmentField", new XAttribute("key", key), new XAttribute("value", value)));
        }

        public void AddApplicationDataField(string key, string value)
        {
            _message.Add(new XElement("applicationDataField", new XAttribute("key", key), new XAttribute("value", value)));
        }

        /// <returns>The status word that the PEP web service answers.</returns>
        public string Upload()
        {
            return Send("upload");
        }

        /// <returns>The popup XML that the PEP web service answers.</returns>
        public string PreviewUpload()
        {
            return Send("preview");
        }

        private string Send(string kind)
        {
            _message.Name = kind;
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                web.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                return web.UploadString(_url, _message.ToString());
            }
        }

        public void GloballyDisablePEP()
        {
            Registry.SetValue(FlagKey, "GloballyDisabled", 1);
        }

        public bool IsPEPGloballyDisabled()
        {
            return IsFlagSet("GloballyDisabled");
        }

        public bool IsPEPStopped()
        {
            return IsFlagSet("Stopped");
        }

        private static bool IsFlagSet(string name)
        {
            return Convert.ToString(Registry.GetValue(FlagKey, name, 0)) == "1";
        }
    }
}
