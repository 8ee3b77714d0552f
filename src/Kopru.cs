/*
 * Runs a local HTTP listener whose background loop hands each request to the thread pool. There
 * the JSON body is parsed, its ApiKey is checked, and the work is marshalled through
 * ISynchronizeInvoke onto the target's thread, where it drives the Inpos SDK. Device calls are
 * serialized by two counters: _kuyruk caps how many requests may wait, and _sdkKilidi is a spin
 * lock that lets one command run while recording its name and start time for busy messages.
 * Baglanti sets the session state (_kuruldu, _seriNo, _sonSeri), and connection-type errors drop
 * it. YenidenKur rebuilds it from _sonSeri when a repeatable command or the Yokla probe finds it
 * down. Payment and end-of-sale commands poll the sale state until the card flow settles or a time
 * budget runs out, and every outcome goes back as a Yanit built by Tamam or Hata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Inpos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalleLia
{
    // Panodaki HTTP isteklerini yazarkasa SDK'sına çeviren çekirdek.
    // Dinleme HttpListener ile, cihaza komut gönderme hedef nesnenin
    // iş parçacığında (ISynchronizeInvoke) işlenir.
    //
    // Cihaza komut gönderilmesi tek seferde tek komutlu olmak zorunda;
    // İstekler bu yüzden Cevapla içinde kilitlenir. Her yanıt yalnız
    // isteği yapana döner.
    internal sealed class Kopru
    {
        /// <summary>
        /// Hata puts this value into inposError whenever it is given InposExtError.Ok, so a failure
        /// raised by the bridge itself never carries 0 and Basarili still treats it as a failure.
        /// </summary>
        private const int SdkHatasiYok = -1; // InposExtError.Ok

        /// <summary>
        /// Every SDK command goes through this object's Invoke, so device calls made by Isle run on
        /// its thread rather than on the thread-pool thread that received the request.
        /// </summary>
        private readonly ISynchronizeInvoke _hedef;
        /// <summary>
        /// Set only after Start succeeds and cleared first thing in DinlemeyiBitir; Dinliyor and
        /// Dongu read it.
        /// </summary>
        private HttpListener _dinleyici;
        /// <summary>
        /// Background loop thread created by DinlemeyeBasla; DinlemeyiBitir joins it unless
        /// DinlemeyiBitir is running on that same thread.
        /// </summary>
        private Thread _dongu;

        // Değerler iş parçacığı dışından bir kez tazelenir; okuma anlık
        // anlık Ayarlar dosyasına gitmesin diye önbelleğe alıyoruz.
        private uint _zamanAsimi;
        /// <summary>
        /// Shorter timeout used by SatisBitir and KartBitisiniBekle for their frequent state polls.
        /// </summary>
        private uint _yoklamaZamanAsimi;
        /// <summary>
        /// Timeout for read-only queries such as EcrSaleState, SaleState, SectionData and
        /// SaleLimit.
        /// </summary>
        private uint _durumZamanAsimi;

        /// <summary>
        /// True only between a successful Kur and the next OturumuDusur or Kes; Bagli exposes it
        /// and Yokla refuses to probe without it.
        /// </summary>
        private volatile bool _kuruldu;
        /// <summary>
        /// Serial of the device the live session was built for; Baglanti compares it with the
        /// requested serial to decide whether to rebuild.
        /// </summary>
        private volatile string _seriNo = "";

        // Oturumun son bilinen seri numarası. Oturum düşürülünce
        // (ağ kesintisi vb.) sonraki istek bu seriyle baştan kurar.
        private volatile string _sonSeri = "";

        // Cihaz çağrılarını serileştirir: kuyrukta en fazla N istek bekler;
        // SdkKilidiAl bütçe kadar bekler.
        private int _kuyruk;
        /// <summary>
        /// Spin lock: 0 means free and 1 means a command holds the device; it is taken by
        /// compare-and-swap in SdkKilidiAl and cleared in SdkKilidiBirak.
        /// </summary>
        private int _sdkKilidi;
        /// <summary>
        /// Method name of the current lock holder, or null when free; MesgulMesaji reads it to tell
        /// the caller what the device is busy with.
        /// </summary>
        private volatile string _calisan;
        /// <summary>
        /// UTC ticks at which the current holder took the lock, written with Interlocked so
        /// MesgulMesaji can read the 64-bit value as a whole.
        /// </summary>
        private long _calisanAn;

        /// <summary>
        /// Read on every access rather than cached, so a changed key takes effect on the next
        /// request; both Cevapla and Isle compare the request's ApiKey against it.
        /// </summary>
        public static string ApiKey { get { return Ayarlar.Oku("ApiKey", "API_KEY_PLACEHOLDER"); } }

        /// <summary>
        /// Timeouts are loaded here so the object is usable before DinlemeyeBasla refreshes them
        /// again.
        /// </summary>
        public Kopru(ISynchronizeInvoke hedef)
        {
            _hedef = hedef;
            AyarlariTazele();
        }

        /// <summary>
        /// Reports only the last recorded session flag; it does not probe the device (Yokla does
        /// that).
        /// </summary>
        public bool Bagli { get { return _kuruldu; } }
        /// <summary>
        /// False before DinlemeyeBasla, after DinlemeyiBitir, or once the listener has stopped on
        /// its own.
        /// </summary>
        public bool Dinliyor { get { return _dinleyici != null && _dinleyici.IsListening; } }

        // Cihazla konuşan bir işlem var mı, yoksa kuyrukta sırasını bekleyen istek mi var?
        public bool Mesgul { get { return Thread.VolatileRead(ref _kuyruk) > 0 || Thread.VolatileRead(ref _sdkKilidi) != 0; } }

        /// <summary>
        /// The casts to uint run unchecked, so the settings are expected to be non-negative
        /// millisecond values.
        /// </summary>
        public void AyarlariTazele()
        {
            _zamanAsimi = (uint)Ayarlar.Sayi("ZamanAsimi", 15000);
            _yoklamaZamanAsimi = (uint)Ayarlar.Sayi("YoklamaZamanAsimi", 1000);
            _durumZamanAsimi = (uint)Ayarlar.Sayi("DurumZamanAsimi", 5000);
        }

        // Kuyruğa koymadan hemen önce çağrılır: yoğunsa çekilme
        // uzun beklemeyip bu mesajı döndürsün.
        private bool KuyrugaGir(int enCok)
        {
            // The slot is taken optimistically and handed back when over the limit. Example: with
            // enCok 4 and four requests already counted, the fifth raises the count to 5, which is
            // over 4, so it decrements back to 4 and is refused.
            if (Interlocked.Increment(ref _kuyruk) > enCok)
            {
                Interlocked.Decrement(ref _kuyruk);
                return false;
            }
            return true;
        }

        private void KuyruktanCik()
        {
            // Must be called exactly once for every KuyrugaGir that returned true, otherwise
            // Mesgul stays true and the queue limit slowly shrinks.
            Interlocked.Decrement(ref _kuyruk);
        }

        private bool SdkKilidiAl(string yontem, int butce)
        {
            // A negative budget is treated as 0, which means a single compare-and-swap attempt:
            // the deadline has already passed after the first failure, so the method returns false
            // without sleeping.
            if (butce < 0) butce = 0;
            DateTime bitis = DateTime.UtcNow.AddMilliseconds(butce);
            while (true)
            {
                // Only the caller that swaps 0 to 1 wins, so two requests can never both pass; the
                // losers retry every 50 ms until the deadline.
                if (Interlocked.CompareExchange(ref _sdkKilidi, 1, 0) == 0)
                {
                    // The holder's name and start time are written only after the lock is won, so
                    // MesgulMesaji never reports a request that is still waiting.
                    _calisan = yontem;
                    Interlocked.Exchange(ref _calisanAn, DateTime.UtcNow.Ticks);
                    return true;
                }
                if (DateTime.UtcNow >= bitis) return false;
                Thread.Sleep(50);
            }
        }

        private void SdkKilidiBirak()
        {
            // The name is cleared before the lock is released, so a newcomer that wins the lock
            // right away is not reported under the previous holder's name.
            _calisan = null;
            Interlocked.Exchange(ref _sdkKilidi, 0);
        }

        /// <summary>
        /// Turns an internal method name into the Turkish phrase used in busy messages; names not
        /// listed are shown unchanged.
        /// </summary>
        private static string AnlasilirAd(string yontem)
        {
            switch (yontem)
            {
                case "OdemeEkle":
                case "OdemeAl":
                case "SatisBitir":
                    return "ödeme";
                case "AddSale":
                    return "ürün yazma";
                case "SatisaBasla":
                    return "fiş açma";
                case "SatisIptal":
                    return "fiş iptali";
                case "XRaporu":
                case "ZRaporu":
                    return "rapor basımı";
                case "Kisim":
                    return "kısım okuma";
                case "Baglanti":
                    return "bağlantı kurma";
                default:
                    return yontem;
            }
        }

        // Kilidi alamayan isteğin raporu: hangi işlem cihazı kapalı tutuyor
        // ve ne kadardır buluyor — operatörün ekrana bakması gereken yer belli olsun.
        private string MesgulMesaji()
        {
            // Copied to a local so a release between the null check and the message cannot turn it
            // null halfway through.
            string calisan = _calisan;
            if (calisan == null)
                return "Yazarkasa yoğun; isteğiniz alınamadı, birkaç saniye sonra tekrar deneyin";
            // Elapsed whole seconds since the holder took the lock. Example: a holder that started
            // 12.7 s ago is reported as 12 sn, because the cast truncates.
            int sn = (int)(DateTime.UtcNow - new DateTime(Interlocked.Read(ref _calisanAn))).TotalSeconds;
            return "Yazarkasa " + AnlasilirAd(calisan) + " işlemini sürdürüyor (" + sn
                + " sn). Cihazın ekranına bakın; o işlem bitmeden yeni istek alınamıyor.";
        }

        /// <summary>
        /// Any previous listener and loop are shut down first, so calling this again restarts on
        /// the current host and port.
        /// </summary>
        public void DinlemeyeBasla()
        {
            DinlemeyiBitir();
            // Reloads the timeouts so a restart also picks up changed settings.
            AyarlariTazele();

            var host = Ayarlar.Oku("HttpIp", "127.0.0.1");
            var port = Ayarlar.Sayi("HttpPort", 1453);

            var dinleyici = new HttpListener();
            // HttpListener prefixes must end with a slash; a host other than localhost or loopback
            // usually needs a URL ACL reservation on Windows, or Start throws.
            dinleyici.Prefixes.Add("http://" + host + ":" + port + "/");

            // 127.0.0.1'de hep açık kalsın.
            if (host != "127.0.0.1")
                dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");

            try
            {
                // If Start throws, _dinleyici and _dongu keep the nulls set by DinlemeyiBitir and
                // the exception reaches the caller after being logged.
                dinleyici.Start();
            }
            catch (Exception ex)
            {
                Gunluk.Hata("Dinleyici kurulamadı (" + host + ":" + port + "): " + ex.Message);
                throw;
            }

            // Assigned before the thread starts because Dongu reads the field once on entry.
            _dinleyici = dinleyici;
            Gunluk.Bilgi("Dinleniyor: http://" + host + ":" + port + "/");
            _dongu = new Thread(Dongu);
            // A background thread does not keep the process alive when the forms application
            // exits.
            _dongu.IsBackground = true;
            _dongu.Name = "JalleLia.Http";
            _dongu.Start();
        }

        public void DinlemeyiBitir()
        {
            // The fields are swapped to locals and nulled first, so a second call, or one that
            // arrives during shutdown, finds nothing to stop.
            var dinleyici = _dinleyici;
            var dongu = _dongu;
            _dinleyici = null;
            _dongu = null;
            if (dinleyici == null) return;

            // Stop makes the blocked GetContext in Dongu throw, which ends the loop; errors here
            // are ignored because the listener is discarded anyway.
            try { dinleyici.Stop(); } catch { }
            try { dinleyici.Close(); } catch { }

            // Joining the current thread would block forever, so the wait is skipped when this
            // runs on the loop thread itself; otherwise it waits at most 5 seconds.
            if (dongu != null && dongu != Thread.CurrentThread)
            {
                try { dongu.Join(5000); } catch { }
            }

            Gunluk.Bilgi("Dinleyici durduruldu.");
        }

        // Çağrı anında dinleyiciyi yerelde sabitliyoruz; DinlemeyiBitir
        // _dinleyici'yi null yapınca döngü alanı okumasın.
        private void Dongu()
        {
            // Works on the listener captured at start, so a listener started later by
            // DinlemeyeBasla is never served by this old loop.
            var dinleyici = _dinleyici;
            while (dinleyici != null && dinleyici.IsListening)
            {
                HttpListenerContext baglam;
                // GetContext blocks until a request arrives; once the listener is stopped or
                // closed it throws, and that is the normal way out of the loop.
                try { baglam = dinleyici.GetContext(); }
                catch { break; }

                try
                {
                    // Each request is handled on the thread pool so the loop can accept the next
                    // one while an earlier request waits for the device lock.
                    ThreadPool.QueueUserWorkItem(IstegiIsle, baglam);
                }
                catch (Exception ex)
                {
                    Gunluk.Hata("İstek havuza alınamadı: " + ex.Message);
                    // Abort drops the connection without a body, so the panel sees a network error
                    // rather than a JSON reply.
                    try { baglam.Response.Abort(); } catch { }
                }
            }
        }

        private void IstegiIsle(object durum)
        {
            var baglam = (HttpListenerContext)durum;
            try
            {
                string govde;
                try
                {
                    // The body is always decoded as UTF-8, whatever charset the request declares;
                    // a read failure is treated like an empty body.
                    using (var okuma = new StreamReader(baglam.Request.InputStream, Encoding.UTF8))
                        govde = okuma.ReadToEnd();
                }
                catch { govde = ""; }

                string yontem, anahtar;
                // Pulls MethodName and ApiKey out early for logging and the key check, before any
                // slot or lock is taken; unreadable JSON gives method "?" and an empty key.
                Ayikla(govde, out yontem, out anahtar);
                Gunluk.Istek(baglam.Request.HttpMethod + " " + baglam.Request.RawUrl + " · " + yontem);

                // Cevapla turns device exceptions into a Yanit itself, so the catch below is
                // reached mainly by failures in serializing, logging or sending.
                var yanit = Cevapla(govde, yontem, anahtar);

                var cevap = JsonConvert.SerializeObject(yanit);
                // Successful replies are logged as answers and all others as errors, using the
                // same test the panel gets in the JSON fields.
                if (Basarili(yanit)) Gunluk.Cevap(cevap);
                else Gunluk.Hata(cevap);

                Gonder(baglam, cevap);
            }
            catch (Exception ex)
            {
                Gunluk.Hata("İstek işlenemedi: " + ex.Message);
                try { baglam.Response.Abort(); } catch { }
            }
        }

        private Yanit Cevapla(string govde, string yontem, string anahtar)
        {
            // Rejected before taking a queue slot, so requests with a wrong key never count
            // against EnCokKuyruk or wait for the device.
            if (anahtar != ApiKey)
                return Hata(yontem, "ApiKey geçersiz", InposExtError.ArgumentInvalid);

            int enCok = Ayarlar.Sayi("EnCokKuyruk", 4);
            // At least one request is always allowed in the queue, even if the setting is 0 or
            // negative.
            if (enCok < 1) enCok = 1;
            if (!KuyrugaGir(enCok))
                return Hata(yontem, MesgulMesaji(), InposExtError.Ok);

            try
            {
                // Waits up to KuyrukBekleme milliseconds for the device; a request that times out
                // gets the busy message naming the current holder.
                if (!SdkKilidiAl(yontem, Ayarlar.Sayi("KuyrukBekleme", 3000)))
                    return Hata(yontem, MesgulMesaji(), InposExtError.Ok);

                try
                {
                    // Invoke is synchronous: this thread-pool thread blocks until Isle has
                    // finished on the target's thread, so the lock covers the whole command,
                    // including any retry and card polling.
                    return (Yanit)_hedef.Invoke(new Func<string, Yanit>(Isle), new object[] { govde });
                }
                finally
                {
                    // The device lock is released before the queue slot in the outer finally, so
                    // Mesgul never shows free while a command still holds the device.
                    SdkKilidiBirak();
                }
            }
            catch (Exception ex)
            {
                // Only exception types that point at a broken SDK or native layer drop the
                // session; any other exception is reported but leaves the session in place.
                if (CihazHatasiMi(ex)) OturumuDusur();
                return Hata(yontem, "İstek yürütülemedi: " + ex.Message, InposExtError.Ok);
            }
            finally
            {
                KuyruktanCik();
            }
        }

        /// <summary>
        /// The length is set before writing so the response is sent with Content-Length rather than
        /// chunked, and closing the output stream completes the response.
        /// </summary>
        private static void Gonder(HttpListenerContext baglam, string cevap)
        {
            try
            {
                var veri = Encoding.UTF8.GetBytes(cevap);
                baglam.Response.ContentType = "application/json; charset=utf-8";
                baglam.Response.ContentLength64 = veri.Length;
                baglam.Response.OutputStream.Write(veri, 0, veri.Length);
                baglam.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Gunluk.Hata("Cevap gönderilemedi: " + ex.Message);
                try { baglam.Response.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Exception types taken as a sign that the SDK session or native library is unusable; they
        /// include failures to load the DLL or find an entry point.
        /// </summary>
        private static bool CihazHatasiMi(Exception ex)
        {
            return ex is InvalidOperationException || ex is ObjectDisposedException
                || ex is System.Runtime.InteropServices.SEHException
                || ex is DllNotFoundException || ex is EntryPointNotFoundException;
        }

        /// <summary>
        /// Only status reads, cashier login and key lock or unlock may be sent a second time.
        /// Commands that change a receipt, take a payment or print a report run at most once per
        /// request.
        /// </summary>
        private static bool TekrarEdilebilir(string yontem)
        {
            return yontem == "YazarkasaDurumu" || yontem == "SatisDurumu" || yontem == "SatisOzeti"
                || yontem == "Kisim" || yontem == "KasiyerGiris"
                || yontem == "TuslariKilitle" || yontem == "UnblockEcrKeys";
        }

        // Dönüş kodu bağlantı hatası olunca oturum yeniden kurulup komut
        // tekrar deneniyor.
        private static bool BaglantiHatasiMi(Yanit yanit)
        {
            // A null result is never treated as a connection failure, so nothing is retried for
            // it.
            if (yanit == null) return false;
            if (yanit.inposError == (int)InposExtError.ConnectionError
                || yanit.inposError == (int)InposExtError.BusinessError
                || yanit.inposError == (int)InposExtError.Timeout) return true;

            // SDK bazı bağlantı hatalarını mesajı
            // 'System.Net.Sockets.SocketTimeoutException' olarak döndürüyor; komut tekrarlansın.
            return yanit.errorMessage != null
                && yanit.errorMessage.IndexOf("SocketTimeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// All three checks must pass; Hata always fails the first one because it never writes 0
        /// there.
        /// </summary>
        private static bool Basarili(Yanit yanit)
        {
            if (yanit.inposError != 0) return false;
            if (!string.IsNullOrEmpty(yanit.errorMessage)) return false;
            // An actionResult that is not a Sonuc, or a Sonuc with Status false, counts as
            // failure.
            var sonuc = yanit.actionResult as Sonuc;
            return sonuc != null && sonuc.Status;
        }

        private static void Ayikla(string govde, out string yontem, out string anahtar)
        {
            // Defaults are set before parsing so the out values are defined even when the body is
            // not JSON or the fields are missing.
            yontem = "?";
            anahtar = "";
            try
            {
                // An empty body is parsed as an empty object, so a missing body falls through to
                // the missing-key path rather than a parse error.
                var j = JObject.Parse(string.IsNullOrEmpty(govde) ? "{}" : govde);
                yontem = (string)j["MethodName"] ?? "?";
                anahtar = (string)j["ApiKey"] ?? "";
            }
            catch { }
        }

        /// <summary>
        /// Runs on the target's thread through Invoke, with the device lock already held by
        /// Cevapla.
        /// </summary>
        private Yanit Isle(string govde)
        {
            JObject j;
            try
            {
                // The body is parsed again here because Ayikla keeps only two fields and hides
                // parse errors; bad JSON comes back as InvalidData.
                j = JObject.Parse(string.IsNullOrEmpty(govde) ? "{}" : govde);
            }
            catch
            {
                return Hata("?", "Gövde okunamadı", InposExtError.InvalidData);
            }

            // A missing MethodName becomes an empty string, which Yurut answers as an unknown
            // command.
            string yontem = (string)j["MethodName"] ?? "";
            string anahtar = (string)j["ApiKey"] ?? "";

            // The key is compared again on this thread against the current setting.
            if (anahtar != ApiKey)
                return Hata(yontem, "ApiKey geçersiz", InposExtError.ArgumentInvalid);

            var ilk = Yurut(yontem, j);

            // A retry happens only when both conditions hold: the method is in TekrarEdilebilir
            // and the first result looks like a connection failure.
            if (!TekrarEdilebilir(yontem) || !BaglantiHatasiMi(ilk)) return ilk;
            // One Kur attempt rebuilds the session from _sonSeri; if that fails, the caller gets
            // the original error rather than the rebuild's.
            if (!YenidenKur(1)) return ilk; // oturum kurulamadı; ilk sonucu ver

            Gunluk.Bilgi("Bağlantı yenilendi, komut tekrarlanıyor: " + yontem);
            // Runs the same parsed request a second time; its result is returned whatever it is,
            // so there is never a third attempt.
            return Yurut(yontem, j);
        }

        /// <summary>
        /// Maps MethodName to a handler; names are case-sensitive and anything not listed gets an
        /// ArgumentInvalid error.
        /// </summary>
        private Yanit Yurut(string yontem, JObject j)
        {
            switch (yontem)
            {
                case "Baglanti":                return Baglanti(j);
                // Denetle turns the raw SDK code into a response and drops the session on
                // connection or business errors.
                case "KasiyerGiris":            return Denetle(yontem, Inpos.InposExt.Login(_zamanAsimi), "Kasiyer girişi yapıldı.");
                case "KasiyerCikis":            return Denetle(yontem, Inpos.InposExt.Logout(_zamanAsimi), "Kasiyer çıkışı yapıldı.");
                case "YazarkasaDurumu":         return Durum(yontem);
                case "SatisDurumu":             return SatisDurumu(yontem);
                case "SatisOzeti":              return SatisOzeti(yontem);
                case "Kisim":                   return Kisim(yontem);
                case "SatisaBasla":             return Denetle(yontem, Inpos.InposExt.StartSale(_zamanAsimi), "Satış başladı.");
                case "AddSale":                 return UrunEkle(yontem, j);
                case "OdemeEkle":               return OdemeEkle(yontem, j);
                case "SatisBitir":              return SatisBitir(yontem, j);
                case "SatisIptal":              return Denetle(yontem, Inpos.InposExt.CancelSale(_zamanAsimi), "Satış iptal edildi.");
                // The key lock and unlock calls take no timeout argument, unlike the other
                // commands in this switch.
                case "TuslariKilitle":          return Denetle(yontem, Inpos.InposExt.BlockEcrKeys(), "Tuşlar kilitlendi.");
                case "UnblockEcrKeys":          return Denetle(yontem, Inpos.InposExt.UnblockEcrKeys(), "Tuşlar açıldı.");
                case "XRaporu":                 return XRaporu(yontem);
                case "ZRaporu":                 return ZRaporu(yontem);
                default:                        return Hata(yontem, "Bilinmeyen komut", InposExtError.ArgumentInvalid);
            }
        }

        /// <summary>
        /// Builds every failure reply; the message appears both in errorMessage and in actionResult
        /// so the panel can read either one.
        /// </summary>
        private static Yanit Hata(string yontem, string mesaj, InposExtError kod)
        {
            return new Yanit
            {
                inposError = kod == InposExtError.Ok ? SdkHatasiYok : (int)kod,
                errorMessage = mesaj,
                methodName = yontem,
                actionResult = new Sonuc { Status = false, Message = mesaj }
            };
        }

        /// <summary>
        /// Success has inposError 0 and a null errorMessage, which is exactly what Basarili checks
        /// for.
        /// </summary>
        private static Yanit Tamam(string yontem, string mesaj)
        {
            return new Yanit
            {
                inposError = 0,
                errorMessage = null,
                methodName = yontem,
                actionResult = new Sonuc { Status = true, Message = mesaj }
            };
        }

        /// <summary>
        /// On failure the SDK's error detail is fetched right after the failing call, before any
        /// other SDK call can replace it.
        /// </summary>
        private Yanit Denetle(string yontem, InposExtError kod, string basari)
        {
            if (kod == InposExtError.Ok) return Tamam(yontem, basari);
            var detay = Inpos.InposExt.ErrorDetail();
            // Connection and business errors clear the session flags but keep _sonSeri, so
            // Baglanti or YenidenKur can build the session again.
            if (kod == InposExtError.ConnectionError || kod == InposExtError.BusinessError) OturumuDusur();
            // The text holds the enum name, its numeric value and the SDK detail, and the numeric
            // code is kept in inposError.
            return Hata(yontem, kod + " (" + (int)kod + ") — " + detay, kod);
        }

        /// <summary>
        /// Matching is case-insensitive and checks Credit first, so a name containing both Credit
        /// and Meal becomes CreditCard. An empty or unknown name falls back to Cash.
        /// </summary>
        private static PaymentType TurCoz(string ad)
        {
            if (string.IsNullOrEmpty(ad)) return PaymentType.Cash;
            // Kart is accepted only as the whole word, while the English names match anywhere in
            // the string.
            if (ad.IndexOf("Credit", StringComparison.OrdinalIgnoreCase) >= 0 || ad.Equals("kart", StringComparison.OrdinalIgnoreCase)) return PaymentType.CreditCard;
            if (ad.IndexOf("Meal", StringComparison.OrdinalIgnoreCase) >= 0) return PaymentType.Meal;
            if (ad.IndexOf("Open", StringComparison.OrdinalIgnoreCase) >= 0) return PaymentType.OpenAccount;
            if (ad.IndexOf("Transfer", StringComparison.OrdinalIgnoreCase) >= 0) return PaymentType.Transfer;
            return PaymentType.Cash;
        }

        /// <summary>
        /// Converts a lira amount into integer kuruş, rounding halves away from zero. Example:
        /// 12.345 becomes 1234.5, which rounds to 1235. A missing token gives 0, and a negative
        /// amount makes the decimal-to-ulong cast throw OverflowException.
        /// </summary>
        private static ulong Kurus(JToken t)
        {
            if (t == null) return 0;
            var d = t.Value<decimal>();
            return (ulong)Math.Round(d * 100m, MidpointRounding.AwayFromZero);
        }

        private static string Tl(ulong kurus)
        {
            // Formats under the current culture, so 1235 kuruş shows as 12.35 or 12,35 followed by
            // TL, depending on the machine's separators.
            return (kurus / 100m).ToString("N2") + " TL";
        }

        /// <summary>
        /// Closes the SDK and clears _sonSeri as well, so unlike OturumuDusur no automatic rebuild
        /// happens until the next Baglanti.
        /// </summary>
        public void Kes()
        {
            Inpos.InposExt.Close();
            Inpos.InposExt.CloseAll();
            _kuruldu = false;
            _seriNo = "";
            _sonSeri = "";
            Gunluk.Bilgi("Cihaz bağlantısı kesildi.");
        }

        public bool Yokla()
        {
            // Without a recorded session there is nothing to probe, and the device is reported as
            // absent.
            if (!_kuruldu || string.IsNullOrEmpty(_seriNo)) return false;
            // A budget of 0 means a single lock attempt; if another command holds the device it is
            // clearly answering, so it counts as present without probing.
            if (!SdkKilidiAl("Yoklama", 0)) return true; // iş mi yapıyor, o zaman VAR

            try
            {
                // Unlike Isle, the probe runs on the caller's thread rather than through _hedef,
                // but it still holds the device lock.
                if (OturumAyaktaMi(_seriNo)) return true;

                Gunluk.Hata("Cihaz yoklamaya cevap vermiyor; oturum yeniden kuruluyor.");
                // YoklamaKurulumDeneme sets how many Kur attempts the probe may spend before
                // giving up.
                if (YenidenKur(Ayarlar.Sayi("YoklamaKurulumDeneme", 1)))
                {
                    Gunluk.Bilgi("Oturum yoklamadan sonra yeniden kuruldu.");
                    return true;
                }

                // The session is dropped only after both the probe and the rebuild fail, so Bagli
                // turns false and the next Baglanti starts from scratch.
                OturumuDusur();
                return false;
            }
            finally
            {
                SdkKilidiBirak();
            }
        }

        private Yanit Baglanti(JObject j)
        {
            // A request without SerialNumber is refused before any SDK call.
            string seri = (string)j["SerialNumber"] ?? "";
            if (string.IsNullOrEmpty(seri)) return Hata("Baglanti", "Seri numarası yok", InposExtError.ArgumentNull);

            string adres = Ayarlar.Oku("CihazAdres", "0.0.0.0");
            var port = (ushort)Ayarlar.Sayi("CihazPort", 59000);

            // A UygulamaNo in the request takes priority over the setting; YenidenKur later uses
            // only the setting.
            uint uygulamaNo = (uint)(j["UygulamaNo"] != null ? j["UygulamaNo"].Value<int>() : Ayarlar.Sayi("UygulamaNo", 1));

            // The probe runs only when the same device is asked for again; a different serial
            // skips it and goes straight to a rebuild below.
            if (_kuruldu && _seriNo == seri && !OturumAyaktaMi(seri))
            {
                Gunluk.Bilgi("Oturum düşmüş, baştan kuruluyor.");
                _kuruldu = false;
            }

            if (!_kuruldu || _seriNo != seri)
            {
                // On failure both flags are cleared, but the previous _sonSeri is kept.
                if (!Kur(uygulamaNo, seri, adres, port))
                {
                    _kuruldu = false;
                    _seriNo = "";
                    return Hata("Baglanti", "Cihaza bağlanılamadı", InposExtError.ConnectionError);
                }
                _kuruldu = true;
                _seriNo = seri;
            }

            // Remembered only after a successful connect, so YenidenKur always rebuilds the last
            // device that actually connected.
            _sonSeri = seri;
            // The login result is not checked; the reply reports success once the session exists.
            Inpos.InposExt.Login(_zamanAsimi);
            // Starts at 0 so the message shows a zero limit if SaleLimit leaves the value
            // untouched.
            ulong limit = 0;
            Inpos.InposExt.SaleLimit(_durumZamanAsimi, ref limit);

            return Tamam("Baglanti", "Bağlı. Satış limiti: " + Tl(limit) + " Etkin Cihaz: " + seri);
        }

        private void OturumuDusur()
        {
            // Returns early when already down, so repeated failures do not log the drop more than
            // once.
            if (!_kuruldu && _seriNo.Length == 0) return;
            _kuruldu = false;
            _seriNo = "";
            Gunluk.Hata("Cihaz oturumu düşürüldü; sonraki istek baştan bağlanacak.");
        }

        private static bool OturumAyaktaMi(string seri)
        {
            // The device is selected first so EcrState queries the serial being checked.
            Inpos.InposExt.SetActiveDevice(seri);
            InposEcrState ecr;
            // The timeout is read from settings on each call rather than from _yoklamaZamanAsimi,
            // and a zero or negative value falls back to 1000 ms.
            int sure = Ayarlar.Sayi("YoklamaZamanAsimi", 1000);
            if (sure <= 0) sure = 1000;
            return Inpos.InposExt.EcrState((uint)sure, out ecr) == InposExtError.Ok;
        }

        private bool YenidenKur(int deneme)
        {
            // Relies on _sonSeri, which only Baglanti sets and only Kes clears; without it there
            // is nothing to rebuild and the method returns false.
            string seri = _sonSeri;
            if (string.IsNullOrEmpty(seri)) return false;

            string adres = Ayarlar.Oku("CihazAdres", "0.0.0.0");
            var port = (ushort)Ayarlar.Sayi("CihazPort", 59000);
            uint uygulamaNo = (uint)Ayarlar.Sayi("UygulamaNo", 1);

            // The deneme argument lets callers choose fewer attempts than KurulumDeneme; Isle
            // passes 1.
            if (!Kur(uygulamaNo, seri, adres, port, deneme)) return false;

            _kuruldu = true;
            _seriNo = seri;
            // As in Baglanti, the cashier login result is ignored once the session is rebuilt.
            Inpos.InposExt.Login(_zamanAsimi);
            return true;
        }

        // Hatalı Initialize otomatik yenilemeyi düşürüyordu; tekrar denerken önce kapatıyoruz.
        private static bool Kur(uint uygulamaNo, string seri, string adres, ushort port)
        {
            // KurulumDeneme sets the attempt count for connections started from Baglanti.
            return Kur(uygulamaNo, seri, adres, port, Ayarlar.Sayi("KurulumDeneme", 3));
        }

        private static bool Kur(uint uygulamaNo, string seri, string adres, ushort port, int deneme)
        {
            uint zamanAsimi = (uint)Ayarlar.Sayi("KurulumZamanAsimi", 10000);
            // At least one attempt always runs, and a negative pause is treated as none.
            if (deneme < 1) deneme = 1;
            int bekleme = Ayarlar.Sayi("KurulumBekleme", 500);
            if (bekleme < 0) bekleme = 0;

            for (int i = 0; i < deneme; i++)
            {
                Inpos.InposExt.Close();
                Inpos.InposExt.CloseAll();

                // The serial is upper-cased and spaces are removed from the address before
                // Initialize.
                var hata = Inpos.InposExt.Initialize(uygulamaNo, seri.ToUpperInvariant(), adres.Replace(" ", ""), port, zamanAsimi);
                if (hata == InposExtError.Ok)
                {
                    // When the TuslariKilitle setting is non-zero the device keys are locked right
                    // after connecting; a lock failure is only logged and the connection still
                    // counts as successful.
                    if (Ayarlar.Sayi("TuslariKilitle", 1) != 0)
                    {
                        var kilit = Inpos.InposExt.BlockEcrKeys();
                        if (kilit != InposExtError.Ok)
                            Gunluk.Hata("Cihaz tuşları kilitlenemedi: " + kilit);
                    }
                    return true;
                }

                Gunluk.Hata("Kurulum denemesi " + (i + 1) + " başarısız: " + hata);
                // Only ConnectionError is retried; any other Initialize error ends the attempts at
                // once. Example: with 3 attempts and a 500 ms pause, three connection errors in a
                // row take three Initialize calls separated by pauses.
                if (hata != InposExtError.ConnectionError) return false;

                if (bekleme > 0) Thread.Sleep(bekleme);
            }
            return false;
        }

        private Yanit Durum(string yontem)
        {
            InposEcrState ecr;
            InposEcrSaleState satis;
            // The sale state read here is not used; the reply carries only the register state as
            // number and name.
            var hata = Inpos.InposExt.EcrSaleState(_durumZamanAsimi, out ecr, out satis);
            if (hata != InposExtError.Ok) return Denetle(yontem, hata, "");
            return Tamam(yontem,
                "Yazarkasa durumu: " + (int)ecr + " (" + ecr + ")");
        }

        private Yanit SatisDurumu(string yontem)
        {
            InposEcrState ecr;
            InposEcrSaleState satis;
            var hata = Inpos.InposExt.EcrSaleState(_durumZamanAsimi, out ecr, out satis);
            if (hata != InposExtError.Ok) return Denetle(yontem, hata, "");
            // Reports only the sale state, as number and enum name; the register state is read but
            // ignored.
            return Tamam(yontem, (int)satis + " (" + satis + ")");
        }

        private Yanit SatisOzeti(string yontem)
        {
            InposEcrSaleState satis;
            var toplam = new InposEcrSaleTotals();
            var fis = new InposSaleReceipt(0, 0, 0, 0);
            // Totals and receipt numbers come from SaleState, and its failure ends the request
            // through Denetle.
            var hata = Inpos.InposExt.SaleState(_durumZamanAsimi, out satis, ref toplam, ref fis);
            if (hata != InposExtError.Ok) return Denetle(yontem, hata, "");

            InposEcrState ecr;
            InposEcrSaleState satis2;
            // The second read only fills in the register state; its result is not checked, so the
            // ECR fields show whatever the call leaves in ecr.
            Inpos.InposExt.EcrSaleState(_durumZamanAsimi, out ecr, out satis2);

            return new Yanit
            {
                inposError = 0,
                errorMessage = null,
                methodName = yontem,
                actionResult = new OzetSonuc
                {
                    Status = true,
                    Message = "Satış özeti okundu.",
                    EcrDurum = (int)ecr,
                    EcrDurumAd = ecr.ToString(),
                    SatisDurum = (int)satis,
                    SatisDurumAd = satis.ToString(),
                    Toplam = (long)toplam.totalAmount,
                    Kdv = (long)toplam.totalVat,
                    Kalan = (long)toplam.amountToPay,
                    NakitOdenen = (long)toplam.cashPaymentAmount,
                    KartOdenen = (long)toplam.creditCardPaymentAmount,
                    Kalem = toplam.itemCount,
                    FisNo = fis.receiptNo,
                    ZNo = fis.zNo
                }
            };
        }

        private Yanit Kisim(string yontem)
        {
            var sonuclar = new List<object>();
            var ilkHata = InposExtError.Ok;

            // Sections 1 to 8 are read one at a time; a failing section is skipped and only the
            // first error is kept.
            for (byte no = 1; no <= 8; no++)
            {
                var kayit = new InposEcrSaleItem { section = no };
                var hata = Inpos.InposExt.SectionData(_durumZamanAsimi, ref kayit);
                if (hata != InposExtError.Ok)
                {
                    if (ilkHata == InposExtError.Ok) ilkHata = hata;
                    continue;
                }
                // The multiplier is divided by 100 to give VatRate. Example: a multiplier of 800
                // becomes 8.0.
                sonuclar.Add(new { SectionId = (int)no, VatRate = kayit.multiplier / 100.0, Name = kayit.name });
            }

            // Only when no section could be read does the request fail, with the first error seen;
            // if there was none, ConnectionError is used, and Denetle then drops the session.
            if (sonuclar.Count == 0)
                return Denetle(yontem, ilkHata == InposExtError.Ok ? InposExtError.ConnectionError : ilkHata, "");

            return new Yanit
            {
                inposError = 0,
                errorMessage = null,
                methodName = yontem,
                actionResult = new KisimSonuc { Status = true, Message = "Kısımlar okundu.", Sections = sonuclar }
            };
        }

        private Yanit XRaporu(string yontem)
        {
            Gunluk.Bilgi("X raporu isteniyor.");
            // X and Z reports take no timeout argument, so the call lasts as long as the SDK waits
            // for printing.
            return Denetle(yontem, Inpos.InposExt.XReport(), "X raporu alındı.");
        }

        private Yanit ZRaporu(string yontem)
        {
            Gunluk.Bilgi("Z RAPORU (gün sonu) isteniyor — geri alınamaz.");
            // A Z report closes the fiscal day on the device, and this command is never repeated
            // by Isle.
            return Denetle(yontem, Inpos.InposExt.ZReport(), "Z raporu alındı, gün kapatıldı.");
        }

        private Yanit UrunEkle(string yontem, JObject j)
        {
            // Each missing field gets a default: item name Urun, price 0, multiplier 1000, no
            // discount, section 1 and unit 0.
            var kalem = new InposEcrSaleItem
            {
                name = (string)j["ItemName"] ?? "Urun",
                unitPrice = (ulong)(j["UnitPrice"] != null ? j["UnitPrice"].Value<long>() : 0L),
                multiplier = (uint)(j["Multiplier"] != null ? j["Multiplier"].Value<long>() : 1000L),
                discountRate = j["DiscountRate"] != null ? j["DiscountRate"].Value<int>() : 0,
                discountAmount = (ulong)(j["DiscountAmount"] != null ? j["DiscountAmount"].Value<long>() : 0L),
                section = (byte)(j["Section"] != null ? j["Section"].Value<int>() : 1),
                unit = (Unit)(j["Unit"] != null ? j["Unit"].Value<int>() : 0)
            };

            var toplam = new InposEcrSaleTotals();
            // The SDK fills the running receipt totals, and on success the reply reports them as
            // raw numbers, not formatted through Tl.
            var sonuc = Inpos.InposExt.AddSaleItem(_zamanAsimi, ref kalem, ref toplam);
            if (sonuc != InposExtError.Ok) return Denetle(yontem, sonuc, "");

            return Tamam(yontem, "Satış kalem(ler)i eklendi. Toplam: " + toplam.totalAmount
                + " KDV: " + toplam.totalVat
                + " Tahsilat Tutarı: " + toplam.amountToPay
                + " Kalem: " + toplam.itemCount);
        }

        private Yanit OdemeEkle(string yontem, JObject j)
        {
            // The amount is converted from lira to kuruş, and a missing or zero amount is refused
            // before anything is sent to the device.
            var odeme = TurCoz((string)j["PaymentType"]);
            var istenen = Kurus(j["PaymentAmount"]);
            if (istenen == 0) return Hata(yontem, "Tutar sıfır olamaz", InposExtError.ArgumentInvalid);

            ulong nakitOnce, kartOnce;
            // Cash and card totals are read before paying so the payment can be checked afterwards
            // by how much they grew.
            var hata = TahsilatlariOku(out nakitOnce, out kartOnce);
            if (hata != InposExtError.Ok) return Denetle(yontem, hata, "");

            InposExtError sonuc;
            var banka = j["AcquirerId"];
            // The acquirer overload is used only for a positive AcquirerId, and the same value is
            // passed for both acquirer arguments; null, zero or negative uses the plain call.
            if (banka != null && banka.Type != JTokenType.Null && banka.Value<int>() > 0)
            {
                var acquirer = (Acquirer)banka.Value<int>();
                sonuc = Inpos.InposExt.AddPayment(odeme, istenen, acquirer, acquirer);
            }
            else
            {
                sonuc = Inpos.InposExt.AddPayment(odeme, istenen);
            }
            if (sonuc != InposExtError.Ok) return Denetle(yontem, sonuc, "");

            // A card payment completes on the terminal, so the result is decided by polling in
            // KartiBekle instead of one reading after the call.
            if (odeme == PaymentType.CreditCard)
                return KartiBekle(yontem, kartOnce, istenen);

            // Only cash has a total of its own to check; a meal, open-account or transfer payment
            // that the device accepted is reported as added.
            if (odeme != PaymentType.Cash) return Tamam(yontem, "Ödeme eklendi. Alınan: " + Tl(istenen));

            ulong nakitSonra, kartSonra;
            var okuma = TahsilatlariOku(out nakitSonra, out kartSonra);
            if (okuma != InposExtError.Ok)
                return Hata(yontem, "Ödeme gönderildi ama sonuç doğrulanamadı, cihazı kontrol edin (" + okuma + ")", okuma);

            // Success requires the cash total to grow by at least the requested amount. Example:
            // before 5000 and after 7000 with 2000 requested gives an increase of 2000, so the
            // payment is accepted.
            var alindi = Artis(nakitOnce, nakitSonra);
            if (alindi >= istenen) return Tamam(yontem, "Ödeme eklendi. Alınan: " + Tl(alindi));
            return Hata(yontem, "Ödeme işlenmedi, cihazı kontrol edin. İstenen: " + Tl(istenen) + " İşlenen: " + Tl(alindi), InposExtError.Ok);
        }

        private InposExtError TahsilatlariOku(out ulong nakit, out ulong kart)
        {
            InposEcrSaleState satis;
            var toplam = new InposEcrSaleTotals();
            var fis = new InposSaleReceipt(0, 0, 0, 0);
            var hata = Inpos.InposExt.SaleState(_durumZamanAsimi, out satis, ref toplam, ref fis);
            // Both totals are 0 when the read fails, and callers check the returned code before
            // using them.
            nakit = hata == InposExtError.Ok ? toplam.cashPaymentAmount : 0;
            kart = hata == InposExtError.Ok ? toplam.creditCardPaymentAmount : 0;
            return hata;
        }

        private static ulong Artis(ulong once, ulong sonra)
        {
            // Unsigned subtraction would wrap around, so a total that fell or stayed the same
            // counts as no increase.
            if (sonra <= once) return 0;
            return sonra - once;
        }

        private Yanit KartiBekle(string yontem, ulong kartOnce, ulong istenen)
        {
            // The wait is at least 5 seconds, whatever KartBekleme says.
            int bekleme = Ayarlar.Sayi("KartBekleme", 55000);
            if (bekleme < 5000) bekleme = 5000;
            var bitis = DateTime.UtcNow.AddMilliseconds(bekleme);

            InposEcrSaleState satis;
            InposEcrSaleTotals totals;
            InposSaleReceipt receipt;
            InposExtError sonuc;

            while (DateTime.UtcNow < bitis)
            {
                totals = new InposEcrSaleTotals();
                receipt = new InposSaleReceipt(0, 0, 0, 0);
                // Fresh structs are passed on each round so values from an earlier poll cannot
                // leak into this reading; any SDK error ends the wait through Denetle.
                sonuc = Inpos.InposExt.SaleState(_durumZamanAsimi, out satis, ref totals, ref receipt);
                if (sonuc != InposExtError.Ok) return Denetle(yontem, sonuc, "");

                // Only card money added since this payment began counts. Example: with kartOnce
                // 4000 and a new card total of 14000, the increase is 10000.
                var alinan = Artis(kartOnce, totals.creditCardPaymentAmount);

                // Receipt means the receipt was closed and printed after the payment; the card
                // increase decides whether that counts as success.
                if (satis == InposEcrSaleState.Receipt)
                {
                    return alinan >= istenen
                        ? Tamam(yontem, "Ödeme alındı, fiş kapandı. Alınan: " + Tl(alinan))
                        : Hata(yontem, "Fiş kapandı ama kart tahsilatı doğrulanamadı, cihazı kontrol edin. İstenen: " + Tl(istenen) + " Artış: " + Tl(alinan), InposExtError.Ok);
                }

                // None means the sale is gone; without enough card increase it is reported as a
                // cancelled card payment.
                if (satis == InposEcrSaleState.None)
                {
                    return alinan >= istenen
                        ? Tamam(yontem, "Ödeme alındı. Alınan: " + Tl(alinan))
                        : Hata(yontem, "Kart ödemesi iptal edildi", InposExtError.Ok);
                }

                // PayBegin means the terminal is still on its card screen, so the loop keeps
                // polling once a second.
                if (satis == InposEcrSaleState.PayBegin)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                // Back on the sale screen means the terminal has finished: full amount is success
                // with more payment possibly due, a partial increase is an error, and no increase
                // counts as declined.
                if (satis == InposEcrSaleState.Sale)
                {
                    if (alinan >= istenen)
                        return Tamam(yontem, "Ödeme alındı, kalan bekleniyor. Alınan: " + Tl(alinan));
                    if (alinan > 0)
                        return Hata(yontem, "Kart ödemesi eksik geçti, cihazı kontrol edin. İstenen: " + Tl(istenen) + " Geçen: " + Tl(alinan), InposExtError.Ok);
                    return Hata(yontem, "Kart ödemesi reddedildi", InposExtError.Ok);
                }

                Thread.Sleep(500);
            }

            // BaglantiHatasiMi treats Timeout as a connection error, but OdemeEkle is not
            // repeatable, so Isle never sends this payment a second time.
            return Hata(yontem, "Kart ödemesi zaman aşımına uğradı, sonuç doğrulanamadı; SatisOzeti ile tahsilatı kontrol edin", InposExtError.Timeout);
        }

        private Yanit SatisBitir(string yontem, JObject j)
        {
            var odeme = TurCoz((string)j["PaymentType"]);

            InposEcrSaleState satis;
            InposEcrSaleTotals toplamOnce = new InposEcrSaleTotals();
            InposSaleReceipt fisOncesi = new InposSaleReceipt(0, 0, 0, 0);

            // These totals are used only in the timeout log of KartBitisiniBekle; the result of
            // this read is not checked.
            Inpos.InposExt.SaleState(_yoklamaZamanAsimi, out satis, ref toplamOnce, ref fisOncesi);

            // The chosen payment type is passed to EndSale; a failure goes through Denetle and may
            // drop the session.
            var hata = Inpos.InposExt.EndSale(odeme);

            Gunluk.Bilgi("EndSale döndü: " + hata + " · tür: " + odeme);

            if (hata != InposExtError.Ok)
                return Denetle(yontem, hata, "");

            // Only card endings need the wait below; any other type is reported as complete as
            // soon as EndSale succeeds.
            if (odeme != PaymentType.CreditCard)
                return Tamam(yontem, "Satış tamamlandı, fiş basıldı.");

            return KartBitisiniBekle(yontem, toplamOnce);
        }

        /// <summary>
        /// Returns the operator instruction for sale states that need someone at the device, and
        /// null for states that need no action.
        /// </summary>
        private static string MudahaleMesaji(InposEcrSaleState satis)
        {
            switch (satis)
            {
                case InposEcrSaleState.OperatorRemoveOk: return "Satış cihazdan iptal ediliyor; cihazdaki iptal onayını tamamlayın.";
                case InposEcrSaleState.OperatorRemove: return "Cihazda son kalemin silinmesi onay bekliyor; cihazdan tamamlayın.";
                case InposEcrSaleState.DoubtfulBarcode: return "Cihaz kısım seçimi bekliyor; kısım seçin ya da Menü tuşuyla geçin.";
                case InposEcrSaleState.CostInit: return "Cihaz katkı payı girişi bekliyor; cihazdan tamamlayın.";
                case InposEcrSaleState.CostEditNew:
                case InposEcrSaleState.CostEditNewFocus: return "Cihazdaki satış limiti aşıldı; bu tutar için faturalı satış gerekiyor.";
                case InposEcrSaleState.InvalidSection:
                case InposEcrSaleState.InvalidSectionFocus: return "Gönderilen kısım cihazda tanımlı değil; kısım tablosunu yenileyin.";
                case InposEcrSaleState.InvalidVat:
                case InposEcrSaleState.InvalidVatFocus: return "Gönderilen KDV oranı cihazda tanımlı değil; kısım tablosunu yenileyin.";
                case InposEcrSaleState.InvalidAmount: return "Cihaz tutarı geçersiz buldu; indirim toplamı aşıyor olabilir.";
                default: return null;
            }
        }

        private Yanit KartBitisiniBekle(string yontem, InposEcrSaleTotals toplamOnce)
        {
            // The wait is at least 5 seconds, whatever FisBekleme says.
            int bekleme = Ayarlar.Sayi("FisBekleme", 45000);
            if (bekleme < 5000) bekleme = 5000;
            var bitis = DateTime.UtcNow.AddMilliseconds(bekleme);
            bool payBeginGordu = false;
            // If the card screen is never seen, a device still on the sale screen is taken as
            // unpaid only after these 8 seconds, which gives the terminal time to open the card
            // screen.
            var ekranSiniri = DateTime.UtcNow.AddMilliseconds(8000);

            while (DateTime.UtcNow < bitis)
            {
                InposEcrState ecr;
                InposEcrSaleState satis;
                // A failed state read does not end the wait; the loop sleeps and tries again until
                // the deadline.
                var hata = Inpos.InposExt.EcrSaleState(_yoklamaZamanAsimi, out ecr, out satis);
                if (hata == InposExtError.Ok)
                {
                    if (satis == InposEcrSaleState.PayBegin)
                        payBeginGordu = true;

                    // A pending card refund is checked first because it means the sale was
                    // cancelled after the card was charged.
                    if (ecr == InposEcrState.CardRefundWait)
                        return Hata(yontem, "Satış iptal edildi; cihaz kart ödemesini geri almak için kartın yeniden okutulmasını bekliyor.", InposExtError.Ok);

                    // An ended or idle register, or a Receipt sale state, means the receipt was
                    // printed.
                    if (ecr == InposEcrState.SaleEnded || ecr == InposEcrState.Idle)
                        return Tamam(yontem, "Satış tamamlandı, fiş basıldı.");

                    if (satis == InposEcrSaleState.Receipt)
                        return Tamam(yontem, "Satış tamamlandı, fiş basıldı.");

                    // States that need the operator end the wait at once with an instruction,
                    // instead of waiting for the deadline.
                    var aciklama = MudahaleMesaji(satis);
                    if (aciklama != null)
                    {
                        Gunluk.Hata("Satış cihazda bekliyor · ecr: " + ecr + " satış: " + satis);
                        return Hata(yontem, aciklama, InposExtError.Ok);
                    }

                    // Back on the sale screen with no open payment means the card step did not
                    // complete, but only after PayBegin was seen or the 8-second mark has passed.
                    bool satisEkraninda = ecr == InposEcrState.Sale
                        && (satis == InposEcrSaleState.Sale || satis == InposEcrSaleState.None);
                    if (satisEkraninda && (payBeginGordu || DateTime.UtcNow > ekranSiniri))
                    {
                        Gunluk.Hata("Satış tamamlanmadı · ecr: " + ecr + " satış: " + satis + " kart ekranı görüldü: " + payBeginGordu);
                        return Hata(yontem, "Kart ödemesi alınmadı, fiş basılmadı. Cihaz satış ekranında bekliyor.", InposExtError.Ok);
                    }
                }
                Thread.Sleep(250);
            }

            Gunluk.Hata("Kart bitişi beklenirken zaman aşımı · fiş toplamı: " + toplamOnce.totalAmount + " kalan: " + toplamOnce.amountToPay);
            // The timeout reply warns that the receipt may already be printed, because the final
            // state was never read.
            return Hata(yontem, "Kart işleminin sonucu alınamadı, cihazı kontrol edin. Fiş basılmış olabilir; SatisOzeti ile durumu sorgulayın.", InposExtError.Timeout);
        }
    }
}
