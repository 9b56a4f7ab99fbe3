/*
 * Exercises the vault. Proteger moves only .aut and .psf files into PastaCofre, and Listar returns
 * the items ordered by original name. Liberar gives the content back under PastaTemporaria only
 * for the matching key and PC ID, and LimparTemporarios removes what it wrote. Each instance gets
 * its own GUID source folder and a new random key. Imutavel needs chattr and a filesystem that
 * supports the immutable flag.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NtslGuardOffline.Testes
{
    public class TestesCofre : Ambiente
    {
        private readonly string origem = Path.Combine(Path.GetTempPath(), "ntsl-origem-" + System.Guid.NewGuid().ToString("N"));
        private readonly byte[] chave = NovaChave();
        /// <summary>
        /// The PC ID of this machine, the same one the program computes.
        /// </summary>
        private readonly string pcid = Program.PcId();

        [Fact]
        public void ProtegerMoveAutEPsfERecusaOutraExtensao()
        {
            string destino, erro;
            foreach (string nome in new[] { "a.aut", "b.psf" })
            {
                string arquivo = Criar(origem, nome, "conteudo " + nome);
                Assert.True(Cofre.Proteger(arquivo, chave, pcid, out destino, out erro), erro);
                Assert.False(File.Exists(arquivo));
                Assert.StartsWith(Cofre.PastaCofre, destino);
            }
            string txt = Criar(origem, "c.txt", "x");
            Assert.False(Cofre.Proteger(txt, chave, pcid, out destino, out erro));
            Assert.Equal("Extensao nao protegida.", erro);
            Assert.True(File.Exists(txt));

            // A new file at a path already protected that can't be deleted keeps the earlier vault file.
            string travado = Criar(origem, "a.aut", "versao nova");
            // The flag is always removed in the finally block, so the file stays deletable even
            // when the assertion fails.
            Imutavel("+i", travado);
            try { Assert.False(Cofre.Proteger(travado, chave, pcid, out destino, out erro)); }
            finally { Imutavel("-i", travado); }
            Assert.Equal("Nao foi possivel remover o arquivo original (pode estar em uso).", erro);
            // Releasing the earlier vault item still gives "conteudo a.aut", which shows the
            // failed second Proteger left that vault file untouched.
            CofreItem item = Cofre.Listar().Find(i => i.NomeOriginal == "a.aut");
            Assert.True(Cofre.Liberar(item, chave, pcid, out destino, out erro), erro);
            Assert.Equal("conteudo a.aut", File.ReadAllText(destino));
        }

        /// <summary>
        /// chattr +i stands in for a file in use: not even root can delete it.
        /// </summary>
        private static void Imutavel(string modo, string arquivo)
        {
            Process p = Process.Start("chattr", modo + " \"" + arquivo + "\"");
            p.WaitForExit();
            // A non-zero exit means the flag was not set, so the test stops here instead of
            // passing for the wrong reason.
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void ProtegerNovosMoveSoAutEPsfDaPastaDeTeste()
        {
            // The .aut file sits in a subfolder, so the count of 1 shows that subfolders are
            // scanned and that b.txt is skipped.
            string aut = Criar(origem, Path.Combine("sub", "a.aut"), "a");
            string txt = Criar(origem, "b.txt", "b");
            // Points ProtegerNovos at this folder; the Ambiente constructor clears the variable
            // before the next test.
            System.Environment.SetEnvironmentVariable("NTSL_COFRE_TESTE", origem);
            List<string> erros;
            Assert.Equal(1, Cofre.ProtegerNovos(chave, pcid, out erros));
            Assert.Empty(erros);
            Assert.False(File.Exists(aut));
            Assert.True(File.Exists(txt));
        }

        [Fact]
        public void ListarLiberarRecusarELimpar()
        {
            string destino, erro;
            Cofre.Proteger(Criar(origem, "z.psf", "zzz"), chave, pcid, out destino, out erro);
            Cofre.Proteger(Criar(origem, "a.aut", "conteudo original"), chave, pcid, out destino, out erro);
            List<CofreItem> itens = Cofre.Listar();
            // z.psf is protected first but listed second, because Listar sorts by original name.
            Assert.Equal(new[] { "a.aut", "z.psf" }, itens.ConvertAll(i => i.NomeOriginal).ToArray());

            Assert.True(Cofre.Liberar(itens[0], chave, pcid, out destino, out erro), erro);
            Assert.Equal("conteudo original", File.ReadAllText(destino));
            Assert.StartsWith(Cofre.PastaTemporaria, destino);
            // Kept so that the final LimparTemporarios step can be checked against this released
            // copy.
            string liberado = destino;

            const string recusa = "Este arquivo pertence a outro PC ou a chave nao confere.";
            // A wrong PC ID, a wrong key and a tampered file must all give the same message, so
            // the three cases cannot be told apart.
            Assert.False(Cofre.Liberar(itens[0], chave, "OUTROPC", out destino, out erro));
            Assert.Equal(recusa, erro);
            Assert.False(Cofre.Liberar(itens[0], NovaChave(), pcid, out destino, out erro));
            Assert.Equal(recusa, erro);
            byte[] dados = File.ReadAllBytes(itens[0].Caminho);
            // Flips one bit 40 bytes before the end of the vault file; the file must be at least
            // 40 bytes long.
            dados[dados.Length - 40] ^= 1;
            File.WriteAllBytes(itens[0].Caminho, dados);
            Assert.False(Cofre.Liberar(itens[0], chave, pcid, out destino, out erro));
            Assert.Equal(recusa, erro);

            Cofre.LimparTemporarios();
            Assert.False(File.Exists(liberado));
        }
    }
}
