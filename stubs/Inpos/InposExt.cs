/*
 * STAND-IN for the fiscal cash register maker's SDK (assembly Inpos), which no registry serves.
 * It is not the real SDK and drives no device: one simulated register is held in memory, and every
 * answer is computed from the calls it was sent. Only the members that the bridge calls are here.
 * Timeouts, the application number, the address and the port are taken and not used.
 */
using System;
using System.Collections.Generic;

namespace Inpos
{
    public enum InposExtError { Ok = 0, ConnectionError, BusinessError, Timeout, ArgumentNull, ArgumentInvalid, InvalidData }

    public enum InposEcrState { Idle, Sale, SaleEnded, CardRefundWait }

    public enum InposEcrSaleState
    {
        None, Sale, PayBegin, Receipt, OperatorRemove, OperatorRemoveOk, DoubtfulBarcode, CostInit, CostEditNew,
        CostEditNewFocus, InvalidSection, InvalidSectionFocus, InvalidVat, InvalidVatFocus, InvalidAmount
    }

    public enum PaymentType { Cash, CreditCard, Meal, OpenAccount, Transfer }

    public enum Acquirer { }

    public enum Unit { }

    public struct InposEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong totalVat;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
        public uint itemCount;
    }

    public struct InposSaleReceipt
    {
        public uint receiptNo;
        public uint zNo;

        // Son iki değer bu taklitte tutulmaz.
        public InposSaleReceipt(uint receiptNo, uint zNo, uint ekuNo, uint tarih)
        {
            this.receiptNo = receiptNo;
            this.zNo = zNo;
        }
    }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        public uint multiplier;
        public int discountRate;
        public ulong discountAmount;
        public byte section;
        public Unit unit;
    }

    // Bellekteki tek yazarkasa. Tutarlar kuruş, miktar çarpanı 1000 = 1 birim.
    public static class InposExt
    {
        private const ulong SatisLimiti = 2000000;
        /// <summary>
        /// The terminal "reads the card" this long: the payment stays in PayBegin, then is counted.
        /// </summary>
        private const int KartOkumaSuresi = 2000;
        /// <summary>
        /// VAT rates (%) of sections 1 to 8.
        /// </summary>
        private static readonly int[] KdvOranlari = { 20, 10, 1, 0, 20, 10, 1, 0 };

        private static readonly HashSet<string> _oturumlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _etkin = "";
        private static string _sonHata = "";
        private static InposEcrState _ecr = InposEcrState.Idle;
        private static InposEcrSaleState _satis = InposEcrSaleState.None;
        private static InposEcrSaleTotals _toplam;
        private static uint _fisNo;
        private static uint _zNo;
        private static ulong _kartTutari;
        private static bool _kartFisiKapatir;
        private static DateTime _kartBitis;
        private static bool _kasiyer;

        public static InposExtError Initialize(uint uygulamaNo, string seriNo, string adres, ushort port, uint zamanAsimi)
        {
            _oturumlar.Add(seriNo);
            _etkin = seriNo;
            return InposExtError.Ok;
        }

        public static void Close()
        {
            _oturumlar.Remove(_etkin);
        }

        public static void CloseAll()
        {
            _oturumlar.Clear();
        }

        public static InposExtError SetActiveDevice(string seriNo)
        {
            _etkin = seriNo;
            return Hazirla();
        }

        public static string ErrorDetail()
        {
            return _sonHata;
        }

        public static InposExtError Login(uint zamanAsimi)
        {
            var hata = Hazirla();
            if (hata == InposExtError.Ok) _kasiyer = true;
            return hata;
        }

        public static InposExtError Logout(uint zamanAsimi)
        {
            var hata = Hazirla();
            if (hata == InposExtError.Ok) _kasiyer = false;
            return hata;
        }

        public static InposExtError BlockEcrKeys()
        {
            return Hazirla();
        }

        public static InposExtError UnblockEcrKeys()
        {
            return Hazirla();
        }

        public static InposExtError EcrState(uint zamanAsimi, out InposEcrState ecr)
        {
            InposEcrSaleState satis;
            return EcrSaleState(zamanAsimi, out ecr, out satis);
        }

        public static InposExtError EcrSaleState(uint zamanAsimi, out InposEcrState ecr, out InposEcrSaleState satis)
        {
            var hata = Hazirla();
            ecr = _ecr;
            satis = _satis;
            return hata;
        }

        public static InposExtError SaleState(uint zamanAsimi, out InposEcrSaleState satis, ref InposEcrSaleTotals toplam, ref InposSaleReceipt fis)
        {
            var hata = Hazirla();
            satis = _satis;
            if (hata != InposExtError.Ok) return hata;
            toplam = _toplam;
            fis = new InposSaleReceipt(_fisNo, _zNo, 0, 0);
            return hata;
        }

        public static InposExtError SaleLimit(uint zamanAsimi, ref ulong limit)
        {
            var hata = Hazirla();
            if (hata == InposExtError.Ok) limit = SatisLimiti;
            return hata;
        }

        public static InposExtError SectionData(uint zamanAsimi, ref InposEcrSaleItem kisim)
        {
            var hata = Hazirla();
            if (hata != InposExtError.Ok) return hata;
            if (kisim.section < 1 || kisim.section > KdvOranlari.Length)
                return Hatali(InposExtError.ArgumentInvalid, "Kısım tanımlı değil: " + kisim.section);
            kisim.name = "KISIM " + kisim.section;
            kisim.multiplier = (uint)KdvOranlari[kisim.section - 1] * 100;
            return hata;
        }

        public static InposExtError StartSale(uint zamanAsimi)
        {
            var hata = Hazirla();
            if (hata != InposExtError.Ok) return hata;
            if (_ecr == InposEcrState.Sale) return Hatali(InposExtError.InvalidData, "Açık fiş var.");
            if (!_kasiyer) return Hatali(InposExtError.InvalidData, "Kasiyer girişi yapılmamış.");
            _toplam = new InposEcrSaleTotals();
            _ecr = InposEcrState.Sale;
            _satis = InposEcrSaleState.Sale;
            return hata;
        }

        public static InposExtError AddSaleItem(uint zamanAsimi, ref InposEcrSaleItem kalem, ref InposEcrSaleTotals toplam)
        {
            var hata = AcikFis();
            if (hata != InposExtError.Ok) return hata;
            if (kalem.section < 1 || kalem.section > KdvOranlari.Length)
                return Hatali(InposExtError.ArgumentInvalid, "Kısım tanımlı değil: " + kalem.section);
            if (kalem.discountRate < 0 || kalem.discountRate > 100)
                return Hatali(InposExtError.ArgumentInvalid, "İndirim oranı geçersiz: " + kalem.discountRate);

            ulong tutar = kalem.unitPrice * kalem.multiplier / 1000;
            tutar -= tutar * (ulong)kalem.discountRate / 100;
            if (kalem.discountAmount > tutar) return Hatali(InposExtError.ArgumentInvalid, "İndirim tutarı kalemi aşıyor.");
            tutar -= kalem.discountAmount;

            // KDV fiyatın içindedir.
            ulong oran = (ulong)KdvOranlari[kalem.section - 1];
            _toplam.totalAmount += tutar;
            _toplam.totalVat += tutar * oran / (100 + oran);
            _toplam.amountToPay += tutar;
            _toplam.itemCount++;
            toplam = _toplam;
            return hata;
        }

        public static InposExtError AddPayment(PaymentType tur, ulong tutar, Acquirer banka, Acquirer banka2)
        {
            return AddPayment(tur, tutar);
        }

        public static InposExtError AddPayment(PaymentType tur, ulong tutar)
        {
            var hata = AcikFis();
            if (hata != InposExtError.Ok) return hata;
            if (tur == PaymentType.CreditCard) KartOkut(tutar, false);
            else Ode(tur, tutar);
            return hata;
        }

        // Kalanı verilen türle öder ve fişi kapatır.
        public static InposExtError EndSale(PaymentType tur)
        {
            var hata = AcikFis();
            if (hata != InposExtError.Ok) return hata;
            if (tur == PaymentType.CreditCard && _toplam.amountToPay > 0)
            {
                KartOkut(_toplam.amountToPay, true);
                return hata;
            }
            Ode(tur, _toplam.amountToPay);
            FisiKapat();
            return hata;
        }

        public static InposExtError CancelSale(uint zamanAsimi)
        {
            var hata = AcikFis();
            if (hata != InposExtError.Ok) return hata;
            _toplam = new InposEcrSaleTotals();
            _ecr = InposEcrState.Idle;
            _satis = InposEcrSaleState.None;
            return hata;
        }

        public static InposExtError XReport()
        {
            var hata = Hazirla();
            if (hata != InposExtError.Ok) return hata;
            if (_ecr == InposEcrState.Sale) return Hatali(InposExtError.InvalidData, "Satış sırasında rapor alınamaz.");
            return hata;
        }

        // Günü kapatır: Z numarası ilerler, fiş numarası sıfırlanır.
        public static InposExtError ZReport()
        {
            var hata = XReport();
            if (hata != InposExtError.Ok) return hata;
            _zNo++;
            _fisNo = 0;
            _ecr = InposEcrState.Idle;
            _satis = InposEcrSaleState.None;
            return hata;
        }

        private static InposExtError Hatali(InposExtError kod, string neden)
        {
            _sonHata = neden;
            return kod;
        }

        // Etkin seri için oturum yoksa bağlantı hatası; varsa okunmakta olan kartın süresi dolduysa sayar.
        private static InposExtError Hazirla()
        {
            if (!_oturumlar.Contains(_etkin)) return Hatali(InposExtError.ConnectionError, "Cihazla oturum açık değil: " + _etkin);
            if (_satis == InposEcrSaleState.PayBegin && DateTime.UtcNow >= _kartBitis)
            {
                Ode(PaymentType.CreditCard, _kartTutari);
                _satis = InposEcrSaleState.Sale;
                if (_kartFisiKapatir) FisiKapat();
            }
            return InposExtError.Ok;
        }

        private static InposExtError AcikFis()
        {
            var hata = Hazirla();
            if (hata == InposExtError.Ok && _ecr != InposEcrState.Sale) return Hatali(InposExtError.InvalidData, "Açık fiş yok.");
            return hata;
        }

        private static void KartOkut(ulong tutar, bool fisiKapatir)
        {
            _kartTutari = tutar;
            _kartFisiKapatir = fisiKapatir;
            _kartBitis = DateTime.UtcNow.AddMilliseconds(KartOkumaSuresi);
            _satis = InposEcrSaleState.PayBegin;
        }

        private static void Ode(PaymentType tur, ulong tutar)
        {
            // Yemek, açık hesap ve havale ödemeleri nakit ya da kart toplamına girmez.
            if (tur == PaymentType.CreditCard) _toplam.creditCardPaymentAmount += tutar;
            else if (tur == PaymentType.Cash) _toplam.cashPaymentAmount += tutar;
            _toplam.amountToPay -= Math.Min(tutar, _toplam.amountToPay);
        }

        private static void FisiKapat()
        {
            _fisNo++;
            _ecr = InposEcrState.SaleEnded;
            _satis = InposEcrSaleState.Receipt;
        }
    }
}
