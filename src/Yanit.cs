/*
 * Plain data classes with public fields and no behaviour. Sonuc supplies the Status flag and
 * Message shared by its two derived types, which add a list or a set of integer and name fields.
 * Yanit stands apart with a code, two strings and an untyped result.
 */
using System.Collections.Generic;

namespace JalleLia
{
    internal sealed class Yanit
    {
        public int inposError;
        public string errorMessage;
        public string methodName;
        public object actionResult;
    }

    internal class Sonuc
    {
        public bool Status;
        public string Message;
    }

    internal sealed class KisimSonuc : Sonuc
    {
        public List<object> Sections;
    }

    internal sealed class OzetSonuc : Sonuc
    {
        public int EcrDurum;
        public string EcrDurumAd;
        public int SatisDurum;
        public string SatisDurumAd;
        public long Toplam;
        public long Kdv;
        public long Kalan;
        public long NakitOdenen;
        public long KartOdenen;
        public long Kalem;
        public long FisNo;
        public long ZNo;
    }
}
