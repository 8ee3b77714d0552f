/*
 * Runs a hidden form's message loop on a dedicated background STA thread, so SDK work executes on
 * that one thread, one message at a time. Baslat starts the thread and blocks until the form has
 * loaded or the thread has died. Calistir marshals a delegate and waits for its result, while
 * Kuyrukla posts it without waiting. Dur closes the form on its own thread, which ends the loop,
 * then joins the thread and clears the fields so Baslat can start again.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace JalleLia
{
    // SDK çağrılarının hepsi tek bir STA iş parçacığında, görünmez bir formun
    // mesaj döngüsü üzerinden yürütülür.
    internal sealed class Isci
    {
        private readonly object _kilit = new object();
        /// <summary>
        /// Set by the form's Load event on success and by Dongu's finally block on failure, so
        /// Baslat's wait is released either way.
        /// </summary>
        private readonly ManualResetEvent _hazir = new ManualResetEvent(false);
        private Thread _isParcacigi;
        private Kok _kok;
        private string _dusmeNedeni;

        public ISynchronizeInvoke Hedef
        {
            get { return _kok; }
        }

        public bool Calisiyor
        {
            get
            {
                Thread parcacik = _isParcacigi;
                Kok kok = _kok;
                // Invoke and BeginInvoke need all of these: a live thread, an undisposed form and
                // a created window handle.
                return parcacik != null && parcacik.IsAlive && kok != null && !kok.IsDisposed && kok.IsHandleCreated;
            }
        }

        public void Baslat()
        {
            lock (_kilit)
            {
                if (Calisiyor)
                {
                    return;
                }

                Thread eskiParcacik = _isParcacigi;
                // A thread that is alive but not yet reported by Calisiyor is still starting up,
                // so a second thread is refused.
                if (eskiParcacik != null && eskiParcacik.IsAlive)
                {
                    throw new InvalidOperationException("SDK iş parçacığı açılıyor, bekleyin.");
                }

                _isParcacigi = null;
                _kok = null;
                _dusmeNedeni = null;
                _hazir.Reset();

                Thread parcacik = new Thread(Dongu);
                parcacik.IsBackground = true;
                parcacik.SetApartmentState(ApartmentState.STA);
                parcacik.Name = "JalleLia.Sdk";
                _isParcacigi = parcacik;
                parcacik.Start();

                // Waits up to 15 s. The second check catches the case where the event was set by a
                // failing thread rather than by Load.
                if (!_hazir.WaitOne(15000) || !Calisiyor)
                {
                    _isParcacigi = null;
                    throw new InvalidOperationException("SDK iş parçacığı açılamadı." + (_dusmeNedeni != null ? " " + _dusmeNedeni : ""));
                }
            }
        }

        private void Dongu()
        {
            try
            {
                _kok = new Kok();
                _kok.Load += delegate(object gonderen, EventArgs e) { _hazir.Set(); };
                Application.Run(_kok);
            }
            catch (Exception ex)
            {
                // Kept so that Baslat's exception can include the reason the loop ended.
                _dusmeNedeni = ex.Message;
                Gunluk.Hata("SDK iş parçacığı düştü: " + ex.Message);
            }
            finally
            {
                _hazir.Set();
            }
        }

        public object Calistir(Delegate islem, params object[] parametreler)
        {
            Kok kok = _kok;
            if (!Calisiyor || kok == null)
            {
                throw new InvalidOperationException("SDK iş parçacığı kapalı.");
            }
            // Runs the delegate on the SDK thread and returns its result. An exception thrown
            // there is rethrown to the caller.
            return kok.Invoke(islem, parametreler);
        }

        // Hedefin kuyruğuna at, dönüşü bekleme (BeginInvoke).
        public void Kuyrukla(Delegate islem, params object[] parametreler)
        {
            Kok kok = _kok;
            if (!Calisiyor || kok == null)
            {
                // When the thread is down the call is dropped without error, whereas Calistir
                // throws.
                return;
            }
            try
            {
                kok.BeginInvoke(islem, parametreler);
            }
            catch
            {
            }
        }

        public void Dur()
        {
            lock (_kilit)
            {
                Kok kok = _kok;
                Thread parcacik = _isParcacigi;
                if (kok != null && !kok.IsDisposed)
                {
                    try
                    {
                        // Close has to run on the form's own thread. Closing the form passed to
                        // Application.Run ends the loop and lets Dongu return.
                        kok.Invoke((MethodInvoker)kok.Close);
                    }
                    catch
                    {
                    }
                }

                if (parcacik != null)
                {
                    try
                    {
                        // Waits at most 5 s. The fields are cleared afterwards even if the thread
                        // has not finished.
                        parcacik.Join(5000);
                    }
                    catch
                    {
                    }
                }

                _isParcacigi = null;
                _kok = null;
            }
        }

        // Görünmez hedef pencere: simge durumunda, görev çubuğunda yok, tam saydam.
        private sealed class Kok : Form
        {
            public Kok()
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                Opacity = 0;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
            }
        }
    }
}
