// Remplaçant local du service de téléchargement de ZenroRa (stubs/), pas le vrai service.
// Un HttpListener sur 127.0.0.1, le port en argument :
//  - download_service/installerservice.php?soft=S&os=O : l'offre du produit S, lue dans catalog/S.xml,
//    avec l'adresse du service à la place de {SERVICE} ; pour un produit inconnu, un errorMessage ;
//  - files/<nom> : les fichiers que l'offre liste (installateurs, image de promotion) ; 404 pour tout autre.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace ZenroRa.Stubs
{
    public class DownloadService
    {
        private readonly HttpListener m_oListener = new HttpListener();
        private readonly string m_sRootDir;
        private readonly string m_sAddress;

        public DownloadService(int iPort, string sRootDir)
        {
            m_sRootDir = sRootDir;
            m_sAddress = "http://127.0.0.1:" + iPort + "/";
            m_oListener.Prefixes.Add(m_sAddress);
        }

        public static void Main(string[] args)
        {
            DownloadService oService = new DownloadService(int.Parse(args[0]), AppDomain.CurrentDomain.BaseDirectory);
            oService.Start();
            Console.WriteLine("Download service on " + oService.m_sAddress);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_oListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_oListener.Close();
        }

        private void Listen()
        {
            while (m_oListener.IsListening)
            {
                try
                {
                    Answer(m_oListener.GetContext());
                }
                catch (Exception)
                { // arrêt du service ou client parti
                }
            }
        }

        private void Answer(HttpListenerContext oContext)
        {
            string sPath = oContext.Request.Url.AbsolutePath;
            byte[] aBody = null;

            if (sPath == "/download_service/installerservice.php")
            {
                aBody = Encoding.UTF8.GetBytes(Offer(oContext.Request.QueryString["soft"]));
                oContext.Response.ContentType = "text/xml; charset=utf-8";
            }
            else if (sPath.StartsWith("/files/"))
            {
                string sFile = Path.Combine(m_sRootDir, "files", Path.GetFileName(sPath));
                if (File.Exists(sFile))
                    aBody = File.ReadAllBytes(sFile);
            }

            if (aBody == null)
            {
                oContext.Response.StatusCode = 404;
                oContext.Response.Close();
                return;
            }
            oContext.Response.ContentLength64 = aBody.Length;
            oContext.Response.OutputStream.Write(aBody, 0, aBody.Length);
            oContext.Response.Close();
        }

        // l'offre d'un produit, avec l'adresse de ce service dans ses liens
        private string Offer(string sSoft)
        {
            string sCatalog = Path.Combine(m_sRootDir, "catalog", Path.GetFileName(sSoft ?? "") + ".xml");
            if (!File.Exists(sCatalog))
            {
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><OI_response><main><software><errorMessage>"
                    + SecurityElement.Escape("Le logiciel " + sSoft + " n'est pas disponible")
                    + "</errorMessage></software></main></OI_response>";
            }
            return File.ReadAllText(sCatalog, Encoding.UTF8).Replace("{SERVICE}", m_sAddress);
        }
    }
}
