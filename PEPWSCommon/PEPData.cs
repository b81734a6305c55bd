/*
 * Holds one PEP message as public fields: command and application IDs, two tags, optional
 * overrides of the application ID and upload URL, and two string-keyed field dictionaries.
 */
using System;
using System.Collections.Generic;

namespace PEPWSCommon
{
    /// <summary>
    /// Object representation of a PEP message.
    /// </summary>
    public class PEPData
    {
        public string commandID;
        public string applicationID;
        public string applicationIDOverride;
        public string PEPURLOverride;
        public string Tag1;
        public string Tag2;
        public Dictionary<String, String> CustomEnvironmentFields;
        public Dictionary<String, String> ApplicationDataFields;
    }
}
