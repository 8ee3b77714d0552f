/*
 * Starts the core, blocks until shutdown is signalled, then stops it, logging any unhandled error
 * meanwhile.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace JalleLia
{
    static class Program
    {
        /// <summary>
        /// Starts unsignalled, so Main waits on it until it is set.
        /// </summary>
        private static readonly ManualResetEvent _kapanis = new ManualResetEvent(false);

        [STAThread]
        static int Main()
        {
            // Handlers are attached before the core starts, so its failures are logged.
            AppDomain.CurrentDomain.UnhandledException += Dusus;
            Application.ThreadException += ArayuzDususu;
            // Ctrl+C does not kill the process; it signals the shutdown so Main stops the core.
            Console.CancelKeyPress += delegate(object gonderen, ConsoleCancelEventArgs e) { e.Cancel = true; _kapanis.Set(); };

            var cekirdek = new Cekirdek();
            // A start failure is logged and yields exit code 1.
            try { cekirdek.Baslat(); }
            catch (Exception e) { Gunluk.Hata("Köprü açılamadı: " + e.Message); return 1; }

            _kapanis.WaitOne();
            cekirdek.Dur();
            return 0;
        }

        private static void Dusus(object gonderen, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            // ExceptionObject need not be an Exception; String.Concat turns it into text.
            Gunluk.Hata("YAKALANMAYAN İSTİSNA" + (e.IsTerminating ? " (süreç kapanıyor)" : "") + ": " +
                        (ex != null ? ex.ToString() : String.Concat(e.ExceptionObject)));
        }

        private static void ArayuzDususu(object gonderen, ThreadExceptionEventArgs e)
        {
            Gunluk.Hata("ARAYÜZ İSTİSNASI: " + e.Exception);
        }
    }
}
