/*
 * Reads named values from the application's appSettings section as strings, integers or booleans,
 * and returns the caller's default whenever a value is missing, empty, unreadable or fails to
 * parse.
 */
using System.Configuration;

namespace JalleLia
{
    // App.config'te tanımlı ayarları okur.
    internal static class Ayarlar
    {
        // Okunmasında sorun çıkarsa varsayılana düşer: ayar dosyası hiç
        // yoksa ya da okunamıyorsa uygulama yine de açılır.
        public static string Oku(string ad, string varsayilan)
        {
            try
            {
                var deger = ConfigurationManager.AppSettings[ad];
                return string.IsNullOrEmpty(deger) ? varsayilan : deger;
            }
            catch { return varsayilan; }
        }

        public static int Sayi(string ad, int varsayilan)
        {
            int sonuc;
            // Passing an empty default makes a missing key fail TryParse. So an absent key and a
            // value such as "abc" both return varsayilan.
            return int.TryParse(Oku(ad, ""), out sonuc) ? sonuc : varsayilan;
        }

        public static bool Bayrak(string ad, bool varsayilan)
        {
            bool sonuc;
            return bool.TryParse(Oku(ad, ""), out sonuc) ? sonuc : varsayilan;
        }
    }
}
