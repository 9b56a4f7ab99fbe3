using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NtslGuardOffline.Testes
{
    public class TestesCofre : Ambiente
    {
        private readonly string origem = Path.Combine(Path.GetTempPath(), "ntsl-origem-" + System.Guid.NewGuid().ToString("N"));
        private readonly byte[] chave = NovaChave();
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
        }

        [Fact]
        public void ProtegerNovosMoveSoAutEPsfDaPastaDeTeste()
        {
            string aut = Criar(origem, Path.Combine("sub", "a.aut"), "a");
            string txt = Criar(origem, "b.txt", "b");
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
            Assert.Equal(new[] { "a.aut", "z.psf" }, itens.ConvertAll(i => i.NomeOriginal).ToArray());

            Assert.True(Cofre.Liberar(itens[0], chave, pcid, out destino, out erro), erro);
            Assert.Equal("conteudo original", File.ReadAllText(destino));
            Assert.StartsWith(Cofre.PastaTemporaria, destino);
            string liberado = destino;

            const string recusa = "Este arquivo pertence a outro PC ou a chave nao confere.";
            Assert.False(Cofre.Liberar(itens[0], chave, "OUTROPC", out destino, out erro));
            Assert.Equal(recusa, erro);
            Assert.False(Cofre.Liberar(itens[0], NovaChave(), pcid, out destino, out erro));
            Assert.Equal(recusa, erro);
            byte[] dados = File.ReadAllBytes(itens[0].Caminho);
            dados[dados.Length - 40] ^= 1;
            File.WriteAllBytes(itens[0].Caminho, dados);
            Assert.False(Cofre.Liberar(itens[0], chave, pcid, out destino, out erro));
            Assert.Equal(recusa, erro);

            Cofre.LimparTemporarios();
            Assert.False(File.Exists(liberado));
        }
    }
}
