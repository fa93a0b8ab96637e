/*
 * xUnit tests for Aggiorna.CheckUpdate and Aggiorna.DownloadUpdateTo, run against a local
 * HttpListener that each test primes with one canned response. Each test instance gets a fresh
 * random temp folder, which is passed as the last argument, and the library's AggiornaLib.log is
 * read back from that folder. Successful calls are also expected to leave
 * ServicePointManager.SecurityProtocol set to Tls12. Dispose closes the listener and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace AggiornaLib.Tests
{
    public class AggiornaTests : IDisposable
    {
        string _cartella = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        HttpListener _listener = new HttpListener();
        string _url;

        public AggiornaTests()
        {
            // Binding to port 0 lets the operating system choose a free loopback port, and
            // stopping it again leaves that port for HttpListener.
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();

            _listener.Prefixes.Add(_url);
            _listener.Start();
        }

        [Fact]
        public void CheckUpdate_LeggeLaVersione()
        {
            string response = null;

            Assert.Equal(1, Aggiorna.CheckUpdate(Servi(200, Encoding.UTF8.GetBytes("1.2.3")), ref response, _cartella));
            Assert.Equal("1.2.3", response);
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }

        [Fact]
        public void CheckUpdate_UrlVuoto()
        {
            string response = "vecchia";

            // A whitespace-only URL is expected to return 0 and to overwrite the ref argument with
            // an empty string.
            Assert.Equal(0, Aggiorna.CheckUpdate(" ", ref response, _cartella));
            Assert.Equal("", response);
        }

        [Fact]
        public void CheckUpdate_RispostaVuota()
        {
            string response = null;

            // An empty body with status 200 counts as failure and must be recorded in the log.
            Assert.Equal(0, Aggiorna.CheckUpdate(Servi(200, new byte[0]), ref response, _cartella));
            Assert.Contains("ERRORE CheckUpdate: nessun dato riceuto", Log());
        }

        [Fact]
        public void DownloadUpdateTo_SalvaIlFile()
        {
            byte[] soft = { 0, 1, 2, 254, 255 };
            // This subfolder does not exist yet, so the call is expected to create it before
            // writing.
            string pathFolder = Path.Combine(_cartella, "aggiornamenti");

            Assert.Equal(1, Aggiorna.DownloadUpdateTo(Servi(200, soft), pathFolder, "setup.exe", _cartella));
            Assert.Equal(soft, File.ReadAllBytes(Path.Combine(pathFolder, "setup.exe")));
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }

        [Fact]
        public void DownloadUpdateTo_FileNonTrovato()
        {
            // A 404 must return 0 and leave no file behind, even though the response carries a
            // body.
            Assert.Equal(0, Aggiorna.DownloadUpdateTo(Servi(404, Encoding.UTF8.GetBytes("non trovato")), _cartella, "setup.exe", _cartella));
            Assert.False(File.Exists(Path.Combine(_cartella, "setup.exe")));
            Assert.Contains("ERRORE DownloadUpdateTo:", Log());
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(_cartella, "AggiornaLib.log"));
        }

        string Servi(int stato, byte[] dati)
        {
            // BeginGetContext accepts a single request, so each Servi call answers exactly one
            // HTTP call; ContentLength64 is set before the write because the headers go out with
            // the first write.
            _listener.BeginGetContext(ar =>
            {
                HttpListenerContext context = _listener.EndGetContext(ar);
                context.Response.StatusCode = stato;
                context.Response.ContentLength64 = dati.Length;
                context.Response.OutputStream.Write(dati, 0, dati.Length);
                context.Response.Close();
            }, null);

            // The listener prefix matches any path beneath it, so the file name here is arbitrary.
            return _url + "versione.txt";
        }

        public void Dispose()
        {
            _listener.Close();
            if (Directory.Exists(_cartella))
            {
                Directory.Delete(_cartella, true);
            }
        }
    }
}
