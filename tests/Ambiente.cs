using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NtslGuardOffline.Testes
{
    /// <summary>
    /// What the tests share: a fresh HOME given by the test command, one local licence address
    /// (the stand-in listens there only while a test starts it), and the program's folders.
    /// </summary>
    public abstract class Ambiente
    {
        /// <summary>
        /// Folder holding the test assembly and the program's executables; Mono starts them from
        /// here and Rodar reads their output files from here.
        /// </summary>
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static field initializers run before the static constructor body, so Porta is already
        /// set when it is used in the URL below.
        /// </summary>
        public static readonly int Porta = PortaLivre();

        static Ambiente()
        {
            // The instance constructor deletes folders under the user's profile and application
            // data and a registry key, so the run is refused unless HOME is a throwaway folder
            // under the temp path.
            if (!Environment.GetEnvironmentVariable("HOME").StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Rode os testes com um HOME novo em " + Path.GetTempPath());
            Environment.SetEnvironmentVariable("NTSL_URL_LICENCA", "http://127.0.0.1:" + Porta + "/");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this wipe runs before every test;
        /// NTSL_COFRE_TESTE is cleared so a folder set by an earlier test is not scanned again.
        /// </summary>
        protected Ambiente()
        {
            Environment.SetEnvironmentVariable("NTSL_COFRE_TESTE", null);
            foreach (string pasta in new[] { Armazenamento.PastaDados, Cofre.PastaTemporaria, Plataforma, NtslDesktop })
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            // The false argument makes a missing key a no-op instead of an exception.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelriTra\NTSLGuard2", false);
        }

        public static string Plataforma
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nelogica"); }
        }

        public static string NtslDesktop
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", "NTSL"); }
        }

        private static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        public static string Criar(string pasta, string nome, string conteudo)
        {
            string caminho = Path.Combine(pasta, nome);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, conteudo);
            return caminho;
        }

        public static byte[] NovaChave()
        {
            byte[] chave = new byte[32];
            // Each call gives a different 32-byte key, which the tests use to build a wrong-key
            // case.
            new Random().NextBytes(chave);
            return chave;
        }

        /// <summary>
        /// The state a validation would have left: estado.txt and the saved vault key.
        /// </summary>
        public static void AtrasDaLicenca(long idadeSegundos, byte[] chave)
        {
            Directory.CreateDirectory(Armazenamento.PastaDados);
            // last_check is set idadeSegundos before Program.Agora(), so 60 gives a check 60
            // seconds old, and 25 * 3600 gives one 25 hours old.
            File.WriteAllText(Armazenamento.ArquivoEstado, "last_check=" + (Program.Agora() - idadeSegundos)
                + "\nlast_active=1\ncofre_auto=1\n");
            ChaveCofre.Salvar(Convert.ToBase64String(chave));
        }

        public static Process Mono(string exe, string args)
        {
            // The executable path is quoted so that a Pasta containing spaces still reaches mono
            // as one argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Pasta, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            return Process.Start(psi);
        }

        /// <summary>
        /// Starts the licence server stand-in on Porta; it is stopped when disposed.
        /// </summary>
        public static IDisposable Servidor()
        {
            Process p = Mono("LicencaStub.exe", Porta.ToString());
            p.StandardOutput.ReadLine();
            return new Parar(p);
        }

        private class Parar : IDisposable
        {
            private readonly Process p;
            public Parar(Process p) { this.p = p; }
            /// <summary>
            /// Waiting for the exit after Kill makes sure the process has ended before the next
            /// test starts.
            /// </summary>
            public void Dispose() { p.Kill(); p.WaitForExit(); }
        }

        /// <summary>
        /// Shows the window on its own thread, runs usar there and closes it; a failure is thrown
        /// again here.
        /// </summary>
        public static void NaJanela(Func<Form> criar, Action<Form> usar)
        {
            Exception falha = null;
            // The form is created, shown, used and closed on this one thread, and the thread is
            // set to STA before it starts. An exception is stored here rather than left unhandled,
            // because an unhandled exception on this thread would end the test process instead of
            // failing the test.
            Thread t = new Thread(delegate()
            {
                try
                {
                    using (Form f = criar())
                    {
                        f.Show();
                        try { usar(f); }
                        finally { f.Close(); }
                    }
                }
                catch (Exception ex) { falha = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // The message is copied and the original exception becomes the InnerException, so its
            // stack trace is kept.
            if (falha != null) throw new Exception(falha.Message, falha);
        }

        /// <summary>
        /// Pumps the window's messages until condicao holds or 30 s pass.
        /// </summary>
        public static bool Esperar(Func<bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(30);
            // Must be called from inside usar, because DoEvents only pumps messages for the
            // calling thread; it checks roughly every 20 ms.
            while (!condicao())
            {
                if (DateTime.Now > limite) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static T Campo<T>(object dono, string nome)
        {
            // Only private instance fields declared on the form's own type are found; a wrong name
            // makes GetField return null and GetValue throw.
            return (T)dono.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dono);
        }
    }
}
