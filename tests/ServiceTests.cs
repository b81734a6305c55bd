using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PEPServer;
using PEPWSCommon;
using Xunit;

namespace PEPWindowsService.Tests
{
    /// <summary>
    /// Runs the service as the program joins it: the stand-in plug-in loaded through the registry path,
    /// real .pep files in the message folder and the stand-in PEP web service on localhost.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string PEPKey = @"SOFTWARE\Sage\PEP";
        private const string Url = "http://localhost:8931/";
        private static readonly string MessagePath = PEPWSConstants.GetLocalMessagePath();
        private static readonly string PluginLog = Path.Combine(MessagePath, "SamplePEPPlugin.log");
        private readonly PEPWebService _server = new PEPWebService(Url);
        private readonly TestService _service = new TestService();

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
            Environment.SetEnvironmentVariable("PEP_URL", Url);
        }

        public ServiceTests()
        {
            Cleanup();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PEPKey))
            {
                key.SetValue("PEPWSPluginPath", AppDomain.CurrentDomain.BaseDirectory);
            }
            _server.Start();
        }

        public void Dispose()
        {
            _service.CallOnStop();
            _server.Stop();
            Cleanup();
        }

        private static void Cleanup()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PEPKey, false);
            foreach (string file in Directory.GetFiles(MessagePath, "test-*"))
                File.Delete(file);
            File.Delete(PluginLog);
        }

        private static string Drop(string name, string command, string items = "")
        {
            string path = Path.Combine(MessagePath, "test-" + name + ".pep");
            File.WriteAllText(path, "<PEP><B6A748F2048D406fBF7D7B38396A189A value=\"4D8A68CD69CA408fAFFFEE3D7F8B13E6\" />" +
                "<command value=\"" + command + "\" /><application value=\"SampleApp\" /><tag1 value=\"first\" /><tag2 value=\"second\" />" +
                "<CustomEnvironmentFields><item key=\"OS\" value=\"Linux\" /><item key=\"Empty\" value=\"\" />" + items + "</CustomEnvironmentFields>" +
                "<ApplicationDataFields><item key=\"Version\" value=\"1.0\" /></ApplicationDataFields></PEP>");
            return path;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void UploadSendsTheMessageAndHandsTheReplyToThePlugin()
        {
            _service.CallOnStart();
            string file = Drop("upload", "Sample");

            Assert.True(WaitFor(() => !File.Exists(file) && File.Exists(PluginLog)));
            Assert.Contains("UPLOAD_SUCCESS", File.ReadAllText(PluginLog));
            string sent = _server.Received[0];
            Assert.Contains("<applicationID>SampleApp</applicationID>", sent);
            Assert.Contains("<tag1>first</tag1>", sent);
            Assert.Contains("<tag2>second</tag2>", sent);
            Assert.Contains("key=\"OS\" value=\"Linux\"", sent);
            Assert.Contains("key=\"Version\" value=\"1.0\"", sent);
            Assert.Contains("key=\"SamplePlugin\"", sent);
            Assert.DoesNotContain("Empty", sent);
        }
    }
}
