/*
 * Test harness that sets up an Engine the way the application does. It writes config.xml into the
 * working directory, builds the engine, which reads that file, and funnels the retrieval,
 * termination and download events into one AutoResetEvent that Wait consumes. Static helpers pick
 * a free local port and write offer XML files for the XML_LOCAL setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZenroRa.engine;

// Engine lit config.xml dans le dossier courant, commun à tous les tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenroRa.Tests
{
    /// <summary>
    /// Le moteur tel que MainWindow et ScreenMain le joignent : config.xml dans le dossier courant,
    /// puis OnXmlRetrieved, OnTerminateApp et OnDownloadCompleted abonnés.
    /// </summary>
    public class EngineRun : IDisposable
    {
        public readonly Engine engine;
        public readonly List<object> terminateSenders = new List<object>();
        public int downloadsCompleted;
        /// <summary>
        /// An AutoResetEvent keeps a signal raised before Wait is called, so events raised inside
        /// RetrieveXML are not lost. Two events raised before one Wait collapse into a single
        /// signal.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(false);

        public EngineRun(string settings)
        {
            File.WriteAllText("config.xml", "<settings>" + settings + "</settings>");
            engine = new Engine();
            engine.OnXmlRetrieved += (s, e) => signal.Set();
            // The list is locked and the counter interlocked so that handlers running on other
            // threads can update them safely.
            engine.OnTerminateApp += (s, e) => { lock (terminateSenders) terminateSenders.Add(s); signal.Set(); };
            engine.OnDownloadCompleted += (s, e) => { Interlocked.Increment(ref downloadsCompleted); signal.Set(); };
        }

        // attend le prochain événement du moteur
        public void Wait()
        {
            Assert.True(signal.WaitOne(TimeSpan.FromSeconds(60)), "no event from the engine");
        }

        public void Dispose()
        {
            File.Delete("config.xml");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and then released for the
            // caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // une offre OI_response écrite dans un fichier, pour XML_LOCAL
        public static string WriteOffer(string mains, string optionals, string tunnel = "", bool pelrelix = true)
        {
            string path = Path.GetTempFileName();
            // The tunnel fragment goes inside main, after the main softs. The pelrelix file entry
            // is written only when pelrelix is true.
            File.WriteAllText(path, "<OI_response><main>" + mains + tunnel + "</main>" + (pelrelix ? "<pelrelix><file>http://127.0.0.1/pelrelix.cmd</file></pelrelix>" : "")
                + "<optional>" + optionals + "</optional><suggested><promo_pic>http://127.0.0.1/promo.png</promo_pic></suggested></OI_response>");
            return path;
        }

        public static string Soft(int id, string name, string regKey = null, string file = "http://127.0.0.1/soft.cmd")
        {
            return "<software><id>" + id + "</id><name>" + name + "</name><binary><file>" + file + "</file>"
                + "<description>d</description><detailed_description>dd</detailed_description></binary>"
                + (regKey == null ? "" : "<reg_key>" + regKey + "</reg_key>") + "</software>";
        }
    }
}
