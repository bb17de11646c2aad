/*
 * Starts stubs/server.js under node as a throwaway HTTP service for the tests, each instance with
 * its own new data and watched folders passed in through environment variables. The constructor
 * blocks until /api/health answers, so Get and Post can be used as soon as it returns. Get and
 * Post return each JSON reply as a dictionary. Dispose kills the node process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace ZenriVik.Tests
{
    /// <summary>stubs/server.js on a free port, with its own data and watched folders.</summary>
    internal sealed class StandInService : IDisposable
    {
        /// <summary>The EICAR test signature, in two pieces so that this file is not a test file.</summary>
        public static readonly string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public readonly string Url;
        public readonly string Data = Programs.NewFolder();
        public readonly string Watched = Programs.NewFolder();
        private readonly Process node;

        public StandInService(int port = 0)
        {
            Url = "http://127.0.0.1:" + (port > 0 ? port : FreePort());
            var info = new ProcessStartInfo("node", "\"" + Path.Combine(Programs.Root, "stubs", "server.js") + "\"");
            info.UseShellExecute = false;
            // The port is read back from Url, so a fixed port and a picked port reach the server
            // the same way.
            info.EnvironmentVariables["ZENRIVIK_HTTP_PORT"] = new Uri(Url).Port.ToString();
            info.EnvironmentVariables["ZENRIVIK_DATA"] = Data;
            info.EnvironmentVariables["ZENRIVIK_WATCH"] = Watched;
            node = Process.Start(info);
            // Only a WebException counts as "not up yet" and leads to another try. Any other
            // exception escapes the constructor at once.
            if (!Programs.WaitFor(() => { try { Get("/api/health"); return true; } catch (WebException) { return false; } }, 20000))
                throw new TimeoutException("stubs/server.js did not answer");
        }

        /// <summary>
        /// The listener is stopped before the port number is returned, so the port is free again
        /// for whoever binds it next.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public Dictionary<string, object> Get(string path)
        {
            // The cast assumes the reply is a JSON object. A top-level array deserializes to
            // object[] and the cast throws.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(client.DownloadString(Url + path));
        }

        public Dictionary<string, object> Post(string path, string json)
        {
            // UploadString sends the body with POST. An empty json string sends an empty body.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(client.UploadString(Url + path, json));
        }

        /// <summary>A new folder holding one EICAR file, and the file's path.</summary>
        public static string InfectedFolder(out string file)
        {
            string folder = Programs.NewFolder();
            file = Path.Combine(folder, "eicar.com");
            File.WriteAllText(file, Eicar);
            return folder;
        }

        public void Dispose()
        {
            // Kill throws if node has already exited, so the exception is swallowed and Dispose
            // can still release the Process.
            try { node.Kill(); } catch (Exception) { }
            node.Dispose();
        }
    }
}
