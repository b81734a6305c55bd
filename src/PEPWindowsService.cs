using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using PEPWSCommon;
using Sage.PEP.Client;

namespace PEPWindowsService
{
    public class PEPWindowsService : ServiceBase
    {
        /// <summary>
        /// This pattern serves both as the watcher filter and as the directory listing pattern.
        /// </summary>
        private const string _pepFileExtension = "*.pep";
        private const string PEP_SERVER = "https://na.pep.services.example/pepwebservice.asmx";

        // ageLimit is used to filter out PEP messages that are too old.  The application writing the PEP message has a timeout that
        // causes it to terminate after a short period of time even if the upload API hasn't returned.  Attempts to upload after
        // the application has ended lead to tickets that say 'Customer has clicked through PEP', which can be misleading.
        private static readonly TimeSpan _ageLimit = new TimeSpan(0, 1, 0, 0);
        private readonly string _pepDirectoryPath = PEPWSConstants.GetLocalMessagePath();
        private Dictionary<string, IPEPWSPluginInterface> _plugins = new Dictionary<string, IPEPWSPluginInterface>();
        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// A custom PEP field of key: 6FE5C6E87E8048dcA7CBF393B2CF521C and value 6FE5C6E87E8048dcA7CBF393B2CF521C indicates
        /// that the PEP Message was a preview that wants a response with the popup XML.
        /// </summary>
        private static bool _previewOnly;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor for PEP Windows Service.
        /// </summary>
        public PEPWindowsService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Retrieves a list of plugin directory paths from the registry.
        /// </summary>
        /// <returns>String array with path to each directory that plugins should be loaded from.</returns>
        private static string[] GetPEPPluginPath()
        {
            string path = "";

            // Get the path of the plugins
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sage\PEP");
            if (key != null)
            {
                path = key.GetValue("PEPWSPluginPath", "").ToString();
            }

            // The value is a semicolon-separated list. With no key or value, this yields one empty
            // entry, which Directory.Exists rejects, so no plugins load.
            return path.Split(';');
        }

