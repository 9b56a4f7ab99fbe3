/*
 * Drives the program's two forms through NaJanela and reads their private fields lblStatus, saida
 * and lista by reflection, so renaming those fields breaks these tests. The tests cover how the
 * vault window orders its list, how the main window shows the server's refusal, and that it stays
 * inactive offline without a recent validation. The last test checks the protection loop, which
 * deletes sources that sit beside a compiled file and moves new .aut files into the vault.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace NtslGuardOffline.Testes
{
    public class TestesJanelas : Ambiente
    {
        /// <summary>
        /// Exact status expected when nothing listens on Porta, which is the case whenever no test
        /// has started Servidor.
        /// </summary>
        private const string SemConexao = "Sem conexao com o servidor de licencas. Conecte-se para validar.";

        private static string Status(Form j) { return Campo<Label>(j, "lblStatus").Text; }
        private static string Log(Form j) { return Campo<TextBox>(j, "saida").Text; }

        [Fact]
        public void JanelaCofreListaOsArquivosPorNome()
        {
            byte[] chave = NovaChave();
            string pasta = Path.Combine(Path.GetTempPath(), "ntsl-janela-cofre");
            string destino, erro;
            // b.psf is protected first, yet the window must show a.aut first, so the list follows
            // name order.
            foreach (string nome in new[] { "b.psf", "a.aut" })
                Cofre.Proteger(Criar(pasta, nome, "1"), chave, "PC", out destino, out erro);
            NaJanela(() => new JanelaCofre(chave, "PC"), j =>
            {
                ListBox lista = Campo<ListBox>(j, "lista");
                Assert.Equal(2, lista.Items.Count);
                Assert.Equal("a.aut", ((CofreItem)lista.Items[0]).NomeOriginal);
                Assert.Equal("b.psf", ((CofreItem)lista.Items[1]).NomeOriginal);
            });
        }

        [Fact]
        public void JanelaMostraARecusaDoServidor()
        {
            using (Servidor())
                NaJanela(() => new Janela(), j =>
                {
                    Assert.True(Esperar(() => Log(j).Contains("Licenca inativa (")), Log(j));
                    Assert.Contains(Program.PcId(), Status(j));
                });
            // Read after the window has closed; the refusal must have been saved as last_active=0.
            Assert.Contains("last_active=0", File.ReadAllText(Armazenamento.ArquivoEstado));
        }

        [Fact]
        public void SemConexaoESemValidacaoRecenteNaoProtege()
        {
            string strategy = Path.Combine(Plataforma, "Profit", "Profile", "Strategy");
            string src = Criar(strategy, "v.src", "1");
            Criar(strategy, "v.stg", "1");
            // No earlier validation, then one active validation 25 h old.
            foreach (long idade in new long[] { -1, 25 * 3600 })
            {
                if (idade >= 0) AtrasDaLicenca(idade, NovaChave());
                NaJanela(() => new Janela(), j =>
                {
                    Assert.True(Esperar(() => Status(j) == SemConexao), Status(j));
                    Assert.DoesNotContain("Protecao iniciada", Log(j));
                });
                Assert.True(File.Exists(src));
            }
        }

        [Fact]
        public void ProtecaoApagaFontesAoLadoDoCompiladoEGuardaNovosAut()
        {
            string perfil = Path.Combine(Plataforma, "Profit", "Profile");
            string strategy = Path.Combine(perfil, "Strategy");
            string sent = Path.Combine(perfil, "Sent");
            Directory.CreateDirectory(strategy);
            Directory.CreateDirectory(sent);
            Directory.CreateDirectory(NtslDesktop);
            // An active validation 60 seconds old, with cofre_auto=1, lets protection start even
            // though no server is running.
            AtrasDaLicenca(60, NovaChave());
            NaJanela(() => new Janela(), j =>
            {
                Assert.True(Esperar(() => Log(j).Contains("Protecao iniciada")), Log(j));
                Criar(strategy, "x.stg", "1");
                // x.src and x.src.bak sit beside x.stg, and s.src.sent beside s.stg.sent; y.src
                // has no y.stg next to it, so it must stay.
                string[] fontes = { Criar(strategy, "x.src", "1"), Criar(strategy, "x.src.bak", "1"), Criar(sent, "s.src.sent", "1") };
                string solta = Criar(strategy, "y.src", "1");
                Criar(sent, "s.stg.sent", "1");
                string aut = Criar(Path.GetTempPath(), "n.aut", "1");
                // Created elsewhere and then moved, so the .aut appears in the desktop folder in
                // one step with its content already written.
                File.Move(aut, Path.Combine(NtslDesktop, "n.aut"));

                // The log is shown if the 30 s wait runs out.
                Assert.True(Esperar(() => !File.Exists(fontes[0]) && !File.Exists(fontes[1]) && !File.Exists(fontes[2])
                    && Cofre.Listar().Count == 1), Log(j));
                Assert.True(File.Exists(solta));
                Assert.Equal("n.aut", Cofre.Listar()[0].NomeOriginal);
            });
        }
    }
}
