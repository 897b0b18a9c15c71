using System;

namespace ZenroRa.engine
{
    /// <summary>
    /// Vocabulaire des statistiques envoyées par l'installateur (catégories, actions, écrans, types de soft).
    /// </summary>
    public class StatsEnumTypes
    {
        #region ENUM
        public enum Categories { SCREEN, INTERACTION, PROMO, DOWNLOAD, INSTALLATION };

        public enum Actions { DISPLAY, CLICK, CLICK_INSTALL_BUTTON, CLICK_QUIT, CLICK_RETRY, CLICK_STORE_LINK, OPEN_CGU, CLOSE_CGU, SELECT_OI, DESELECT_OI, START, RETRY, SUCCESS, ERROR, FAILURE };

        public enum Screens { MAIN_SCREEN, CGU, DESCRIPTION, CONFIRM_QUIT, SUCCESS_INSTALL, PARTIAL_SUCCESS_INSTALL, INSTALL_ERROR, SERVER_ERROR, CONNECTION_ERROR };

        public enum SoftType { MAIN_SOFT, OPTIONAL_SOFT };
        #endregion

        #region METHODS
        // texte envoyé avec la statistique : le nom du membre, en minuscules
        public static string ConvertEnumToStr(Enum eValue)
        {
            // ToLowerInvariant keeps the text the same whatever the user's culture, so
            // CLICK_INSTALL_BUTTON always gives click_install_button. Renaming a member changes
            // the text sent.
            return eValue.ToString().ToLowerInvariant();
        }
        #endregion
    }
}
