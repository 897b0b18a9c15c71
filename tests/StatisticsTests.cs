/*
 * Checks that a quit statistic has already reached the network when SendToGA returns: a loopback
 * listener is set as the default web proxy, a background thread reads the first line sent to it,
 * and the test asserts it is a tunnel request for the analytics host.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZenroRa.engine;

namespace ZenroRa.Tests
{
    public class StatisticsTests
    {
        // un bouton Quitter quitte dès le retour de SendToGA : la requête doit déjà être partie
        [Fact]
        public void QuitStatisticHasReachedTheProxyWhenSendToGAReturns()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to
            // build the proxy URL.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string received = null;
            Thread server = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    {
                        string line = new StreamReader(client.GetStream()).ReadLine();
                        // The volatile write pairs with the volatile read in the assertion,
                        // because the line crosses threads.
                        Volatile.Write(ref received, line);
                    }
                }
                catch (System.Exception) { }
            });
            server.Start();
            IWebProxy previous = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/");
            try
            {
                GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
                googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
                googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_QUIT);
                googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);
                googleSender.SendToGA();

                // If nothing has arrived yet, received is still null and the assertion fails.
                Assert.StartsWith("CONNECT www.google-analytics.com:443", Volatile.Read(ref received));
            }
            finally
            {
                WebRequest.DefaultWebProxy = previous;
                // Stopping the listener makes a still-blocked AcceptTcpClient throw, which the
                // server thread swallows, so Join can return.
                proxy.Stop();
                server.Join();
            }
        }
    }
}
