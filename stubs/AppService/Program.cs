// Stand-in for the Azure App Service management REST API, which can't be had here. It serves web
// sites from a folder (<root>/<site>/ is a site's content) on a loopback port and answers the three
// calls AzureWebApp makes: backup, backup status and restoreFromBackupBlob, moving the files through
// the blob container named by the request's SAS URL. As the real service does, a backup runs in the
// background: it reports InProgress for <backupSeconds> (default 0), then writes its files.
// Usage: AppService.exe <root> <port> [backupSeconds]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;

namespace AppService
{
    public class Program
    {
        /// <summary>
        /// Subscription and resource group match [^/]+ and are never checked, and the api-version
        /// query string is ignored. Azure Resource Manager rejects an unknown subscription or
        /// group, and a request without api-version.
        /// </summary>
        private static readonly Regex s_oSitePath = new Regex(
            @"^/subscriptions/[^/]+/resourceGroups/[^/]+/providers/Microsoft\.Web/sites/([^/]+)/(backup|backups/(\d+)|restoreFromBackupBlob)$");

        private static string s_sRoot;
        private static int s_nBackupSeconds = 0;
        private static int s_nLastBackupId = 0;
        // Backup id -> site name, status and finishedTimeStamp; locked, as backups run on other threads.
        private static readonly Dictionary<int, string[]> s_dBackups = new Dictionary<int, string[]>();

        public static void Main(string[] args)
        {
            s_sRoot = args[0];
            s_nBackupSeconds = args.Length > 2 ? int.Parse(args[2]) : 0;
            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[1]));
            oListener.Start();
            Console.WriteLine("App Service stand-in serving {0} on port {1}", s_sRoot, args[1]);

