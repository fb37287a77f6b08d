// A stand-in for the maker's download server, which can't be had: over plain HTTP under
// /update/, NAME.xml is the update info of the ProgramRelease element of that Name in the data
// file (its Version and InstallerUri), and its Installer is the file of that name beside the
// stand-in.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace MadLinkServer
{
    public class UpdateFileServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Server _server;

        public UpdateFileServer(Server server)
        {
            _server = server;
            // Under the same wildcard host as the services' listeners, which share the port.
            _listener.Prefixes.Add($"http://+:{server.BaseAddress.Port}/update/");
            _listener.Start();
            _listener.BeginGetContext(Answer, null);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Answer, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException)
            {
                return;
            }

            var name = Path.GetFileName(context.Request.Url.AbsolutePath);
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} GET {context.Request.Url.AbsolutePath}");
            var releases = _server.Data.Elements("ProgramRelease").ToList();
            var release = releases.FirstOrDefault(e => (string)e.Attribute("Name") + ".xml" == name);
            var installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            byte[] body = null;
            if (release != null)
            {
                body = Encoding.UTF8.GetBytes(new XElement("ProgramUpdate",
                    new XAttribute("Version", (string)release.Attribute("Version")),
                    new XAttribute("InstallerUri", (string)release.Attribute("Installer"))).ToString());
            }
            else if (releases.Any(e => (string)e.Attribute("Installer") == name) && File.Exists(installerPath))
            {
                body = File.ReadAllBytes(installerPath);
            }

            using (var response = context.Response)
            {
                response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