        /// <summary>
        /// Confirms that signed assembly is signed with the same public key as this service, and that its signature is valid.
        /// </summary>
        /// <param name="path">Path of the assembly to examine.</param>
        /// <returns>Whether or not it is safe to load this assembly.</returns>
        public static bool AuthenticateSignedAssembly(string path)
        {
            bool trustedDLL = false;

            try
            {
                // Check if a Managed Code PEP
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);

                if (assemblyName != null)
                {
                    // Get public token
                    String amToken = Convert.ToBase64String(assemblyName.GetPublicKeyToken());

                    // Validate that key is placed here
                    String sPublic = Convert.ToBase64String(Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken());

                    if (amToken != null && sPublic != null)
                    {
                        // The signature is only checked when the key tokens match, so a foreign
                        // key never reaches the PE parsing.
                        trustedDLL = (amToken == sPublic) && VerifyStrongNameSignature(path, assemblyName.GetPublicKey());
                    }
                }

                return trustedDLL;
            }
            catch (BadImageFormatException)
            {
                try
                {
                    // Check if a native PEP (Classic)
                    X509Certificate nativeCert = X509Certificate.CreateFromSignedFile(path);

                    // This bit of silliness is to make sure that the name of 
                    // the cert is what we expect. 
                    if (!String.IsNullOrEmpty(nativeCert.Issuer))
                    {
                        String subject = nativeCert.Subject;

                        if (subject != null && subject.Contains("Sage"))
                        {
                            // and that the certificate chains to a trusted root.
                            trustedDLL = new X509Chain().Build(new X509Certificate2(nativeCert));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // On any other exception we will exit if statement
                return false;
            }

            return trustedDLL;
        }

        /// <summary>
        /// Checks the strong-name signature of an assembly against the public key in its name. The file is hashed as it
        /// was signed: headers with the checksum and the certificate table entry zeroed, then each section, less the signature.
        /// </summary>
        /// <param name="path">Path of the assembly to examine.</param>
        /// <param name="publicKey">Public key blob of the assembly's name.</param>
        /// <returns>Whether the signature is valid.</returns>
        private static bool VerifyStrongNameSignature(string path, byte[] publicKey)
        {
            byte[] image = File.ReadAllBytes(path);
            // The DOS header holds the PE signature offset at 0x3C; the optional header starts 24
            // bytes later, past the 4-byte signature and the 20-byte file header.
            int peHeader = BitConverter.ToInt32(image, 0x3C);
            int optionalHeader = peHeader + 24;
            // Magic 0x20B marks PE32+, whose data directories begin at offset 112 of the optional
            // header rather than 96.
            int dataDirectories = optionalHeader + (BitConverter.ToUInt16(image, optionalHeader) == 0x20B ? 112 : 96);
            // The optional header's size sits at offset 16 of the file header, so the section
            // table follows it directly.
            int sectionTable = optionalHeader + BitConverter.ToUInt16(image, peHeader + 20);
            // Each section header is 40 bytes, so 3 sections end the table 120 bytes after it
            // starts.
            int sectionTableEnd = sectionTable + 40 * BitConverter.ToUInt16(image, peHeader + 6);

            // This maps an RVA to a file offset through the section holding it. For example, RVA
            // 0x2050 in a section at 0x2000 whose raw data starts at 0x200 gives 0x250.
            Func<int, int> fileOffset = rva =>
            {
                for (int section = sectionTable; section < sectionTableEnd; section += 40)
                {
                    int virtualAddress = BitConverter.ToInt32(image, section + 12);
                    if (rva >= virtualAddress && rva < virtualAddress + BitConverter.ToInt32(image, section + 8))
                        return rva - virtualAddress + BitConverter.ToInt32(image, section + 20);
                }
                // No section holds the RVA. AuthenticateSignedAssembly's general catch turns this
                // into a false result.
                throw new ArgumentOutOfRangeException("rva");
            };

            // the CLI header (data directory 14) holds the place and size of the signature.
            int cliHeader = fileOffset(BitConverter.ToInt32(image, dataDirectories + 14 * 8));
            // Offsets 32 and 36 of the CLI header give the strong-name signature's RVA and size.
            int signature = fileOffset(BitConverter.ToInt32(image, cliHeader + 32));
            int signatureSize = BitConverter.ToInt32(image, cliHeader + 36);
            // The signature is stored little-endian, while VerifyData expects big-endian bytes, so
            // it is reversed.
            byte[] signatureValue = image.Skip(signature).Take(signatureSize).Reverse().ToArray();

            // The PE checksum, at offset 64 of the optional header in both formats, changes after
            // signing and is hashed as zero.
            Array.Clear(image, optionalHeader + 64, 4);
            // Data directory 4, the certificate table, may be filled in after strong-name signing
            // and is hashed as zero.
            Array.Clear(image, dataDirectories + 4 * 8, 8);
            var signedContent = new MemoryStream();
            signedContent.Write(image, 0, sectionTableEnd);
            // Sections are hashed from their raw data, 16 bytes in for size and 20 for offset,
            // leaving out the signature bytes themselves.
            for (int section = sectionTable; section < sectionTableEnd; section += 40)
            {
                int start = BitConverter.ToInt32(image, section + 20);
                int end = start + BitConverter.ToInt32(image, section + 16);
                if (signature >= start && signature < end)
                {
                    signedContent.Write(image, start, signature - start);
                    start = signature + signatureSize;
                }
                signedContent.Write(image, start, end - start);
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                // the key blob follows the 12 bytes that name its algorithms.
                rsa.ImportCspBlob(publicKey.Skip(12).ToArray());
                // Strong-name signatures here are checked as RSA over a SHA1 hash of the content
                // built above.
                return rsa.VerifyData(signedContent.ToArray(), "SHA1", signatureValue);
            }
        }

        /// <summary>
        /// Loads each plugin found in each plugin directory from the registry.
        /// </summary>
        private void LoadPlugins()
        {
            string[] pepPluginPath = GetPEPPluginPath();

            foreach (var path in pepPluginPath)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        var files = Directory.GetFiles(path, "*PEPPlugin.dll");
                        foreach (var file in files)
                        {

                            try
                            {
                                // Only assemblies that pass the key and signature checks are
                                // loaded into the process.
                                if (AuthenticateSignedAssembly(file))
                                {
                                    var dllAssembly = Assembly.LoadFile(file);

                                    foreach (Type type in dllAssembly.GetTypes())
                                    {
                                        // Types are matched by interface name only.
                                        if (type.GetInterface("IPEPWSPluginInterface") != null)
                                        {
                                            IPEPWSPluginInterface plugin = (IPEPWSPluginInterface)Activator.CreateInstance(type);
                                            // The key must match the one HandlePEPMessage builds.
                                            // A duplicate key throws, which skips the rest of that
                                            // assembly's types.
                                            _plugins.Add((plugin.CommandID() + ":" + plugin.ApplicationID()), plugin);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Creates a file watching task to monitor for new PEP Messages.
        /// </summary>
        /// <param name="args">Not used.</param>
        protected override void OnStart(string[] args)
        {
            // Plugins are loaded before the watcher starts, so the first event already sees them.
            LoadPlugins();

            // Any earlier watcher is unhooked and disposed so that handlers are not attached
            // twice.
            if (_fileWatcher != null)
            {
                _fileWatcher.Created -= HandlePEPMessage;
                _fileWatcher.Changed -= HandlePEPMessage;
                _fileWatcher.Dispose();
            }

            // This throws if the message directory does not exist, which fails the service start.
            _fileWatcher = new FileSystemWatcher(_pepDirectoryPath, _pepFileExtension);
            _fileWatcher.Created += HandlePEPMessage;
            _fileWatcher.Changed += HandlePEPMessage;
            // Events are enabled only once both handlers are attached.
            _fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Destroys the file watching task.
        /// </summary>
        protected override void OnStop()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.Created -= HandlePEPMessage;
                _fileWatcher.Changed -= HandlePEPMessage;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
        }

        /// <summary>
        /// Takes a PEP Message that was written to a file, and loads an object representation of the data.
        /// </summary>
        /// <param name="xmlDoc">XML document for a PEP Message.</param>
        /// <returns>Object representation of the data.</returns>
        private static PEPData ParseMessage(XmlDocument xmlDoc)
        {
            var pepData = new PEPData();

            // find the magical 'this is a pep message' element
            XmlNode node = xmlDoc.SelectSingleNode("/PEP/B6A748F2048D406fBF7D7B38396A189A");
            // Without the marker element and value, the file is not treated as a message and null
            // is returned.
            if (node == null || node.Attributes == null || node.Attributes["value"] == null)
                return null;

            // must match the marker value.
            if (!node.Attributes["value"].InnerXml.Equals("4D8A68CD69CA408fAFFFEE3D7F8B13E6")) return null;

            node = xmlDoc.SelectSingleNode("/PEP/command");
            if (node == null || node.Attributes == null || node.Attributes["value"] == null)
                pepData.commandID = String.Empty;
            else
                pepData.commandID = node.Attributes["value"].InnerXml;

            node = xmlDoc.SelectSingleNode("/PEP/application");
            if (node == null || node.Attributes == null || node.Attributes["value"] == null)
                pepData.applicationID = String.Empty;
            else
                pepData.applicationID = node.Attributes["value"].InnerXml;

            node = xmlDoc.SelectSingleNode("/PEP/tag1");
            if ((node != null) && (node.Attributes != null) && (node.Attributes["value"] != null))
                pepData.Tag1 = node.Attributes["value"].InnerXml;

            node = xmlDoc.SelectSingleNode("/PEP/tag2");
            if ((node != null) && (node.Attributes != null) && (node.Attributes["value"] != null))
                pepData.Tag2 = node.Attributes["value"].InnerXml;


            // are there custom fields in this PEP message?
            XmlNodeList nodeList = xmlDoc.SelectNodes("/PEP/CustomEnvironmentFields/item");
            // The dictionary is created only when at least one item exists, and otherwise stays
            // null.
            foreach (XmlNode anode in nodeList)
            {
                // if so, stick them in the object
                if (pepData.CustomEnvironmentFields == null)
                    pepData.CustomEnvironmentFields = new Dictionary<String, String>();

                if ((anode.Attributes != null) &&
                    (anode.Attributes["key"] != null) && (anode.Attributes["value"] != null))
                {
                    // a special key/value pair marks the message as a preview request.
                    if (anode.Attributes["key"].InnerXml.Equals("6FE5C6E87E8048dcA7CBF393B2CF521C") &&
                        anode.Attributes["value"].InnerXml.Equals("6FE5C6E87E8048dcA7CBF393B2CF521C"))
                    {
                        // The preview marker is only recorded as a flag and is never passed on as
                        // a field.
                        _previewOnly = true;
                    }
                    else
                    {
                        // A duplicate key throws. The caller then has no message, so the file is
                        // kept until it ages out.
                        pepData.CustomEnvironmentFields.Add(anode.Attributes["key"].InnerXml, anode.Attributes["value"].InnerXml);
                    }
                }
            }

            nodeList = xmlDoc.SelectNodes("/PEP/ApplicationDataFields/item");
            foreach (XmlNode anode in nodeList)
            {
                // if so, stick them in the object
                if (pepData.ApplicationDataFields == null)
                    pepData.ApplicationDataFields = new Dictionary<String, String>();

                if ((anode.Attributes != null) &&
                    (anode.Attributes["key"] != null) && (anode.Attributes["value"] != null))
                {
                    pepData.ApplicationDataFields.Add(anode.Attributes["key"].InnerXml, anode.Attributes["value"].InnerXml);
                }
            }

            return pepData;
        }

        /// <summary>
        /// Checks the registry for a global disable of PEP.
        /// </summary>
        /// <returns>Returns true if PEP is globally disabled in the registry.</returns>
        public bool GetPEPRegistryDisable()
        {
            // Only a value whose text is "1" disables PEP. A missing value defaults to false,
            // whose text is "False".
            return (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Sage\PEP", "GlobalDisable", false).ToString() == "1");
        }

        private void SetPEPData(PEPClient pepClient, PEPData pepData)
        {
            // A non-empty override in the message takes precedence over the default server and
            // application ID.
            pepClient.SetURL(String.IsNullOrEmpty(pepData.PEPURLOverride) ? PEP_SERVER : pepData.PEPURLOverride);
            pepClient.SetApplicationID(String.IsNullOrEmpty(pepData.applicationIDOverride) ? pepData.applicationID : pepData.applicationIDOverride);

            if (!String.IsNullOrEmpty(pepData.Tag1))
                pepClient.SetTag1(pepData.Tag1);

            if (!String.IsNullOrEmpty(pepData.Tag2))
                pepClient.SetTag2(pepData.Tag2);

            //set the custom environment fields
            if (pepData.CustomEnvironmentFields != null)
            {
                foreach (var entry in pepData.CustomEnvironmentFields)
                {
                    // Fields with an empty key or value are not sent.
                    if (!String.IsNullOrEmpty(entry.Key) && !String.IsNullOrEmpty(entry.Value))
                        pepClient.AddCustomEnvironmentField(entry.Key, entry.Value);
                }
            }

            //set the application data fields
            if (pepData.ApplicationDataFields != null)
            {
                foreach (var entry in pepData.ApplicationDataFields)
                    if (!string.IsNullOrEmpty(entry.Key) && !string.IsNullOrEmpty(entry.Value))
                        pepClient.AddApplicationDataField(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Opens and process PEP messages that currently exist in the pep directory.
        /// </summary>
        /// <param name="source">Object sender.</param>
        /// <param name="e">Event data.</param>
        [MethodImpl(MethodImplOptions.Synchronized)] // one handler at a time: one file raises both Created and Changed.
        private void HandlePEPMessage(Object source, FileSystemEventArgs e)
        {
            try
            {
                // Each event processes every message file in the directory, not just the one that
                // raised it.
                string[] pepfiles = Directory.GetFiles(_pepDirectoryPath, _pepFileExtension);

                // add a half-second sleep before trying to pick up the files.
                Thread.Sleep(500);

                foreach (String filePath in pepfiles)
                {
                    // The preview flag is per message and is reset before each file is parsed.
                    _previewOnly = false;
                    PEPClient pepClient = new PEPClient();

                    if (GetPEPRegistryDisable() || pepClient.IsPEPGloballyDisabled() || pepClient.IsPEPStopped())
                    {
                        // While PEP is disabled, messages are discarded unread.
                        File.Delete(filePath);
                    }
                    else
                    {
                        // calculate how old this message is.
                        TimeSpan diff = DateTime.Now.Subtract(File.GetCreationTime(filePath));
                        PEPData pepMessage = null;


                        // If the message is newer than ageLimit continue, otherwise don't process the message -- we will delete it.
                        if (_ageLimit > diff)
                        {
                            // open the stream, and read in the PEP data. This may not be a PEP message.
                            StreamReader peps = new StreamReader(filePath);

                            try
                            {
                                var xmlDoc = new XmlDocument();
                                // With no resolver, external DTDs and entities in the message file
                                // are not fetched.
                                xmlDoc.XmlResolver = null;
                                xmlDoc.Load(peps);
                                pepMessage = ParseMessage(xmlDoc);

                                if (pepMessage != null && pepMessage.commandID != null && pepMessage.applicationID!=null)
                                {
                                    string key = pepMessage.commandID + ":" + pepMessage.applicationID;

                                    // if the pep message is intended for this service, fill in the pep data and do the upload.
                                    if (_plugins.ContainsKey(key) && _plugins[key].SupplementData(pepMessage))
                                    {
                                        SetPEPData(pepClient, pepMessage);

                                        if (_previewOnly)
                                        {
                                            // call the preview upload.
                                            var response = pepClient.PreviewUpload();

                                            // write out the response from PEP to file
                                            TextWriter prompts = new StreamWriter(filePath + ".preview");
                                            prompts.Write(response);
                                            prompts.Close();
                                        }
                                        else
                                        {
                                            // call the upload.
                                            var response = pepClient.Upload();

                                            // do things with message
                                            if (response.ToString() == "UPLOAD_GLOBAL_SHUTDOWN")
                                            {
                                                pepClient.GloballyDisablePEP();
                                            }
                                            else
                                            {
                                                // pass the upload response to the plugin.
                                                _plugins[key].PostUploadCallback(response.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                peps.Dispose();
                            }
                        }

                        // If this was a PEP message (a pep object was created), or it is too old, then delete the file.
                        if (pepMessage != null || _ageLimit <= diff)
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
