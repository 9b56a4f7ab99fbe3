using System.IO;
using Xunit;

namespace NtslGuardOffline.Testes
{
    public class TestesLinhaDeComando : Ambiente
    {
        private static string Rodar(string arg, string saida)
        {
            string arquivo = Path.Combine(Pasta, saida);
            // Deletes any earlier result first so a stale file cannot pass; File.Delete does
            // nothing when the file is missing.
            File.Delete(arquivo);
            Mono("NTSLGuard.exe", arg).WaitForExit();
            return File.ReadAllText(arquivo);
        }

        [Fact]
        public void PcidGravaOMesmoIdDe24Hex()
        {
            string id = Rodar("--pcid", "pcid.txt");
            Assert.Matches("^[0-9A-F]{24}$", id);
            Assert.Equal(id, Rodar("--pcid", "pcid.txt"));
        }

        [Fact]
        public void ValidarGravaARecusaDoServidorOuErroSemConexao()
        {
            using (Servidor())
            {
                string linha = Rodar("--validar", "validacao.txt");
                Assert.StartsWith("INATIVA ", linha);
                Assert.Contains(Program.PcId(), linha);
            }
            Assert.StartsWith("ERRO ", Rodar("--validar", "validacao.txt"));
        }
    }
}
