/*
 * Builds one Measurement Protocol event from the values a screen sets through the properties, and
 * posts it synchronously to Engine.KS_URL_END_POINT_GA. The client id is a GUID kept in the
 * registry at Engine.KS_PATH_REG_UNIQUE_ID. It is created on the first send that finds none and
 * reused on later sends. Any failure, whether from the registry or from the web request, is only
 * traced.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;

namespace ZenroRa.engine
{
    /// <summary>
    /// Envoi d'un événement statistique (Measurement Protocol) vers Engine.KS_URL_END_POINT_GA.
    /// L'envoi est fait avant le retour (les écrans quittent juste après) et n'échoue jamais bruyamment.
    /// </summary>
    public class GoogleAnalyticsSender
    {
        #region MEMBERS
        /// <summary>
        /// Category, action and label fill ec, ea and el. The other five are sent as custom
        /// dimensions cd1 to cd5 in declaration order, SoftType first and PromoLink last. Any left
        /// unset stay null.
        /// </summary>
        protected string m_sEventCategory;
        protected string m_sEventAction;
        protected string m_sEventLabel;
        protected string m_sSoftType;
        protected string m_sMainSoft;
        protected string m_sOptionalSoft1;
        protected string m_sOptionalSoft2;
        protected string m_sPromoLink;
        #endregion

        #region ACCESSORS
        public string EventCategory
        {
            get { return m_sEventCategory; }
            set { m_sEventCategory = value; }
        }

        public string EventAction
        {
            get { return m_sEventAction; }
            set { m_sEventAction = value; }
        }

        public string EventLabel
        {
            get { return m_sEventLabel; }
            set { m_sEventLabel = value; }
        }

        public string SoftType
        {
            get { return m_sSoftType; }
            set { m_sSoftType = value; }
        }

        public string MainSoft
        {
            get { return m_sMainSoft; }
            set { m_sMainSoft = value; }
        }

        public string OptionalSoft1
        {
            get { return m_sOptionalSoft1; }
            set { m_sOptionalSoft1 = value; }
        }

        public string OptionalSoft2
        {
            get { return m_sOptionalSoft2; }
            set { m_sOptionalSoft2 = value; }
        }

        public string PromoLink
        {
            get { return m_sPromoLink; }
            set { m_sPromoLink = value; }
        }
        #endregion

        #region METHODS
        // envoi immédiat : l'écran appelant peut quitter dès le retour
        public void SendToGA()
        {
            try
            {
                NameValueCollection oValues = new NameValueCollection();
                // The fixed fields are protocol version 1, the tracking id, the client id and the
                // hit type event.
                oValues.Add("v", "1");
                oValues.Add("tid", Engine.KS_GOOGLE_TRACKING_ID);
                oValues.Add("cid", GetUniqueId());
                oValues.Add("t", "event");
                oValues.Add("ec", m_sEventCategory);
                oValues.Add("ea", m_sEventAction);
                oValues.Add("el", m_sEventLabel);
                oValues.Add("cd1", m_sSoftType);
                oValues.Add("cd2", m_sMainSoft);
                oValues.Add("cd3", m_sOptionalSoft1);
                oValues.Add("cd4", m_sOptionalSoft2);
                oValues.Add("cd5", m_sPromoLink);

                // UploadValues blocks until the response arrives, which is what lets callers such
                // as ScreenPartialInstallation exit right after. The client is disposed even when
                // the post throws.
                using (WebClient oClient = new WebClient())
                {
                    oClient.UploadValues(Engine.KS_URL_END_POINT_GA, "POST", oValues);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WARNING: statistic not sent: " + ex.Message);
            }
        }

        // identifiant unique de l'installateur, créé au premier envoi
        private static string GetUniqueId()
        {
            // The registry value path is the key path and the value name joined by a backslash.
            string sPath = Engine.KS_PATH_REG_UNIQUE_ID + "\\" + Engine.KS_KEY_UNIQUE_ID;
            string sUniqueId = RegQuery.ReadValueRegistry(sPath);
            // A null or empty read triggers a new GUID, which is written back so that the next
            // send reads it.
            if (String.IsNullOrEmpty(sUniqueId))
            {
                sUniqueId = Guid.NewGuid().ToString();
                RegQuery.WriteValueRegistry(sPath, sUniqueId);
            }
            return sUniqueId;
        }
        #endregion
    }
}
