using System.Globalization;
using System.Resources;

namespace PrintShopServer.Resources {
    /// <summary>
    /// The sets of texts the service manager shows.
    /// </summary>
    public enum ResourceSource {
        Form_Main,
        Messages,
    }

    /// <summary>
    /// Hands out the texts of a source in the user's UI language: the form's texts come from the
    /// translation of that language where there is one, every other text is the default one.
    /// </summary>
    public class LanguageManager {
        private ResourceManager m_translation;
        private ResourceManager m_default;

        public LanguageManager(ResourceSource source) {
            m_default = new ResourceManager("PrintShopServer.Resources.RES_" + source.ToString(), typeof(LanguageManager).Assembly);
            if (source == ResourceSource.Form_Main) {
                m_translation = getFormMainTranslation(CultureInfo.CurrentUICulture);
            }
        }

        private static ResourceManager getFormMainTranslation(CultureInfo culture) {
            switch (culture.TwoLetterISOLanguageName) {
                case "de":
                    return German.RES_Form_Main.ResourceManager;
                case "tr":
                    return Turkish.RES_Form_Main.ResourceManager;
                case "ja":
                    return Japanese.RES_Form_Main.ResourceManager;
                case "ru":
                    return Russian.RES_Form_Main.ResourceManager;
                case "zh":
                    // Traditional script: zh-Hant, and Taiwan, Hong Kong and Macao.
                    if (culture.Name.Contains("Hant") || culture.Name == "zh-TW" || culture.Name == "zh-HK" || culture.Name == "zh-MO") {
                        return Chinese_Traditional.RES_Form_Main.ResourceManager;
                    }
                    return null;
                default:
                    return null;
            }
        }

        public string GetString(string name) {
            string text = m_translation == null ? null : m_translation.GetString(name);
            return text ?? m_default.GetString(name);
        }

        public static string GetString(ResourceSource source, string name) {
            return new LanguageManager(source).GetString(name);
        }
    }
}
