using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace NtslGuardOffline
{
    /// <summary>
    /// Window for a store of encrypted files. It lists the stored items, encrypts new files into
    /// it, and releases a selected item with the key and PC ID it was given. Its closing handler
    /// calls the vault's temporary-file cleanup.
    /// </summary>
    public class JanelaCofre : BaseForm
    {
        /// <summary>
        /// Key handed unchanged to every Cofre.Proteger and Cofre.Liberar call, together with pcid.
        /// </summary>
        private byte[] chave;
        private string pcid;
        /// <summary>
        /// Must stay in step with lista.Items, because the selected list index is used directly as
        /// an index into this list.
        /// </summary>
        private List<CofreItem> itens = new List<CofreItem>();
        private ListBox lista;

        public JanelaCofre(byte[] chave, string pcid)
        {
            this.chave = chave;
            this.pcid = pcid;
            Text = "NTSL Protect - arquivos protegidos";
            Width = 760;
            Height = 540;
            var title = new Label();
            title.Text = "COFRE DE ARQUIVOS .aut / .psf";
            title.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            title.ForeColor = Ok;
            title.SetBounds(20, 14, 560, 28);
            Controls.Add(title);
            var sub = new Label();
            sub.Text = "Arquivos criptografados vinculados a este PC ID. Libere apenas quando for importar.";
            sub.ForeColor = Muted;
            sub.SetBounds(20, 42, 700, 20);
            Controls.Add(sub);
            lista = new ListBox();
            lista.SetBounds(20, 70, 700, 310);
            lista.BackColor = Color.FromArgb(8, 13, 22);
            lista.ForeColor = Color.FromArgb(220, 232, 248);
            lista.BorderStyle = BorderStyle.FixedSingle;
            lista.Font = new Font("Consolas", 9.5f);
            lista.HorizontalScrollbar = true;
            // Double-clicking an entry does the same thing as the release button.
            lista.DoubleClick += delegate { LiberarSelecionado(); };
            Controls.Add(lista);
            var btnLiberar = Botao("LIBERAR SELECIONADO", 20, 394, 190, 32);
            btnLiberar.BackColor = Ok;
            btnLiberar.ForeColor = Color.FromArgb(4, 21, 15);
            btnLiberar.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnLiberar.Click += delegate { LiberarSelecionado(); };
            var btnAdd = Botao("ADICIONAR ARQUIVOS", 220, 394, 170, 32);
            btnAdd.Click += delegate { AdicionarArquivos(); };
            var btnAtualizar = Botao("ATUALIZAR", 400, 394, 120, 32);
            btnAtualizar.Click += delegate { AtualizarLista(); };
            var btnFechar = Botao("FECHAR", 530, 394, 190, 32);
            btnFechar.Click += delegate { Close(); };
            var warn = new Label();
            warn.Text = "O arquivo liberado e apagado quando esta janela fechar. Ele nao abre em outro PC.";
            warn.ForeColor = Muted;
            warn.SetBounds(20, 440, 700, 20);
            Controls.Add(warn);
            AtualizarLista();
            // The temporary cleanup runs on every close of the window, including through the
            // FECHAR button's Close call.
            FormClosing += delegate { Cofre.LimparTemporarios(); };
        }

        private void AtualizarLista()
        {
            // The list is replaced first and then the ListBox is rebuilt from it in the same
            // order, so list positions and itens indices match.
            itens = Cofre.Listar();
            lista.BeginUpdate();
            // Selecting the first entry lets the user release it right away. An empty vault leaves
            // SelectedIndex at -1, which LiberarSelecionado rejects.
            try { lista.Items.Clear(); foreach (var it in itens) lista.Items.Add(it); if (itens.Count > 0) lista.SelectedIndex = 0; }
            finally { lista.EndUpdate(); }
        }

        private void LiberarSelecionado()
        {
            // Catches both "nothing selected" (-1) and an index beyond itens, so the indexer below
            // cannot throw.
            if (lista.SelectedIndex < 0 || lista.SelectedIndex >= itens.Count) { MessageBox.Show("Selecione um arquivo do cofre.", "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string saida, msg;
            // On failure the message returned by Cofre is shown and no folder is opened.
            if (!Cofre.Liberar(itens[lista.SelectedIndex], chave, pcid, out saida, out msg)) { MessageBox.Show(msg, "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The path is quoted so that /select still works with spaces. Any failure to launch
            // Explorer is swallowed, so the confirmation below is still shown.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + saida + "\""); } catch { }
            MessageBox.Show("Arquivo liberado em:\n" + saida + "\n\nImporte no Profit/BlackArrow enquanto esta janela estiver aberta.\nO arquivo sera apagado ao fechar esta janela.", "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void AdicionarArquivos()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "Adicionar arquivos ao cofre";
                d.Filter = "Arquivos .aut/.psf|*.aut;*.psf|Todos os arquivos|*.*";
                d.Multiselect = true;
                // Cancelling the dialog leaves the vault and the list unchanged.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                int protegidos = 0;
                var falhas = new List<string>();
                string saida, msg;
                // Files are processed one by one, so a failure skips only that file. For example,
                // with three files chosen and one rejected, the count is 2 and one line "name:
                // message" is recorded.
                foreach (var f in d.FileNames) { if (Cofre.Proteger(f, chave, pcid, out saida, out msg)) protegidos++; else falhas.Add(Path.GetFileName(f) + ": " + msg); }
                // The list is refreshed once, after all files, so that new items appear in it.
                AtualizarLista();
                string txt = protegidos + " arquivo(s) protegidos no cofre.";
                if (falhas.Count > 0) txt += "\n\nAvisos:\n" + string.Join("\n", falhas.ToArray());
                MessageBox.Show(txt, "NTSL Protect - cofre", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
