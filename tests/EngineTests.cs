/*
 * xUnit tests that drive Engine against a local DownloadService, started on a free port with its
 * catalog and files read from the test output directory. They cover the settings file, offer
 * retrieval, proxy authentication, the rules XMLData applies when choosing softs, the install
 * order, downloads with their retries, and HTML encoding. Tests that need odd server behaviour run
 * their own HttpListener or a raw TcpListener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZenroRa.engine;
using ZenroRa.SoftwareData;
using ZenroRa.Stubs;

namespace ZenroRa.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port and service,
        /// which Dispose stops.
        /// </summary>
        private readonly int port = EngineRun.FreePort();
        private readonly DownloadService service;

        public EngineTests()
        {
            service = new DownloadService(port, AppDomain.CurrentDomain.BaseDirectory);
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
        }

        // l'offre du produit "lecteur" demandée au remplaçant du service
        private EngineRun RetrieveOfferOverHttp()
        {
            EngineRun run = new EngineRun("<XML_DOMAIN>http://127.0.0.1:" + port + "/</XML_DOMAIN>");
            // The product name selects the offer, served from catalog/lecteur.xml with {SERVICE}
            // set to this service's address. Wait returns on OnXmlRetrieved.
            run.engine.m_sDetectedProductName = "lecteur";
            run.engine.RetrieveXML();
            run.Wait();
            return run;
        }

        #region Settings
        [Fact]
        public void LocalXmlSettingIsLoadedAndLogLevelWritesOutputLog()
        {
            // Deleted first so that the absence check below reflects only this run.
            File.Delete("output.log");
            string offer = EngineRun.WriteOffer(EngineRun.Soft(1, "Main"), "");
            using (EngineRun run = new EngineRun("<LOG_LEVEL>none</LOG_LEVEL><XML_LOCAL>" + offer + "</XML_LOCAL>"))
            {
                // Local retrieval raises its event before RetrieveXML returns, and the held signal
                // lets Wait return at once. Keys 0 and 1 are the soft added from the pelrelix
                // entry and the main soft.
                run.engine.RetrieveXML();
                run.Wait();
                Assert.Equal(new[] { 0, 1 }, run.engine.softsStatus.Keys);
                Assert.False(File.Exists("output.log"));
            }
            // The unclosed tag makes config.xml malformed, and the engine is expected to start
            // with empty Settings rather than throw.
            using (EngineRun run = new EngineRun("<LOG_LEVEL>debug</LOG_LEVEL"))
            {
                Assert.Empty(run.engine.Settings);
            }
            try
            {
                using (EngineRun run = new EngineRun("<LOG_LEVEL>debug</LOG_LEVEL>"))
                {
                    Assert.Contains("TRACES START", File.ReadAllText("output.log"));
                }
            }
            finally
            {
                // The debug run leaves a listener named myTraceListener in the process-wide
                // Trace.Listeners. Removing and closing it releases output.log so it can be
                // deleted, and stops later tests from writing there.
                TraceListener listener = Trace.Listeners["myTraceListener"];
                Trace.Listeners.Remove(listener);
                listener.Close();
                File.Delete("output.log");
            }
        }

        [Fact]
        public void UnreadableLocalXmlTerminatesWithoutMessage()
        {
            string offer = Path.GetTempFileName();
            File.WriteAllText(offer, "<OI_response><main>");
            using (EngineRun run = new EngineRun("<XML_LOCAL>" + offer + "</XML_LOCAL>"))
            {
                // No Wait is used: truncated XML raises termination during RetrieveXML with a null
                // sender, which MainWindow answers by exiting without a popup.
                run.engine.RetrieveXML();
                Assert.Equal(new object[] { null }, run.terminateSenders);
            }
        }
        #endregion

        #region Offer
        [Fact]
        public void OfferOverHttpFillsSoftsStatusAndPromotion()
        {
            using (EngineRun run = RetrieveOfferOverHttp())
            {

                Assert.Empty(run.terminateSenders);
                var softs = run.engine.XmlData.SoftsList;
                Assert.Equal("PelreLix", softs[0].ProductName);
                Assert.Equal(Software.SoftwareType.E_PROTECT, softs[0].SoftType);
                Assert.Equal("Lecteur Média", softs[1].ProductName);
                Assert.Equal(Software.SoftwareType.E_MAIN, softs[1].SoftType);
                // {SERVICE} in the catalog was replaced by this service's address, so binary paths
                // point at its files/ route.
                Assert.Equal("http://127.0.0.1:" + port + "/files/lecteur-media.cmd", softs[1].Binary.Path);
                Assert.Equal(new[] { Software.SoftwareType.E_OPTIONAL, Software.SoftwareType.E_OPTIONAL }, new[] { softs[2].SoftType, softs[3].SoftType });
                // produit non numérique : les logiciels principaux en dernier
                Assert.Equal(new[] { 0, 2, 3, 1 }, run.engine.softsStatus.Keys);
                Assert.All(run.engine.softsStatus.Values, state => Assert.Equal(Engine.SoftState.AVAILABLE, state));
                Assert.Equal("http://127.0.0.1:" + port + "/files/promo.png", run.engine.getSuggestedSoft().PromoPic);
            }
        }

        [Fact]
        public void UnreachableServiceTerminatesWithTheDownloaderOnceAttemptsAreSpent()
        {
            // A fresh free port with nothing listening, so every request is refused.
            using (EngineRun run = new EngineRun("<XML_DOMAIN>http://127.0.0.1:" + EngineRun.FreePort() + "/</XML_DOMAIN>"))
            {
                run.engine.RetrieveXML();
                run.Wait();

                // Exactly one termination is expected, sent by the downloader itself once its
                // retries are spent. MainWindow turns that sender into the download failure
                // screen.
                Assert.Same(run.engine.m_oDownloader, run.terminateSenders.Single());
                Assert.Equal(Downloader.DownloaderState.E_FAILED, run.engine.m_oDownloader.m_eState);
            }
        }

        [Fact]
        public void ProxyLoginIsHandedToTheEngineAndTheDownloadRetried()
        {
            // This listener acts as the server named in XML_DOMAIN. Its first request gets 407,
            // and every later one gets a local offer with a single main soft.
            int proxyPort = EngineRun.FreePort();
            HttpListener proxy = new HttpListener();
            proxy.Prefixes.Add("http://127.0.0.1:" + proxyPort + "/");
            proxy.Start();
            byte[] offer = File.ReadAllBytes(EngineRun.WriteOffer(EngineRun.Soft(1, "Main"), ""));
            new Thread(() =>
            {
                try
                {
                    for (int request = 0; ; request++)
                    {
                        HttpListenerContext context = proxy.GetContext();
                        if (request == 0)
                            context.Response.StatusCode = 407;
                        else
                            context.Response.OutputStream.Write(offer, 0, offer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                { // arrêt du listener
                }
            }) { IsBackground = true }.Start();

            try
            {
                using (EngineRun run = new EngineRun("<XML_DOMAIN>http://127.0.0.1:" + proxyPort + "/</XML_DOMAIN>"))
                {
                    int logins = 0;
                    // comme PopupProxy : l'identifiant saisi passe par Engine.SetProxy
                    run.engine.m_oDownloader.OnProxyAuthentRequired += (s, e) =>
                    {
                        // Counts prompts and hands a login to SetProxy, as PopupProxy does, so the
                        // downloader can retry the request.
                        logins++;
                        SecureString password = new SecureString();
                        password.AppendChar('p');
                        run.engine.SetProxy("user", password);
                    };
                    run.engine.RetrieveXML();
                    run.Wait();

                    // One prompt, no termination and a filled status show that the retried request
                    // succeeded after the single 407.
                    Assert.Equal(1, logins);
                    Assert.Empty(run.terminateSenders);
                    Assert.Equal(new[] { 0, 1 }, run.engine.softsStatus.Keys);
                }
            }
            finally
            {
                proxy.Close();
            }
        }
        #endregion

        #region XMLData rules
        [Fact]
        public void OptionalSoftsSkippedWhenDuplicateInstalledOrPastFive()
        {
            const string installed = @"SOFTWARE\ZenroRaTests\Installed";
            // Creating this key makes the reg_key of the soft named Installed exist, so that soft
            // counts as already installed.
            Registry.CurrentUser.CreateSubKey(installed).Close();
            try
            {
                // Seven optional entries: id 2 twice, then id 4 with an existing key, ids 5 and 6
                // with absent keys, then ids 7 and 8 in sixth and seventh place.
                string optionals = EngineRun.Soft(2, "Opt")
                    + EngineRun.Soft(2, "Duplicate")
                    + EngineRun.Soft(4, "Installed", @"HKEY_CURRENT_USER\" + installed)
                    + EngineRun.Soft(5, "Absent user key", @"HKEY_CURRENT_USER\SOFTWARE\ZenroRaTests\Absent")
                    + EngineRun.Soft(6, "Absent machine key", @"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroRaTests\Absent")
                    + EngineRun.Soft(7, "Sixth")
                    + EngineRun.Soft(8, "Seventh");
                XMLData data = new XMLData(EngineRun.WriteOffer(EngineRun.Soft(1, "Main"), optionals));
                data.Populate("seven");

                // Keys 0 and 1 are the added soft and the main soft. Id 2 comes from its first
                // entry only, 4 is skipped as installed, and 5 and 6 are kept. Ids 7 and 8 are
                // dropped as entries past the fifth, even though two of the first five were
                // skipped.
                Assert.Equal(new[] { 0, 1, 2, 5, 6 }, data.SoftsList.Keys);
                Assert.Equal("Opt", data.SoftsList[2].ProductName);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZenroRaTests");
            }
        }

        [Fact]
        public void NoPelreLixWithTheOrangeHomePageOrWhenTheOfferHasNone()
        {
            // With a main soft named like this home page, no key 0 soft is added, even though the
            // offer has a pelrelix entry.
            XMLData data = new XMLData(EngineRun.WriteOffer(EngineRun.Soft(1, "Page d'accueil Orange"), EngineRun.Soft(2, "Opt")));
            data.Populate("seven");
            Assert.Equal(new[] { 1, 2 }, data.SoftsList.Keys);

            // The last argument leaves the pelrelix entry out of the offer, which again gives no
            // key 0.
            data = new XMLData(EngineRun.WriteOffer(EngineRun.Soft(1, "Main"), EngineRun.Soft(2, "Opt"), "", false));
            data.Populate("seven");
            Assert.Equal(new[] { 1, 2 }, data.SoftsList.Keys);
        }

        [Fact]
        public void InstallOrderPutsTheTunnelLastForNumericProductsAndMainSoftsLastOtherwise()
        {
            // Two main softs, ids 1 and 5, two optional ones, ids 2 and 3, and a tunnel element
            // holding 1.
            string offer = EngineRun.WriteOffer(EngineRun.Soft(1, "Main") + EngineRun.Soft(5, "Second main"),
                EngineRun.Soft(2, "Opt") + EngineRun.Soft(3, "Opt 2"), "<tunnel>1</tunnel>");
            // For the numeric product 12345, the soft named by the tunnel goes after the other
            // main soft and the optionals: 0, 5, 2, 3, 1. For lecteur, both main softs go last in
            // offer order: 0, 2, 3, 1, 5.
            foreach (var expected in new[] { Tuple.Create("12345", new[] { 0, 5, 2, 3, 1 }), Tuple.Create("lecteur", new[] { 0, 2, 3, 1, 5 }) })
            {
                using (EngineRun run = new EngineRun("<XML_LOCAL>" + offer + "</XML_LOCAL>"))
                {
                    run.engine.m_sDetectedProductName = expected.Item1;
                    // No Wait is needed here, because with XML_LOCAL the order is already set when
                    // RetrieveXML returns.
                    run.engine.RetrieveXML();

                    Assert.Equal(expected.Item2, run.engine.softsStatus.Keys);
                }
            }
        }
        #endregion

        #region Downloading
        [Fact]
        public void DownloadedSoftIsMarkedWithItsFileInTheTempDir()
        {
            using (EngineRun run = RetrieveOfferOverHttp())
            {
                // Deletes any copy left by an earlier run, so the comparison below proves that
                // this download wrote the file.
                File.Delete(run.engine.m_sUserTempDir + "lecteur-media.cmd");

                // Key 1 is the main soft of the lecteur offer. Wait returns on
                // OnDownloadCompleted.
                run.engine.DownloadSoft(1);
                run.Wait();

                Assert.Equal(Engine.SoftState.DOWNLOADED, run.engine.softsStatus[1]);
                // The file lands in m_sUserTempDir under the name taken from its URL, with the
                // same text the service serves from files/.
                Assert.Equal(File.ReadAllText("files/lecteur-media.cmd"), File.ReadAllText(run.engine.m_sUserTempDir + "lecteur-media.cmd"));
            }
        }

        [Fact]
        public void SoftMissingFromTheServiceFailsOnceAttemptsAreSpent()
        {
            string missing = "http://127.0.0.1:" + port + "/files/absent.cmd";
            // The offer lists a binary the service does not have, so each attempt gets a 404.
            string offer = EngineRun.WriteOffer(EngineRun.Soft(1, "Main", null, missing), "");
            using (EngineRun run = new EngineRun("<XML_LOCAL>" + offer + "</XML_LOCAL>"))
            {
                run.engine.RetrieveXML();
                run.Wait();

                run.engine.DownloadSoft(1);
                run.Wait();

                Assert.Equal(Engine.SoftState.FAILED_DOWNLOAD, run.engine.softsStatus[1]);
                Assert.False(File.Exists(run.engine.m_sUserTempDir + "absent.cmd"));
                // The pause leaves room for a late second OnDownloadCompleted, and the count must
                // still be one after the retries.
                Thread.Sleep(500);
                Assert.Equal(1, run.downloadsCompleted);
            }
        }

        [Fact]
        public void TransferBrokenPartwayIsDownloadedAgain()
        {
            // Runs twice: once with the partial file left in place, and once with it deleted
            // before the transfer breaks.
            byte[] content = Encoding.ASCII.GetBytes("@echo installateur entier");
            foreach (bool fileRemoved in new[] { false, true })
            {
                TcpListener server = new TcpListener(IPAddress.Loopback, 0);
                server.Start();
                // A raw TcpListener lets the test send hand-written, broken HTTP.
                string offer = EngineRun.WriteOffer(EngineRun.Soft(1, "Main", null, "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/broken.cmd"), "");
                using (EngineRun run = new EngineRun("<XML_LOCAL>" + offer + "</XML_LOCAL>"))
                {
                    string file = run.engine.m_sUserTempDir + "broken.cmd";
                    int requests = 0;
                    new Thread(() =>
                    {
                        try
                        { // 1re réponse : 10 octets, puis un morceau illisible (le fichier partiel reste, ou a disparu) ; les suivantes entières
                            while (true)
                            {
                                using (TcpClient client = server.AcceptTcpClient())
                                {
                                    bool first = requests++ == 0;
                                    NetworkStream stream = client.GetStream();
                                    stream.Read(new byte[4096], 0, 4096);
                                    // The first reply is a chunked body whose first chunk holds 10
                                    // bytes of content, size a in hex. Later replies send the
                                    // whole content with a Content-Length.
                                    string head = first ? "Transfer-Encoding: chunked\r\n\r\na\r\n" + Encoding.ASCII.GetString(content, 0, 10) + "\r\n" : "Content-Length: " + content.Length + "\r\n\r\n";
                                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n" + head);
                                    stream.Write(answer, 0, answer.Length);
                                    if (!first)
                                        stream.Write(content, 0, content.Length);
                                    else
                                    {
                                        Thread.Sleep(300);
                                        if (fileRemoved)
                                            File.Delete(file);
                                        // zz is not a hex chunk size, so the client's read fails
                                        // after the 10 bytes already sent.
                                        stream.Write(Encoding.ASCII.GetBytes("zz\r\n"), 0, 4);
                                        Thread.Sleep(200);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        { // arrêt du serveur
                        }
                    }) { IsBackground = true }.Start();
                    run.engine.RetrieveXML();
                    run.Wait();

                    run.engine.DownloadSoft(1);
                    run.Wait();

                    // Stopping the listener makes AcceptTcpClient throw, which ends the server
                    // thread before the next round.
                    server.Stop();
                    Assert.Equal(Engine.SoftState.DOWNLOADED, run.engine.softsStatus[1]);
                    Assert.Equal(content, File.ReadAllBytes(file));
                    // Exactly two requests, the broken one and one full retry. The file must hold
                    // exactly the content, not the 10-byte prefix with more appended.
                    Assert.Equal(2, requests);
                }
            }
        }
        #endregion

        [Fact]
        public void CguHtmlKeepsItsTagsAndEncodesAccents()
        {
            // é is U+00E9, so it becomes &#233; while the tags and the ASCII text pass through
            // unchanged.
            Assert.Equal("<b><u>Lecteur M&#233;dia</u></b>", Toolbox.EncodeSpecialCharsToHtml("<b><u>Lecteur Média</u></b>"));
        }
    }
}
