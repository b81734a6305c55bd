// Stand-in plug-in: real plug-ins come from other programs; this one handles the command "Sample" of the application "SampleApp".
using System;
using System.Collections.Generic;
using System.IO;
using PEPWSCommon;

namespace SamplePEPPlugin
{
    public class SamplePEPPlugin : IPEPWSPluginInterface
    {
        public string CommandID()
        {
            return "Sample";
        }

        public string ApplicationID()
        {
            return "SampleApp";
        }

        public bool SupplementData(PEPData pepData)
        {
            if (pepData.ApplicationDataFields == null)
                pepData.ApplicationDataFields = new Dictionary<String, String>();
            pepData.ApplicationDataFields["SamplePlugin"] = "supplemented";

            // PEP_URL points the upload at a server on this machine.
            string url = Environment.GetEnvironmentVariable("PEP_URL");
            if (!String.IsNullOrEmpty(url))
                pepData.PEPURLOverride = url;

            return true;
        }

        public void PostUploadCallback(string response)
        {
            File.AppendAllText(Path.Combine(PEPWSConstants.GetLocalMessagePath(), "SamplePEPPlugin.log"), response + Environment.NewLine);
        }
    }
}
