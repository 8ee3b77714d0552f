/*
 * Appends timestamped, tagged lines to a single log file, with all threads serialized by one lock.
 * On the first write the path is picked by trying each candidate location in turn, and the result
 * is cached. This includes an empty result when no location works, which keeps logging silent for
 * the rest of the process. A running byte count, seeded from the file's size, decides when the
 * file is cut down to its newer half.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace JalleLia
{
    internal enum GunlukTuru
    {
        Bilgi,
        Istek,
        Cevap,
        Hata
    }

    // Tanılama günlüğü. Yazılabilen ilk yol kullanılır: uygulama klasörü,
    // ApplicationData, LocalApplicationData. Günlük 1 MB'ı aşarsa eski yarısı
    // düşürülür. Hiçbir yol yazılamıyorsa günlük sessiz kalır.
    internal static class Gunluk
    {
        /// <summary>
        /// The threshold is in bytes. Trimming happens after the write that crosses it, so the file
        /// briefly exceeds it by one line.
        /// </summary>
        private const long EnBuyukBoy = 1048576;
        private const string Klasor = "ZalviviaPos";
        private const string Dosya = "yazarkasa-kopru.log";
        private static readonly object _kilit = new object();
        /// <summary>
        /// Null means the path is not yet resolved; an empty string means no candidate was
        /// writable.
        /// </summary>
        private static string _yol;
        /// <summary>
        /// Estimated file size, kept by adding each appended line's byte count rather than
        /// re-reading the file.
        /// </summary>
        private static long _boy;

        public static void Bilgi(string metin)
        {
            Ekle(GunlukTuru.Bilgi, metin);
        }

        public static void Istek(string metin)
        {
            Ekle(GunlukTuru.Istek, metin);
        }

        public static void Cevap(string metin)
        {
            Ekle(GunlukTuru.Cevap, metin);
        }

        public static void Hata(string metin)
        {
            Ekle(GunlukTuru.Hata, metin);
        }

        private static string YoluCoz()
        {
            if (_yol != null)
            {
                return _yol;
            }

            foreach (string aday in Adaylar())
            {
                // Adaylar leaves a candidate empty when it could not be built, and such candidates
                // are skipped.
                if (string.IsNullOrEmpty(aday))
                {
                    continue;
                }
                try
                {
                    string klasor = Path.GetDirectoryName(aday);
                    if (!string.IsNullOrEmpty(klasor) && !Directory.Exists(klasor))
                    {
                        Directory.CreateDirectory(klasor);
                    }
                    // Opening in Append mode both proves the location is writable and creates the
                    // file if it is absent. Its Length seeds the size counter.
                    using (var denetim = new FileStream(aday, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        _boy = denetim.Length;
                    _yol = aday;
                    return _yol;
                }
                catch
                {
                }
            }

            // Caching the empty path makes later writes return at once instead of retrying every
            // candidate.
            _yol = "";
            _boy = 0;
            return _yol;
        }

        private static string[] Adaylar()
        {
            // Each candidate is built in its own try, so one failing folder lookup still leaves
            // the others usable.
            string programKlasoru = "";
            try
            {
                programKlasoru = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Dosya);
            }
            catch
            {
            }

            string veriKlasoru = "";
            try
            {
                veriKlasoru = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Klasor), Dosya);
            }
            catch
            {
            }

            string yerelKlasor = "";
            try
            {
                yerelKlasor = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Klasor), Dosya);
            }
            catch
            {
            }

            return new[] { programKlasoru, veriKlasoru, yerelKlasor };
        }

        private static void Ekle(GunlukTuru tur, string metin)
        {
            lock (_kilit)
            {
                string yol = YoluCoz();
                if (yol.Length == 0)
                {
                    return;
                }

                // A failing write or trim is swallowed here, so the exception does not reach the
                // caller.
                try
                {
                    string satir = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Etiket(tur) + "] " + metin + Environment.NewLine;
                    File.AppendAllText(yol, satir, Encoding.UTF8);
                    _boy += Encoding.UTF8.GetByteCount(satir);
                    // For example, a counter at 1048570 plus a 40-byte line gives 1048610, which
                    // is above 1048576, so the file is trimmed.
                    if (_boy > EnBuyukBoy)
                    {
                        Kirp(yol);
                    }
                }
                catch
                {
                }
            }
        }

        private static string Etiket(GunlukTuru tur)
        {
            switch (tur)
            {
                case GunlukTuru.Istek:
                    return "istek";
                case GunlukTuru.Cevap:
                    return "cevap";
                case GunlukTuru.Hata:
                    return "hata";
                default:
                    return "bilgi";
            }
        }

        private static void Kirp(string yol)
        {
            try
            {
                string[] satirlar = File.ReadAllLines(yol, Encoding.UTF8);
                // Integer division drops the older half. With 9 lines, 4 are skipped and the last
                // 5 kept; a single line skips 0 and is kept.
                int atla = satirlar.Length / 2;
                string[] kalan = new string[satirlar.Length - atla];
                Array.Copy(satirlar, atla, kalan, 0, kalan.Length);
                File.WriteAllLines(yol, kalan, Encoding.UTF8);
                // Re-reading the real length brings the counter back in step after the rewrite.
                _boy = new FileInfo(yol).Length;
            }
            catch
            {
                // After a failure the counter restarts at zero, so no trim is tried again until
                // another 1048576 bytes have been counted.
                _boy = 0;
            }
        }
    }
}
