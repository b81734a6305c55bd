// Stand-in for the PEP web service: answers an upload with a status word and a preview with popup XML
// made from what it received. Usage: mono PEPServer.exe <prefix> [status]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PEPServer
{
    public class PEPWebService
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// The answer to an upload: UPLOAD_SUCCESS, or UPLOAD_GLOBAL_SHUTDOWN to shut the clients down.
        /// </summary>
        public string Status = "UPLOAD_SUCCESS";

        /// <summary>
        /// Every message received, as the client sent it.
        /// </summary>
        public readonly List<string> Received = new List<string>();

        public PEPWebService(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(HandleRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void HandleRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(HandleRequest, null);
            }
            catch (Exception)
            {
                // the listener was stopped.
                return;
            }

            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            lock (Received)
            {
                Received.Add(body);
            }
            Console.WriteLine(body);

            XElement message = XElement.Parse(body);
            string reply = message.Name == "preview" ? new XElement("popup", message.Elements()).ToString() : Status;
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Main(string[] args)
        {
            var server = new PEPWebService(args[0]);
            if (args.Length > 1)
                server.Status = args[1];
            server.Start();
            Console.WriteLine("PEP server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
