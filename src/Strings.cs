/*
 * Supplies every user-visible text of the setup window in Turkish or English. The language is
 * decided once, when the class is first used: a "tr" or "en" saved by the app in shell-state.json
 * under the roaming AppData folder wins, otherwise the current UI culture decides. Each property
 * then returns the Turkish text when that choice is Turkish and the English text for anything
 * else.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace HearthLayer.Setup
{
    /// <summary>
    /// Kurucunun Türkçe ve İngilizce metinleri.
    /// </summary>
    static class Strings
    {
        // Uygulamanın kaydettiği dil tercihi (shell-state.json); yoksa ya da okunamazsa null.
        private static string ChosenLanguage()
        {
            // Any read or path failure falls back to the system language instead of stopping
            // setup.
            try
            {
                var path = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "HearthLayer", "shell-state.json");
                // A missing file is the normal case before the app has ever run.
                if (!System.IO.File.Exists(path)) return null;
                // A regular expression instead of a JSON parser; only the exact lowercase values
                // "tr" or "en" match, anything else gives null.
                var match = Regex.Match(System.IO.File.ReadAllText(path), "\"language\"\\s*:\\s*\"(tr|en)\"");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch (System.Exception) { return null; }
        }

        // Seçim yoksa sistem dili geçerli.
        static readonly bool Tr = (ChosenLanguage()
                                   ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "tr";

        public static string Preparing => Tr ? "Kor hazırlanıyor" : "Preparing the ember";
        public static string Copying => Tr ? "Dosyalar kopyalanıyor" : "Copying files";
        public static string Shortcuts => Tr ? "Kısayollar oluşturuluyor" : "Creating shortcuts";
        public static string Done => Tr ? "Ocak yandı. HearthLayer kullanıma hazır" : "The hearth is lit. HearthLayer is ready";
        public static string Failed => Tr ? "Kurulum tamamlanamadı" : "Setup couldn't finish";
        public static string Retry => Tr ? "Tekrar dene" : "Try again";
        public static string Close => Tr ? "Kapat" : "Close";
        public static string MissingPayload => Tr ? "Kurulum dosyası eksik." : "The setup package is incomplete.";

        // Kaldırma
        public static string UninstallQuestion => Tr ? "HearthLayer kaldırılsın mı?" : "Uninstall HearthLayer?";
        public static string UninstallHint => Tr ? "Uygulama kaldırılır; hesabın ve mesajların sunucuda kalır." : "The app is removed; your account and messages stay on the server.";
        public static string Uninstall => Tr ? "Kaldır" : "Uninstall";
        public static string Cancel => Tr ? "Vazgeç" : "Cancel";
        public static string Removing => Tr ? "Kor sönüyor" : "The ember is cooling";
        public static string Removed => Tr ? "Ocak söndü. HearthLayer kaldırıldı" : "The hearth is out. HearthLayer was removed";
        public static string UninstallFailed => Tr ? "Kaldırma tamamlanamadı" : "Uninstall couldn't finish";
        public static string UninstallerMissing => Tr ? "Kaldırma programı bulunamadı." : "The uninstaller wasn't found.";
        public static string NotInstalled => Tr ? "HearthLayer bu bilgisayarda kurulu görünmüyor." : "HearthLayer doesn't seem to be installed.";
        /// <summary>
        /// The numeric exit code is shown as is in either language.
        /// </summary>
        public static string UninstallerExit(int code) => Tr ? $"Kaldırma programı {code} koduyla çıktı." : $"The uninstaller exited with code {code}.";

        // Güncelleme
        public static string Updating => Tr ? "Güncelleme kuruluyor" : "Installing update";
        public static string Starting => Tr ? "HearthLayer açılıyor" : "Starting HearthLayer";
        public static string UpdateFailed => Tr ? "Güncelleme kurulamadı" : "The update couldn't be installed";
        public static string AppMissing => Tr ? "Uygulama kurulum klasöründe bulunamadı." : "The app wasn't found in the install folder.";

        /// <summary>
        /// Exit code 2 gets a specific hint to close a running HearthLayer; every other code gets
        /// the generic message with the number.
        /// </summary>
        public static string InstallerExit(int code) => code == 2
            ? (Tr ? "Eski sürüm kaldırılamadı. HearthLayer açıksa kapatıp tekrar dene."
                  : "The previous version couldn't be removed. Close HearthLayer if it's open and try again.")
            : (Tr ? $"Kurulum programı {code} koduyla çıktı." : $"The installer exited with code {code}.");
    }
}
