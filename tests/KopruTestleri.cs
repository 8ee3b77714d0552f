/*
 * Each test starts the core as Program does and sends real HTTP requests with JSON bodies to it on
 * loopback, so every job runs through Kopru, Isci and the Inpos stand-in as the program joins them.
 * The stand-in is one register for the whole process, so the tests run one at a time.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Inpos;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalleLia
{
    /// <summary>
    /// The constructor and Dispose bracket every test, so each one starts with the core running and
    /// device AB123 connected. The tests differ only in what they send.
    /// </summary>
    public sealed class KopruTestleri : IDisposable
    {
        private readonly Cekirdek _cekirdek = new Cekirdek();

        public KopruTestleri()
        {
            _cekirdek.Baslat();
            Tamam(Gonder("Baglanti", ",\"SerialNumber\":\"AB123\""));
            // Başka testten açık kalan fiş olmasın.
            Gonder("SatisIptal");
        }

        public void Dispose()
        {
            _cekirdek.Dur();
        }

        /// <summary>
        /// UploadString sends the body as a POST to the fixed loopback port and parses the reply as
        /// JSON. An HTTP error status or a refused connection surfaces as a WebException, which the
        /// shutdown test relies on.
        /// </summary>
        private static JObject Istek(string govde)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return JObject.Parse(web.UploadString("http://127.0.0.1:1453/", govde));
        }

        /// <summary>
        /// The body is built by string concatenation, so alanlar must begin with a comma and be
        /// valid JSON members, for example ",\"Section\":2".
        /// </summary>
        private static JObject Gonder(string yontem, string alanlar = "")
        {
            return Istek("{\"ApiKey\":\"" + Kopru.ApiKey + "\",\"MethodName\":\"" + yontem + "\"" + alanlar + "}");
        }

        /// <summary>
        /// A reply counts as success only when inposError is 0 and actionResult.Status is true. On
        /// failure the whole reply becomes the assertion message.
        /// </summary>
        private static string Tamam(JObject yanit)
        {
            Assert.True((int)yanit["inposError"] == 0 && (bool)yanit["actionResult"]["Status"], yanit.ToString());
            return (string)yanit["actionResult"]["Message"];
        }

        /// <summary>
        /// errorMessage is matched by substring, so a test can check for a word such as "Kasiyer"
        /// rather than the full sentence.
        /// </summary>
        private static void Reddedildi(JObject yanit, InposExtError kod, string mesaj)
        {
            Assert.Equal((int)kod, (int)yanit["inposError"]);
            Assert.Contains(mesaj, (string)yanit["errorMessage"]);
            Assert.False((bool)yanit["actionResult"]["Status"]);
        }

        [Fact]
        public void Baglanti_seriyle_baglanir_ve_satis_limitini_bildirir()
        {
            var mesaj = Tamam(Gonder("Baglanti", ",\"SerialNumber\":\"CD456\",\"UygulamaNo\":2"));
            Assert.Equal("Bağlı. Satış limiti: " + 20000m.ToString("N2") + " TL Etkin Cihaz: CD456", mesaj);
            Assert.StartsWith("Yazarkasa durumu: ", Tamam(Gonder("YazarkasaDurumu")));
        }

        [Fact]
        public void Kasiyer_cikinca_fis_acilmaz_girince_acilir()
        {
            // The setup only connects and never logs a cashier in, yet later tests open receipts;
            // the expectations here show that logout blocks StartSale and login restores it.
            Assert.Equal("Kasiyer çıkışı yapıldı.", Tamam(Gonder("KasiyerCikis")));
            Reddedildi(Gonder("SatisaBasla"), InposExtError.InvalidData, "Kasiyer");
            Assert.Equal("Kasiyer girişi yapıldı.", Tamam(Gonder("KasiyerGiris")));
            Tamam(Gonder("SatisaBasla"));
        }

        [Fact]
        public void Durumlar_yazarkasayi_ve_satisi_bildirir()
        {
            Tamam(Gonder("SatisaBasla"));
            // "1 (Sale)" is the enum's numeric value followed by its name. InposEcrState.Sale and
            // InposEcrSaleState.Sale are both 1.
            Assert.Equal("Yazarkasa durumu: 1 (Sale)", Tamam(Gonder("YazarkasaDurumu")));
            Assert.Equal("1 (Sale)", Tamam(Gonder("SatisDurumu")));
        }

        [Fact]
        public void Kisim_sekiz_kismi_kdv_oranlariyla_verir()
        {
            var kisimlar = (JArray)Gonder("Kisim")["actionResult"]["Sections"];
            Assert.Equal(8, kisimlar.Count);
            Assert.Equal(8, (int)kisimlar[7]["SectionId"]);
            Assert.Equal(10.0, (double)kisimlar[1]["VatRate"]);
            Assert.Equal("KISIM 2", (string)kisimlar[1]["Name"]);
        }

        [Fact]
        public void Tuslar_kilitlenir_ve_acilir()
        {
            Assert.Equal("Tuşlar kilitlendi.", Tamam(Gonder("TuslariKilitle")));
            // The bridge is expected to accept both the Turkish command name and the SDK's own
            // method name.
            Assert.Equal("Tuşlar açıldı.", Tamam(Gonder("UnblockEcrKeys")));
        }

        [Fact]
        public void Raporlar_x_alinir_z_gunu_kapatir()
        {
            var once = Gonder("SatisOzeti")["actionResult"];
            Assert.Equal("X raporu alındı.", Tamam(Gonder("XRaporu")));
            Assert.Equal("Z raporu alındı, gün kapatıldı.", Tamam(Gonder("ZRaporu")));
            var sonra = Gonder("SatisOzeti")["actionResult"];
            Assert.Equal((long)once["ZNo"] + 1, (long)sonra["ZNo"]);
            Assert.Equal(0, (long)sonra["FisNo"]);
        }

        [Fact]
        public void Nakit_satis_ozette_toplam_odeme_ve_fis_no_verir()
        {
            var fisNo = (long)Gonder("SatisOzeti")["actionResult"]["FisNo"];
            Tamam(Gonder("SatisaBasla"));
            Tamam(Gonder("AddSale", ",\"ItemName\":\"Ekmek\",\"UnitPrice\":1250,\"Multiplier\":2000,\"Section\":2"));
            Assert.Equal("Satış kalem(ler)i eklendi. Toplam: 2900 KDV: 293 Tahsilat Tutarı: 2900 Kalem: 2",
                Tamam(Gonder("AddSale", ",\"ItemName\":\"Su\",\"UnitPrice\":500,\"DiscountAmount\":100")));
            // Amounts are sent in lira; the summary below only balances if 10 TL reaches the
            // register as 1000 kuruş.
            Assert.Equal("Ödeme eklendi. Alınan: " + 10m.ToString("N2") + " TL",
                Tamam(Gonder("OdemeEkle", ",\"PaymentType\":\"Cash\",\"PaymentAmount\":10")));
            Assert.Equal("Ödeme eklendi. Alınan: " + 5m.ToString("N2") + " TL",
                Tamam(Gonder("OdemeEkle", ",\"PaymentType\":\"Meal\",\"PaymentAmount\":5")));
            // EndSale pays the rest in cash: 2900 − 1000 − 500 leaves 1400. The meal payment
            // reduces the amount to pay but enters neither the cash nor the card total.
            Assert.Equal("Satış tamamlandı, fiş basıldı.", Tamam(Gonder("SatisBitir", ",\"PaymentType\":\"Cash\"")));

            var ozet = Gonder("SatisOzeti")["actionResult"];
            Assert.Equal("SaleEnded", (string)ozet["EcrDurumAd"]);
            Assert.Equal("Receipt", (string)ozet["SatisDurumAd"]);
            Assert.Equal(2900, (long)ozet["Toplam"]);
            Assert.Equal(293, (long)ozet["Kdv"]);
            Assert.Equal(0, (long)ozet["Kalan"]);
            // 2400 is the 1000 paid in cash earlier plus the 1400 paid by EndSale.
            Assert.Equal(2400, (long)ozet["NakitOdenen"]);
            Assert.Equal(0, (long)ozet["KartOdenen"]);
            Assert.Equal(2, (long)ozet["Kalem"]);
            Assert.Equal(fisNo + 1, (long)ozet["FisNo"]);
        }

        [Fact]
        public void Kartli_satis_kart_beklemelerinden_gecer()
        {
            Tamam(Gonder("SatisaBasla"));
            Tamam(Gonder("AddSale", ",\"UnitPrice\":1000"));
            Assert.Equal("Ödeme alındı, kalan bekleniyor. Alınan: " + 4m.ToString("N2") + " TL",
                Tamam(Gonder("OdemeEkle", ",\"PaymentType\":\"CreditCard\",\"PaymentAmount\":4,\"AcquirerId\":3")));
            // EndSale by card also goes through PayBegin. The 1000 card total below shows that the
            // 400 and the remaining 600 were both counted and the receipt closed.
            Assert.Equal("Satış tamamlandı, fiş basıldı.", Tamam(Gonder("SatisBitir", ",\"PaymentType\":\"CreditCard\"")));

            var ozet = Gonder("SatisOzeti")["actionResult"];
            Assert.Equal(1000, (long)ozet["KartOdenen"]);
            Assert.Equal(0, (long)ozet["NakitOdenen"]);
            Assert.Equal("Receipt", (string)ozet["SatisDurumAd"]);
        }

        [Fact]
        public void Satis_iptal_fisi_dusurur()
        {
            Tamam(Gonder("SatisaBasla"));
            Tamam(Gonder("AddSale", ",\"UnitPrice\":1000"));
            Assert.Equal("Satış iptal edildi.", Tamam(Gonder("SatisIptal")));
            Assert.Equal("0 (None)", Tamam(Gonder("SatisDurumu")));
            Assert.Equal(0, (long)Gonder("SatisOzeti")["actionResult"]["Toplam"]);
        }

        [Fact]
        public void Kapaninca_port_cevap_vermez_ve_cihaz_oturumu_kapanir()
        {
            _cekirdek.Dur();
            Assert.Throws<WebException>(() => Gonder("YazarkasaDurumu"));
            InposEcrState ecr;
            Assert.Equal(InposExtError.ConnectionError, InposExt.EcrState(1000, out ecr));
        }

        [Fact]
        public void Yanlis_anahtar_bilinmeyen_komut_ve_bozuk_govde_reddedilir()
        {
            // A body that is not JSON is rejected with the same ApiKey error. The reply uses "?"
            // as the method name because none could be read.
            Reddedildi(Istek("{\"ApiKey\":\"yanlis\",\"MethodName\":\"YazarkasaDurumu\"}"), InposExtError.ArgumentInvalid, "ApiKey geçersiz");
            Reddedildi(Gonder("Yok"), InposExtError.ArgumentInvalid, "Bilinmeyen komut");
            var bozuk = Istek("bu json değil");
            Reddedildi(bozuk, InposExtError.ArgumentInvalid, "ApiKey geçersiz");
            Assert.Equal("?", (string)bozuk["methodName"]);
        }

        [Fact]
        public void Eksik_seri_ve_sifir_tutar_cihaza_gitmeden_reddedilir()
        {
            Reddedildi(Gonder("Baglanti"), InposExtError.ArgumentNull, "Seri numarası yok");
            Tamam(Gonder("SatisaBasla"));
            Reddedildi(Gonder("OdemeEkle", ",\"PaymentType\":\"Cash\",\"PaymentAmount\":0"), InposExtError.ArgumentInvalid, "Tutar sıfır olamaz");
        }

        [Fact]
        public void Dusen_oturumu_tekrarlanabilir_komut_kurar_satisa_basla_tekrarlanmaz()
        {
            var satis = Tamam(Gonder("SatisDurumu"));
            InposExt.Close();
            // InposExt.Close drops the active session, yet the status request still succeeds, so
            // the bridge is expected to reopen the session and retry.
            Assert.StartsWith("Yazarkasa durumu: ", Tamam(Gonder("YazarkasaDurumu")));

            InposExt.Close();
            Reddedildi(Gonder("SatisaBasla"), InposExtError.ConnectionError, "ConnectionError");
            InposEcrState ecr;
            Assert.Equal(InposExtError.ConnectionError, InposExt.EcrState(1000, out ecr));
            // Oturum yeniden kurulur; fiş hiç açılmamıştır.
            Assert.Equal(satis, Tamam(Gonder("SatisDurumu")));
        }

        [Fact]
        public void Yoklama_dusen_oturumu_kendisi_kurar()
        {
            InposExt.Close();
            InposEcrState ecr;
            var hata = InposExtError.ConnectionError;
            // YoklamaAraligi 5 sn; ilk yoklama açılıştan 5 sn sonra.
            for (int i = 0; i < 40 && hata != InposExtError.Ok; i++)
            {
                // Forty checks 250 ms apart allow up to 10 s, twice the 5 s polling interval, for
                // the bridge to reopen the session by itself.
                Thread.Sleep(250);
                hata = InposExt.EcrState(1000, out ecr);
            }
            Assert.Equal(InposExtError.Ok, hata);
        }

        [Fact]
        public async Task Kart_odemesi_surerken_istek_bekler_ya_da_mesgul_mesaji_alir()
        {
            Tamam(Gonder("SatisaBasla"));
            Tamam(Gonder("AddSale", ",\"UnitPrice\":1000"));
            var kart = Task.Run(() => Gonder("OdemeEkle", ",\"PaymentType\":\"CreditCard\",\"PaymentAmount\":4"));
            Thread.Sleep(100);
            // KuyrukBekleme 1,5 sn; kart okuma 2 sn sürer.
            Reddedildi(Gonder("SatisDurumu"), (InposExtError)(-1), "Yazarkasa ödeme işlemini sürdürüyor");
            Assert.Equal("1 (Sale)", Tamam(Gonder("SatisDurumu")));
            Tamam(await kart);
        }
    }

    public sealed class AyarlarTestleri
    {
        [Fact]
        public void Eksik_ya_da_okunamayan_ayar_varsayilana_duser()
        {
            Assert.Equal("v", Ayarlar.Oku("BoyleBirAyarYok", "v"));
            Assert.Equal(7, Ayarlar.Sayi("BoyleBirAyarYok", 7));
            // App.config'te "üç" yazılı.
            Assert.Equal(3, Ayarlar.Sayi("KurulumDeneme", 3));
            // An unreadable number falls back to the default, 3. KuyrukBekleme must read 1500 from
            // the config, because the card test's timing depends on it.
            Assert.Equal(1500, Ayarlar.Sayi("KuyrukBekleme", 0));
        }
    }
}