            while (true)
            {
                HttpListenerContext oContext = oListener.GetContext();
                try
                {
                    Handle(oContext);
                }
                catch (Exception ex)
                {
                    Answer(oContext, 500, "Internal Server Error", Error("InternalError", ex.Message));
                }
            }
        }

        private static void Handle(HttpListenerContext oContext)
        {
            HttpListenerRequest oRequest = oContext.Request;
            // Any header starting with "Bearer " passes, whatever the token. The real API
            // validates the token and answers 401 for an invalid one.
            if (!(oRequest.Headers["Authorization"] ?? "").StartsWith("Bearer "))
            {
                Answer(oContext, 401, "Unauthorized", Error("AuthenticationFailed", "A bearer token is required."));
                return;
            }

            Match oMatch = s_oSitePath.Match(oRequest.Url.AbsolutePath);
            string sSite = oMatch.Groups[1].Value;
            string sSitePath = Path.Combine(s_sRoot, sSite);
            if (!oMatch.Success || !Directory.Exists(sSitePath))
            {
                Answer(oContext, 404, "Not Found", Error("ResourceNotFound", "No such site or call: " + oRequest.Url.AbsolutePath));
                return;
            }

            string sCall = oMatch.Groups[2].Value;
            if (sCall == "backup" && oRequest.HttpMethod == "POST")
            {
                Backup(oContext, sSite, sSitePath, ReadBody(oRequest));
            }
            else if (sCall == "restoreFromBackupBlob" && oRequest.HttpMethod == "POST")
            {
                Restore(oContext, sSitePath, ReadBody(oRequest));
            }
            else if (oMatch.Groups[3].Success && oRequest.HttpMethod == "GET")
            {
                BackupStatus(oContext, sSite, int.Parse(oMatch.Groups[3].Value));
            }
            else
            {
                Answer(oContext, 405, "Method Not Allowed", Error("MethodNotAllowed", oRequest.HttpMethod));
            }
        }

        private static void Backup(HttpListenerContext oContext, string sSite, string sSitePath, JObject oBody)
        {
            CloudBlobContainer oContainer = new CloudBlobContainer(new Uri((string)oBody["properties"]["storageAccountUrl"]));
            DateTime tNow = DateTime.UtcNow;
            int nBackupId = ++s_nLastBackupId;
            string sBackupName = string.Format("{0}_{1:yyyyMMddHHmmss}", sSite, tNow);
            lock (s_dBackups)
            {
                s_dBackups[nBackupId] = new[] { sSite, "InProgress", null };
            }

            ThreadPool.QueueUserWorkItem(o => RunBackup(oContainer, sSite, sSitePath, nBackupId, sBackupName, tNow));
            Answer(oContext, 200, "OK", new JObject(new JProperty("properties", new JObject(
                new JProperty("id", nBackupId), new JProperty("status", "Created"), new JProperty("backupName", sBackupName)))));
        }

        private static void RunBackup(CloudBlobContainer oContainer, string sSite, string sSitePath, int nBackupId, string sBackupName, DateTime tNow)
        {
            string sStatus = "Failed";
            try
            {
                Thread.Sleep(s_nBackupSeconds * 1000);
                WriteBackup(oContainer, sSite, sSitePath, nBackupId, sBackupName, tNow);
                sStatus = "Succeeded";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Backup {0} failed: {1}", nBackupId, ex.Message);
            }

            lock (s_dBackups)
            {
                s_dBackups[nBackupId] = new[] { sSite, sStatus, DateTime.UtcNow.ToString("o") };
            }
        }

        private static void WriteBackup(CloudBlobContainer oContainer, string sSite, string sSitePath, int nBackupId, string sBackupName, DateTime tNow)
        {
            string sZipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            ZipFile.CreateFromDirectory(sSitePath, sZipPath);
            try
            {
                oContainer.GetBlockBlobReference(sBackupName + ".zip").UploadFromFile(sZipPath);
            }
            finally
            {
                File.Delete(sZipPath);
            }

            IEnumerable<string> arrayFiles = Directory.GetFiles(sSitePath, "*", SearchOption.AllDirectories)
                .Select(sFile => sFile.Substring(sSitePath.Length).TrimStart(Path.DirectorySeparatorChar));
            oContainer.GetBlockBlobReference(sBackupName + ".log").UploadText(string.Join("\n", arrayFiles.Select(sFile => "Zipped " + sFile)) + "\n");

            string sTime = tNow.ToString("o");
            XElement oXml = new XElement("backup", new XElement("site", sSite), new XElement("id", nBackupId), new XElement("created", sTime));
            oContainer.GetBlockBlobReference(sBackupName + ".xml").UploadText(oXml.ToString());
        }

        private static void BackupStatus(HttpListenerContext oContext, string sSite, int nBackupId)
        {
            string[] arrayBackup;
            lock (s_dBackups)
            {
                s_dBackups.TryGetValue(nBackupId, out arrayBackup);
            }
            if (arrayBackup == null || arrayBackup[0] != sSite)
            {
                Answer(oContext, 404, "Not Found", Error("ResourceNotFound", "No backup " + nBackupId));
                return;
            }

            Answer(oContext, 200, "OK", new JObject(new JProperty("properties", new JObject(
                new JProperty("id", nBackupId), new JProperty("status", arrayBackup[1]), new JProperty("finishedTimeStamp", arrayBackup[2])))));
        }

        private static void Restore(HttpListenerContext oContext, string sSitePath, JObject oBody)
        {
            CloudBlobContainer oContainer = new CloudBlobContainer(new Uri((string)oBody["properties"]["storageAccountUrl"]));
            string sBlobName = (string)oBody["properties"]["blobName"];
            CloudBlockBlob oBlob = oContainer.GetBlockBlobReference(sBlobName);
            if (!oBlob.Exists())
            {
                Answer(oContext, 400, "Bad Request", Error("BlobNotFound", "Blob " + sBlobName + " not found."));
                return;
            }

            using (MemoryStream oStream = new MemoryStream())
            {
                oBlob.DownloadToStream(oStream);
                oStream.Position = 0;
                using (ZipArchive oZip = new ZipArchive(oStream, ZipArchiveMode.Read))
                {
                    Directory.Delete(sSitePath, true);
                    oZip.ExtractToDirectory(sSitePath);
                }
            }

            // The site is already replaced before this 202 goes out, and a GET on this Location
            // gets 404 here. The real service restores in the background and serves the
            // operation's status at that address.
            oContext.Response.AddHeader("Location", oContext.Request.Url.GetLeftPart(UriPartial.Path) + "/operationresults/" + Guid.NewGuid());
            Answer(oContext, 202, "Accepted", new JObject());
        }

        private static JObject ReadBody(HttpListenerRequest oRequest)
        {
            using (StreamReader oReader = new StreamReader(oRequest.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(oReader.ReadToEnd());
            }
        }

        private static JObject Error(string sCode, string sMessage)
        {
            return new JObject(new JProperty("error", new JObject(new JProperty("code", sCode), new JProperty("message", sMessage))));
        }

        private static void Answer(HttpListenerContext oContext, int nStatus, string sDescription, JObject oBody)
        {
            byte[] arrayBody = Encoding.UTF8.GetBytes(oBody.ToString());
            oContext.Response.StatusCode = nStatus;
            oContext.Response.StatusDescription = sDescription;
            oContext.Response.ContentType = "application/json";
            oContext.Response.ContentLength64 = arrayBody.Length;
            oContext.Response.OutputStream.Write(arrayBody, 0, arrayBody.Length);
            oContext.Response.Close();
        }
    }
}
