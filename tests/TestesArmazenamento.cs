/*
 * Checks that the key=value state file and the saved vault key survive a write and a read-back,
 * each test starting from the data folder Ambiente has emptied.
 */
using System.IO;
using Xunit;

namespace NtslGuardOffline.Testes
{
    public class TestesArmazenamento : Ambiente
    {
        [Fact]
        public void SalvarValidacaoMantemCofreAutoEValorComIgual()
        {
            Armazenamento.Gravar(new System.Collections.Generic.Dictionary<string, string> { { "cofre_auto", "1" } });
            // The message contains '=', so reading it back must split each line only at its first
            // '='; cofre_auto, written before, must still be there after the save.
            Armazenamento.SalvarValidacao(new LicencaOnline { Ok = true, Ativa = true, Mensagem = "a=b=c" });
            var dados = Armazenamento.Ler();
            Assert.Equal("1", dados["cofre_auto"]);
            Assert.Equal("1", dados["last_active"]);
            Assert.Equal("a=b=c", dados["last_message"]);
        }

        [Fact]
        public void ChaveSalvaVoltaEArquivoDanificadoEApagado()
        {
            string chave = System.Convert.ToBase64String(NovaChave());
            ChaveCofre.Salvar(chave);
            Assert.Equal(chave, ChaveCofre.Carregar());

            string arquivo = Path.Combine(Armazenamento.PastaDados, "vault_key.bin");
            // Overwriting vault_key.bin with three bytes makes it unreadable; Carregar must then
            // return an empty string and delete the file.
            File.WriteAllBytes(arquivo, new byte[] { 1, 2, 3 });
            Assert.Equal("", ChaveCofre.Carregar());
            Assert.False(File.Exists(arquivo));
        }
    }
}
