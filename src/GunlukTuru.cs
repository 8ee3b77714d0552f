/*
 * Declares GunlukTuru, a four-value enum used for the program's log entries.
 */
namespace JalleLia
{
    internal enum GunlukTuru { Bilgi, Istek, Cevap, Hata }
}
