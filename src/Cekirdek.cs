/*
 * Starts the SDK thread, then builds a Kopru bound to that thread's invoke target and starts its
 * listening. A timer then periodically queues a Yokla call onto that thread. Dur undoes this in
 * reverse order: it stops the timer first so no new polls are queued, ends listening, runs Kes
 * synchronously on the SDK thread, and finally stops the thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace JalleLia
{
    // Köprü çekirdeği: SDK iş parçacığını ve köprüyü başlatır, yoklama
    // zamanlayıcısını kurar ve kapanışta hepsini sırayla durdurur.
    internal sealed class Cekirdek
    {
        private readonly Isci _isci = new Isci();
        private Kopru _kopru;
        private System.Threading.Timer _yoklama;

        // Köprü bağlıysa ve meşgul değilse bir Yokla çağrısı SDK iş parçacığının
        // kuyruğuna atılır; dönüşü beklenmez, böylece zamanlayıcı askıda kalmaz.
        private void Yokla(object durum)
        {
            try
            {
                // Skipping while Bagli is false or Mesgul is true keeps polls from piling up
                // behind other queued SDK work.
                if (_kopru == null || !_kopru.Bagli || _kopru.Mesgul) return;
                _isci.Kuyrukla(new Func<bool>(_kopru.Yokla));
            }
            catch (Exception ex)
            {
                Gunluk.Hata("Yoklama kuyruklanamadı: " + ex.Message);
            }
        }

        public void Baslat()
        {
            _isci.Baslat();
            _kopru = new Kopru(_isci.Hedef);
            _kopru.DinlemeyeBasla();
            // Yoklama aralığı (ms), asgari 5 sn.
            int araligi = Ayarlar.Sayi("YoklamaAraligi", 15000);
            // A setting of 2000 is raised to 5000 ms. The first tick also waits one full period.
            if (araligi < 5000) araligi = 5000;
            _yoklama = new System.Threading.Timer(Yokla, null, araligi, araligi);
        }

        // Yoklamayı susturur, dinlemeyi bitirir, bağlantıyı SDK iş parçacığında
        // keser ve iş parçacığını durdurur.
        public void Dur()
        {
            if (_yoklama != null) { _yoklama.Dispose(); _yoklama = null; }
            if (_kopru != null)
            {
                _kopru.DinlemeyiBitir();
                try
                {
                    _isci.Calistir(new MethodInvoker(_kopru.Kes));
                }
                catch
                {
                }
            }
            _isci.Dur();
        }
    }
}
