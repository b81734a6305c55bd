/*
 * Runs PEPWindowsService in-process through a subclass that reaches its protected start and stop,
 * against a local PEPWebService, a plug-in folder list in the registry and .pep files written into
 * the shared message folder. The static constructor points the registry and the sample plug-in's
 * upload URL at test-only targets before any registry access. Each test's constructor clears
 * leftovers, writes the registry key and starts the server, and Dispose stops the service and
 * server and clears again. Outcomes are read from the server's Received list, the plug-in's log
 * file and whether dropped files disappear, polled by WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PEPServer;
using PEPWSCommon;
using Sage.PEP.Client;
using Xunit;

namespace PEPWindowsService.Tests
{
    /// <summary>
    /// Runs the service as the program joins it: the stand-in plug-in loaded through the registry path,
    /// real .pep files in the message folder and the stand-in PEP web service on localhost.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Cleanup deletes this key as a tree, which also removes the client's GloballyDisabled
        /// flag under its Client subkey, so a shutdown test cannot leave later tests disabled.
        /// </summary>
        private const string PEPKey = @"SOFTWARE\Sage\PEP";
        private const string Url = "http://localhost:8931/";
        /// <summary>
        /// Key and value of an extra field that the preview test adds and expects missing from the
        /// popup.
        /// </summary>
        private const string Marker = "6FE5C6E87E8048dcA7CBF393B2CF521C";
        /// <summary>
        /// GetLocalMessagePath creates the folder, so Cleanup's Directory.GetFiles never meets a
        /// missing folder.
        /// </summary>
        private static readonly string MessagePath = PEPWSConstants.GetLocalMessagePath();
        /// <summary>
        /// The sample plug-in appends each upload reply here, so its existence shows that
        /// PostUploadCallback ran.
        /// </summary>
        private static readonly string PluginLog = Path.Combine(MessagePath, "SamplePEPPlugin.log");
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new class instance per test, so Status and Received start over each time.
        /// </summary>
        private readonly PEPWebService _server = new PEPWebService(Url);
        private readonly TestService _service = new TestService();

        /// <summary>
        /// Lets tests start and stop the service directly instead of through a service host.
        /// </summary>
        private class TestService : PEPWindowsService
        {
            public void CallOnStart()
            {
                OnStart(null);
            }

            public void CallOnStop()
            {
                OnStop();
            }
        }

        static ServiceTests()
        {
            // a registry of the tests' own, before the first use of the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "pep-tests-registry"));
            // The sample plug-in copies PEP_URL into PEPURLOverride in SupplementData, which sends
            // uploads to the local server.
            Environment.SetEnvironmentVariable("PEP_URL", Url);
        }

        public ServiceTests()
        {
            // Clears what an earlier run may have left, so stale files or flags cannot decide a
            // result.
            Cleanup();
            // BaseDirectory holds SamplePEPPlugin.dll, so the plug-in loads from the second list
            // entry.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PEPKey))
            {
                // a missing folder first: each folder of the list is tried.
                key.SetValue("PEPWSPluginPath", "/nonexistent;" + BaseDirectory);
            }
            _server.Start();
        }

        public void Dispose()
        {
            // Stopping the service first keeps it from handling files while Cleanup deletes them.
            _service.CallOnStop();
            _server.Stop();
            Cleanup();
        }

        private static void Cleanup()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PEPKey, false);
            // Only files named test-*, including .preview outputs, are removed; other files in the
            // shared folder stay.
            foreach (string file in Directory.GetFiles(MessagePath, "test-*"))
                File.Delete(file);
            File.Delete(PluginLog);
        }

        /// <summary>
        /// Application SampleApp matches the sample plug-in, so command "Sample" selects it and
        /// "Other" matches none; the "Empty" item has an empty value, which uploads must drop.
        /// </summary>
        private static string Message(string name, string command, string items = "")
        {
            return "<PEP><B6A748F2048D406fBF7D7B38396A189A value=\"4D8A68CD69CA408fAFFFEE3D7F8B13E6\" />" +
                "<command value=\"" + command + "\" /><application value=\"SampleApp\" /><tag1 value=\"" + name + "\" /><tag2 value=\"second\" />" +
                "<CustomEnvironmentFields><item key=\"OS\" value=\"Linux\" /><item key=\"Empty\" value=\"\" />" + items + "</CustomEnvironmentFields>" +
                "<ApplicationDataFields><item key=\"Version\" value=\"1.0\" /></ApplicationDataFields></PEP>";
        }

        private static string Drop(string name, string xml)
        {
            string path = Path.Combine(MessagePath, "test-" + name + ".pep");
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 s; the final check after the loop decides, so a
        /// condition met during the last sleep still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// The message's application ID, tags and fields, and the plug-in's own field; no field with an empty value.
        /// </summary>
        private static void AssertCarriesTheMessage(string xml, string name)
        {
            // The client writes IDs and tags as elements and fields as key/value attributes.
            Assert.Contains("<applicationID>SampleApp</applicationID>", xml);
            Assert.Contains("<tag1>" + name + "</tag1>", xml);
            Assert.Contains("<tag2>second</tag2>", xml);
            Assert.Contains("key=\"OS\" value=\"Linux\"", xml);
            Assert.Contains("key=\"Version\" value=\"1.0\"", xml);
            // Present only if the plug-in's SupplementData ran before the upload.
            Assert.Contains("key=\"SamplePlugin\"", xml);
            Assert.DoesNotContain("Empty", xml);
        }

        private static Process Run(string program, string arguments)
        {
            // WorkingDirectory makes relative program arguments such as PEPWindowsService.exe
            // resolve in the test output folder.
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = BaseDirectory });
        }

        [Fact]
        public void UploadSendsTheMessageAndHandsTheReplyToThePlugin()
        {
            _service.CallOnStart();
            string file = Drop("upload", Message("upload", "Sample"));

            // The file disappears once handled, and the log appears once the server's reply
            // reached the plug-in.
            Assert.True(WaitFor(() => !File.Exists(file) && File.Exists(PluginLog)));
            Assert.Contains("UPLOAD_SUCCESS", File.ReadAllText(PluginLog));
            AssertCarriesTheMessage(_server.Received[0], "upload");

            // the file's Created and Changed events each start a handler: the message is still sent once.
            Thread.Sleep(1000);
            Assert.Single(_server.Received);
        }

        [Fact]
        public void StartUnderTheServiceHostLoadsThePluginAndWatchesTheFolder()
        {
            // Deleted in finally, so a later run can start the host again.
            string lockFile = Path.Combine(Path.GetTempPath(), "pep-tests-service.lock");
            // --no-daemon keeps the host as this child process, so Kill ends it.
            Process host = Run("mono-service", "--no-daemon -l:" + lockFile + " PEPWindowsService.exe");
            try
            {
                // the host may start watching after a drop: drop the message again while the server has seen none.
                for (int i = 0; i < 10 && _server.Received.Count == 0; i++)
                {
                    Drop("start", Message("start", "Sample"));
                    Thread.Sleep(2000);
                }
                Assert.True(WaitFor(() => File.Exists(PluginLog)));
            }
            finally
            {
                // WaitForExit makes sure the host is gone before Dispose clears the folder.
                host.Kill();
                host.WaitForExit();
                File.Delete(lockFile);
            }
        }

        [Fact]
        public void PreviewWritesThePopupXmlWithoutTheMarker()
        {
            _service.CallOnStart();
            string file = Drop("preview", Message("preview", "Sample", "<item key=\"" + Marker + "\" value=\"" + Marker + "\" />"));

            // The preview result is written next to the message, under the same name plus
            // ".preview".
            Assert.True(WaitFor(() => !File.Exists(file) && File.Exists(file + ".preview")));
            string popup = File.ReadAllText(file + ".preview");
            // The server wraps the previewed message's elements in a popup element.
            Assert.StartsWith("<popup>", popup);
            AssertCarriesTheMessage(popup, "preview");
            Assert.DoesNotContain(Marker, popup);
            // A preview leaves the plug-in's upload callback uncalled.
            Assert.False(File.Exists(PluginLog));
        }

        [Fact]
        public void GlobalShutdownDisablesTheClientAndLaterMessagesAreDeletedUnsent()
        {
            // Set before the drop, so the first upload already gets the shutdown answer.
            _server.Status = "UPLOAD_GLOBAL_SHUTDOWN";
            _service.CallOnStart();
            string file = Drop("shutdown", Message("shutdown", "Sample"));
            Assert.True(WaitFor(() => !File.Exists(file)));
            // Read from the client's GloballyDisabled registry flag.
            Assert.True(new PEPClient().IsPEPGloballyDisabled());
            Assert.False(File.Exists(PluginLog));

            file = Drop("after", Message("after", "Sample"));
            Assert.True(WaitFor(() => !File.Exists(file)));
            // ToArray copies the list before it is searched.
            Assert.DoesNotContain(_server.Received.ToArray(), message => message.Contains("<tag1>after</tag1>"));
        }

        [Fact]
        public void RegistryGlobalDisableDeletesMessagesUnsent()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PEPKey, true))
            {
                // GlobalDisable sits in the service's key, apart from the client's own
                // GloballyDisabled flag.
                key.SetValue("GlobalDisable", 1);
            }
            _service.CallOnStart();
            string file = Drop("disabled", Message("disabled", "Sample"));

            Assert.True(WaitFor(() => !File.Exists(file)));
            Assert.Empty(_server.Received);
        }

        [Fact]
        public void OldAndUnclaimedMessagesAreDeletedUnsentAndOtherFilesStay()
        {
            _service.CallOnStart();
            // Only that attribute value changes to "0"; the test expects this file to stay in
            // place.
            string foreign = Drop("foreign", Message("foreign", "Sample").Replace("4D8A68CD69CA408fAFFFEE3D7F8B13E6", "0"));

            // Mono takes a file's creation time from its oldest time stamp, which the move keeps.
            string old = Path.Combine(MessagePath, "test-old.pep");
            string scratch = Path.GetTempFileName();
            File.WriteAllText(scratch, Message("old", "Sample"));
            // Two hours back; the test expects this file deleted unsent.
            File.SetLastWriteTime(scratch, DateTime.Now.AddHours(-2));
            File.Move(scratch, old);

            string unclaimed = Drop("unclaimed", Message("unclaimed", "Other"));

            Assert.True(WaitFor(() => !File.Exists(old) && !File.Exists(unclaimed)));
            // Gives the service time to act on the foreign file, if it did, before checking that
            // it stays.
            Thread.Sleep(1000);
            Assert.True(File.Exists(foreign));
            Assert.Empty(_server.Received);
        }

        [Fact]
        public void OnlyAssembliesSignedWithTheServiceKeyAreTrusted()
        {
            Assert.True(PEPWindowsService.AuthenticateSignedAssembly(Path.Combine(BaseDirectory, "SamplePEPPlugin.dll")));
            // Each case returns false: an assembly from another publisher, a file that is not an
            // assembly, and a missing path, with no exception thrown.
            Assert.False(PEPWindowsService.AuthenticateSignedAssembly(Path.Combine(BaseDirectory, "xunit.core.dll")));
            Assert.False(PEPWindowsService.AuthenticateSignedAssembly(Path.Combine(BaseDirectory, "PEPWindowsService.Tests.pdb")));
            Assert.False(PEPWindowsService.AuthenticateSignedAssembly(Path.Combine(BaseDirectory, "missing.dll")));

            // a copy of the plug-in changed after it was signed keeps the token of the key, but not a valid signature.
            string changed = Path.Combine(Path.GetTempPath(), "ChangedPEPPlugin.dll");
            byte[] image = File.ReadAllBytes(Path.Combine(BaseDirectory, "SamplePEPPlugin.dll"));
            // Flips the lowest bit of the last byte, changing the image without touching its
            // metadata.
            image[image.Length - 1] ^= 1;
            File.WriteAllBytes(changed, image);
            Assert.False(PEPWindowsService.AuthenticateSignedAssembly(changed));
            File.Delete(changed);
        }

        [Fact]
        public void StopLeavesLaterMessages()
        {
            _service.CallOnStart();
            _service.CallOnStop();
            string file = Drop("stopped", Message("stopped", "Sample"));

            // Longer than a handler needs elsewhere; the file staying shows that no watcher is
            // left.
            Thread.Sleep(1500);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void InstallRunsUnderInstallUtil()
        {
            Process install = Run("mono", "/usr/lib/mono/4.5/installutil.exe PEPWindowsService.exe");
            install.WaitForExit();
            // Exit code 0 means installutil ran the service's installer without error.
            Assert.Equal(0, install.ExitCode);
        }
    }
}
