/*
 * Downloads update data over HTTP for callers that read integer results, where 1 means success and
 * 0 means failure, with the error text appended to a log file instead of being thrown. CheckUpdate
 * returns a downloaded text reply, and DownloadUpdateTo saves a downloaded file to disk. Both
 * public methods first store the log folder in the shared static field and force TLS 1.2 before
 * using a WebClient.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace AggiornaLib
{
    public class Aggiorna
    {
        const string LOG_FILE = "AggiornaLib.log";
        const string CRLF = "\r\n";

        /// <summary>
        /// Log folder shared by every method; each public call overwrites it, and an empty or blank
        /// value turns logging off.
        /// </summary>
        static string _logPath = "";

        /// <summary>
        /// The reply comes back through the ref parameter, marshaled as an ANSI BSTR for unmanaged
        /// callers; it stays empty unless the result is 1.
        /// </summary>
        public static int CheckUpdate(string url, [MarshalAs(UnmanagedType.AnsiBStr)] ref string response, string logPath)
        {
            int ret = 0;
            response = "";
            _logPath = logPath;
            
            AbilitaProtocolli();

            WebClient client = new WebClient();
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // A blank url skips the download, so the method returns 0 with nothing logged.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    string ver = client.DownloadString(url);

                    if (string.IsNullOrWhiteSpace(ver))
                    {
                        // Thrown so that an empty reply is logged and returns 0, the same as a
                        // network error.
                        throw new Exception("nessun dato riceuto");
                    }

                    ret = 1;
                    response = ver;
                }
            }
            catch (Exception ex)
            {
                Logga("ERRORE CheckUpdate: " + ex.Message);
            }
            finally
            {
                try
                {
                    client.Dispose();
                    client = null;
                }
                catch
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates the folder if it is missing, then writes the downloaded bytes to
        /// pathFolder/fileName.
        /// </summary>
        public static int DownloadUpdateTo(string url, string pathFolder, string fileName, string logPath)
        {
            int ret = 0;

            _logPath = logPath;
            
            AbilitaProtocolli();

            WebClient client = new WebClient();
            try
            {
                Directory.CreateDirectory(pathFolder);
                string fullPath = Path.Combine(pathFolder, fileName);
                byte[] soft = client.DownloadData(url);
                if (soft != null && soft.Length > 0)
                {
                    // Runs only when bytes arrived, so an empty download leaves any existing file
                    // in place.
                    File.Delete(fullPath);
                    File.WriteAllBytes(fullPath, soft);
                }

                // Success is judged by whether the file exists, so an earlier copy still counts as
                // 1 after an empty download.
                if (File.Exists(fullPath))
                {
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                Logga("ERRORE DownloadUpdateTo: " + ex.Message);
            }
            finally
            {
                try
                {
                    client.Dispose();
                    client = null;
                }
                catch
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Appends one CRLF-terminated line and ignores any I/O error.
        /// </summary>
        private static void Logga(string log)
        {
            if (!string.IsNullOrWhiteSpace(_logPath))
            {
                try
                {
                    Directory.CreateDirectory(_logPath);
                    File.AppendAllText(Path.Combine(_logPath, LOG_FILE), log + CRLF);
                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sets the process-wide protocol for ServicePointManager, so it also affects other
        /// connections in the process.
        /// </summary>
        private static void AbilitaProtocolli()
        {
            try
            {
                // evita errore Could not create SSL/TLS secure channel
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;	
            }
            catch(Exception ex)
            {
                Logga("ERRORE AbilitaProtocolli: " + ex.Message);
            }
        }

    }
}
