/*
 * Runs a licence-gated protection window: a background online check decides whether a 32-byte
 * vault key is held and whether folder watching is on. The key comes from the server or, during an
 * offline grace period, from the local cache. While protection is on, FileSystemWatcher events
 * from worker threads feed a locked, de-duplicated queue. A one-second UI timer drains that queue,
 * and a one-minute full sweep catches anything the watchers missed. Each path goes through
 * TratarArquivo. It moves .aut/.psf files into the vault when auto-vault is enabled, and deletes
 * strategy source files once the matching .stg exists. Worker-thread results always return to the
 * UI thread through BeginInvoke before shared flags or controls are touched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NtslGuardOffline {
    public class Janela : BaseForm {
        private string pcid;
        private Label lblStatus;
        private Label lblPcid;
        private Button btnValidar;
        private TextBox saida;
        private System.Windows.Forms.Timer timerValidacao;

        private System.Windows.Forms.Timer timerFila;
        private System.Windows.Forms.Timer timerVarredura;
        private List<FileSystemWatcher> vigias = new List<FileSystemWatcher>();
        /// <summary>
        /// Paths waiting for TratarArquivo, filled by watcher threads and drained by the UI timer;
        /// every access goes through trava.
        /// </summary>
        private Queue<string> fila = new Queue<string>();
        /// <summary>
        /// Mirrors the queue's contents so a path that fires several events before it is processed
        /// is queued only once, compared case-insensitively.
        /// </summary>
        private HashSet<string> filaSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last delete attempt per path, used by ApagarArquivo to skip repeats within
        /// 500 ms; it is touched only from the UI thread.
        /// </summary>
        private Dictionary<string, DateTime> ultimaTentativa =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private object trava = new object();
        /// <summary>
        /// True between IniciarProtecao and PararProtecao; it guards both against running twice and
        /// gates VarreduraCompleta.
        /// </summary>
        private bool protegendo;
        private bool varrendo;
        private bool validando;
        /// <summary>
        /// Null until a valid 32-byte key arrives from the server or the cache; vault actions
        /// refuse to run without it.
        /// </summary>
        private byte[] chaveCofre;
        /// <summary>
        /// Persisted as "cofre_auto" = "1"; when set, every successful or tolerated validation also
        /// starts a background vault sweep.
        /// </summary>
        private bool cofreAuto;
        private bool cofreVarrendo;
        /// <summary>
        /// Root folders from Cofre.PastasPlataforma; they are watched and searched for Strategy and
        /// Sent folders.
        /// </summary>
        private List<string> raizes = new List<string>();

        public Janela() {
            Text = "NTSL Protect 2.0 - MelriTra";
            Width = 700;
            Height = 620;
            // PcId is read once and reused as the licence identity, vault binding and displayed
            // ID, so it must be set before any validation starts.
            pcid = Program.PcId();
            foreach (string plataforma in Cofre.PastasPlataforma()) raizes.Add(plataforma);

            Directory.CreateDirectory(Armazenamento.PastaDados);
            // Temporary vault files are cleared at startup and again on close, so a crash does not
            // leave released files behind.
            Cofre.LimparTemporarios();
            Dictionary<string, string> cache = Armazenamento.Ler();
            string autoSalvo;
            // Only the exact string "1" turns auto-vault on; a missing or other value leaves it
            // false.
            if (cache.TryGetValue("cofre_auto", out autoSalvo)) cofreAuto = autoSalvo == "1";

            Label titulo = new Label();
            titulo.Text = "NTSL PROTECT 2.0";
            titulo.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
            titulo.ForeColor = Ok;
            titulo.SetBounds(26, 18, 400, 34);
            Controls.Add(titulo);

            Label sub = new Label();
            sub.Text = "Licenca online - protecao de estrategias Profit e BlackArrow";
            sub.ForeColor = Muted;
            sub.SetBounds(28, 54, 620, 20);
            Controls.Add(sub);

            lblPcid = new Label();
            lblPcid.Text = "PC ID: " + pcid;
            lblPcid.ForeColor = Color.FromArgb(244, 185, 66);
            lblPcid.SetBounds(28, 84, 520, 20);
            Controls.Add(lblPcid);

            Button btnCopiar = Botao("COPIAR PC ID", 560, 80, 110, 28);
            btnCopiar.Click += CopiarPcid_Click;

            lblStatus = new Label();
            lblStatus.Text = "Clique em VALIDAR ONLINE para consultar a licenca.";
            lblStatus.ForeColor = Muted;
            lblStatus.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblStatus.SetBounds(28, 112, 640, 48);
            Controls.Add(lblStatus);

            btnValidar = Botao("VALIDAR ONLINE", 28, 170, 150, 32);
            btnValidar.BackColor = Ok;
            btnValidar.ForeColor = Color.FromArgb(4, 21, 15);
            btnValidar.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnValidar.Click += delegate { ValidarAgora(true); };

            Button btnAjuda = Botao("COMO IMPORTAR", 186, 170, 140, 32);
            btnAjuda.Click += MostrarComoImportar_Click;

            Button btnCofre = Botao("ARQUIVOS", 334, 170, 110, 32);
            btnCofre.Click += delegate { AbrirCofre(); };

            Button btnProteger = Botao("PROTEGER AGORA", 452, 170, 130, 32);
            btnProteger.Click += delegate { ProtegerTudo(); };

            Button btnSair = Botao("SAIR", 590, 170, 90, 32);
            btnSair.Click += delegate { Close(); };

            saida = new TextBox();
            saida.Multiline = true;
            saida.ReadOnly = true;
            saida.ScrollBars = ScrollBars.Vertical;
            saida.SetBounds(28, 218, 640, 342);
            saida.BackColor = Color.FromArgb(8, 13, 22);
            saida.ForeColor = Color.FromArgb(200, 215, 235);
            saida.BorderStyle = BorderStyle.FixedSingle;
            saida.Font = new Font("Consolas", 9f);
            Controls.Add(saida);

            PictureBox logo = new PictureBox();
            logo.SetBounds(28, 576, 90, 32);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            try {
                // A missing resource gives a null stream, and a bad image throws; either way the
                // form just shows no logo.
                Stream s = typeof(Program).Assembly.GetManifestResourceStream("melritra-logo.png");
                if (s != null) logo.Image = Image.FromStream(s);
            } catch { }
            Controls.Add(logo);

            Label rodape = new Label();
            rodape.Text = "MelriTra.com.br - licenca online vinculada a este PC ID";
            rodape.ForeColor = Muted;
            rodape.SetBounds(130, 582, 450, 20);
            Controls.Add(rodape);

            // revalida a licenca a cada 6h
            timerValidacao = new System.Windows.Forms.Timer();
            // 360 × 60 × 1000 = 21,600,000 ms, well within the int range of Interval.
            timerValidacao.Interval = Program.IntervaloValidacaoMinutos * 60 * 1000;
            // Timer ticks pass manual = false, so periodic checks update the status and log but
            // never pop up message boxes.
            timerValidacao.Tick += delegate { ValidarAgora(false); };
            timerValidacao.Start();

            Shown += delegate {
                // Validation runs asynchronously, so protegendo is read immediately after the
                // request starts, not after the result arrives.
                ValidarAgora(false);
                if (protegendo) VarreduraCompleta();
            };
            FormClosing += delegate {
                timerValidacao.Stop();
                // Watchers are disposed before the temporary files are cleared, so no queued event
                // reacts to that cleanup.
                PararProtecao();
                Cofre.LimparTemporarios();
            };
        }

        // --- interface ---

        private void Registrar(string texto) {
            try {
                // Every log line gets a timestamp prefix, and all failures, such as a disposed
                // text box, are swallowed.
                saida.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + texto + Environment.NewLine);
                if (saida.Lines.Length > 600) {
                    // Once the box passes 600 lines, it keeps only the newest 400; with 601 lines
                    // the join starts at index 201 and takes 400.
                    saida.Text = string.Join(Environment.NewLine, saida.Lines,
                        Math.Max(0, saida.Lines.Length - 400), Math.Min(400, saida.Lines.Length));
                }
                saida.SelectionStart = saida.TextLength;
                saida.ScrollToCaret();
            } catch { }
        }

        private void CopiarPcid_Click(object sender, EventArgs e) {
            try {
                // Clipboard access can throw if another process holds it, and then the status
                // label is simply left unchanged.
                Clipboard.SetText(pcid);
                lblStatus.Text = "PC ID copiado. Cadastre-o no painel de licencas.";
                lblStatus.ForeColor = Ok;
            } catch { }
        }

        /// <summary>
        /// Returns false on empty input, invalid Base64 or any length other than 32 bytes. In each
        /// of those cases the key already held is kept. Only when salvar is true is the string
        /// written to the cache.
        /// </summary>
        private bool DefinirChave(string base64, bool salvar) {
            try {
                if (string.IsNullOrEmpty(base64)) return false;
                byte[] chave = Convert.FromBase64String(base64);
                if (chave.Length != 32) return false;
                chaveCofre = chave;
                if (salvar) ChaveCofre.Salvar(base64);
                return true;
            } catch {
                return false;
            }
        }
        private void CarregarChaveCache() {
            string salva = ChaveCofre.Carregar();
            // The cache is parsed with salvar = false, so loading never rewrites the stored value.
            if (!string.IsNullOrEmpty(salva)) DefinirChave(salva, false);
        }
        private void LimparChave() {
            // The key is dropped from memory and the cache together, so an inactive licence cannot
            // fall back on the offline grace path to reopen the vault.
            chaveCofre = null;
            ChaveCofre.Apagar();
        }

        private void AbrirCofre() {
            if (chaveCofre == null) {
                MessageBox.Show("Valide a licenca online neste PC antes de abrir o cofre.",
                    "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Without a key it starts a manual validation, but not while protection is already
                // running on a tolerated or active licence.
                if (!protegendo) ValidarAgora(true);
                return;
            }
            // The dialog gets the live key array and the PC ID, and it is disposed as soon as the
            // modal dialog closes.
            using (JanelaCofre jc = new JanelaCofre(chaveCofre, pcid)) {
                jc.ShowDialog(this);
            }
        }

        private void ProtegerTudo() {
            if (chaveCofre == null) {
                MessageBox.Show("Valide a licenca online neste PC antes de proteger os arquivos.",
                    "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (!protegendo) ValidarAgora(true);
                return;
            }
            DialogResult q = MessageBox.Show(
                "Os arquivos .aut e .psf encontrados nas pastas do Profit/BlackArrow e nas pastas NTSL serao movidos para um cofre criptografado e removidos do local original."
                + "\n\nPara usar depois, clique em ARQUIVOS e libere o arquivo no PC registrado."
                + "\n\nDeseja proteger agora?",
                "NTSL Protect - bloqueio real", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (q != DialogResult.Yes) return;

            // Auto-vault is set in memory and persisted before the sweep starts, so later
            // validations and restarts keep protecting new files.
            cofreAuto = true;
            Dictionary<string, string> cache = Armazenamento.Ler();
            cache["cofre_auto"] = "1";
            Armazenamento.Gravar(cache);
            ProtegerNovosCofre(true);
            VarreduraCompleta();
        }

        private void ProtegerNovosCofre(bool avisar) {
            // cofreVarrendo blocks overlapping sweeps; it is set on the UI thread and cleared only
            // after the worker's result is marshalled back.
            if (chaveCofre == null || cofreVarrendo) return;
            cofreVarrendo = true;
            // The worker gets its own copy of the key, so LimparChave clearing chaveCofre
            // mid-sweep does not affect a sweep already running.
            byte[] chave = (byte[])chaveCofre.Clone();
            new System.Threading.Thread(delegate() {
                List<string> erros = new List<string>();
                int total = 0;
                try {
                    // An exception from ProtegerNovos is added to the error list, so the summary
                    // below still runs and total stays 0.
                    total = Cofre.ProtegerNovos(chave, pcid, out erros);
                } catch (Exception ex) {
                    erros.Add(ex.Message);
                }
                try {
                    BeginInvoke((System.Windows.Forms.MethodInvoker)delegate() {
                        cofreVarrendo = false;
                        if (total > 0)
                            Registrar("Cofre: " + total + " arquivo(s) .aut/.psf protegidos.");
                        if (erros.Count > 0)
                            Registrar("Cofre: " + erros.Count + " arquivo(s) nao puderam ser protegidos. " + erros[0]);
                        if (avisar) {
                            string c = total > 0
                                ? (total + " arquivo(s) foram protegidos no cofre."
                                    + "\n\nUse o botao ARQUIVOS para liberar quando precisar importar.")
                                : "Nenhum arquivo .aut/.psf solto foi encontrado.";
                            // Only the first error goes to the log, while the dialog lists every
                            // error, one per line.
                            if (erros.Count > 0) c += "\n\nAvisos:\n" + string.Join("\n", erros.ToArray());
                            MessageBox.Show(c, "NTSL Protect - cofre",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    });
                } catch {
                    // If BeginInvoke fails, for example because the form is already gone, the flag
                    // is reset here so a later sweep is not blocked forever.
                    cofreVarrendo = false;
                }
            }) { IsBackground = true }.Start();
        }

        private void ValidarAgora(bool manual) {
            // validando plus the disabled button allow one request at a time; FinalizarValidacao
            // clears both on the UI thread.
            if (validando) return;
            validando = true;
            btnValidar.Enabled = false;
            lblStatus.Text = "Consultando licenca online...";
            lblStatus.ForeColor = Muted;
            System.Threading.Thread t = new System.Threading.Thread(delegate() {
                string erro;
                // The network call runs on a background thread so the window stays responsive; lic
                // and erro are handed over as they are.
                LicencaOnline lic = ServicoLicenca.Validar(pcid, out erro);
                try {
                    BeginInvoke((System.Windows.Forms.MethodInvoker)delegate() {
                        FinalizarValidacao(lic, erro, manual);
                    });
                } catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        private void FinalizarValidacao(LicencaOnline lic, string erro, bool manual) {
            validando = false;
            btnValidar.Enabled = true;
            // A null result or no connection falls back to the cache. Protection is kept only if
            // the last successful check was active and no more than 86400 seconds (24 h) ago. For
            // example, a check 30 hours old, or one stored with a future time (negative age),
            // stops protection.
            if (lic == null || lic.SemConexao) {
                Dictionary<string, string> cache = Armazenamento.Ler();
                long ultimaOk = Armazenamento.Long(cache, "last_check");
                string ativa;
                cache.TryGetValue("last_active", out ativa);
                bool eraAtiva = ativa == "1";
                long idade = Program.Agora() - ultimaOk;
                bool manterProtecao = eraAtiva && ultimaOk > 0 && idade >= 0 &&
                    idade <= 86400;
                if (manterProtecao) {
                    // On the offline path the key comes from the cache, since the server could not
                    // supply one.
                    CarregarChaveCache();
                    lblStatus.Text = "Sem conexao. Ultima validacao ha " + Tempo(idade)
                        + ". Protecao mantida por ate " + Program.ToleranciaOfflineHoras + "h.";
                    lblStatus.ForeColor = Alerta;
                    if (!protegendo) IniciarProtecao();
                    if (cofreAuto) ProtegerNovosCofre(false);
                    Registrar("Servidor indisponivel; usando a ultima validacao.");
                    if (manual) MessageBox.Show("Sem conexao com o servidor. A licenca continua valida por ate "
                        + Program.ToleranciaOfflineHoras + "h.", "NTSL Protect",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else {
                    PararProtecao();
                    lblStatus.Text = "Sem conexao com o servidor de licencas. Conecte-se para validar.";
                    lblStatus.ForeColor = Alerta;
                    Registrar("Servidor indisponivel e sem validacao recente.");
                    if (manual) MessageBox.Show("Nao foi possivel validar a licenca online.\n\n" + erro,
                        "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            // A reply that is not Ok stops protection like a block but leaves the cached key and
            // validation data untouched.
            if (!lic.Ok) {
                // resposta invalida do servidor: trata como bloqueio
                PararProtecao();
                // The server message is shown when it is not empty; otherwise a fixed text
                // replaces it.
                lblStatus.Text = lic.Mensagem != "" ? lic.Mensagem : "Resposta invalida do servidor.";
                lblStatus.ForeColor = Alerta;
                Registrar("Falha na validacao: " + lic.Mensagem);
                if (manual) MessageBox.Show(lblStatus.Text, "NTSL Protect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Every Ok reply, active or not, is saved, and the offline grace path later reads that
            // saved state.
            Armazenamento.SalvarValidacao(lic);
            if (lic.Ativa) {
                // An active licence without a usable key still starts folder protection; only the
                // vault actions stay unavailable.
                if (!DefinirChave(lic.Chave, true)) {
                    Registrar("A licenca nao devolveu a chave do cofre; atualize o cadastro no painel.");
                }
                lblStatus.Text = lic.Mensagem;
                lblStatus.ForeColor = Ok;
                if (!protegendo) IniciarProtecao();
                if (cofreAuto) ProtegerNovosCofre(false);
                Registrar("Licenca ativa. " + lic.Mensagem);
            } else {
                // licenca inativa: para a protecao
                LimparChave();
                PararProtecao();
                lblStatus.Text = lic.Mensagem;
                lblStatus.ForeColor = Alerta;
                // A null Motivo is logged as "sem motivo" rather than as an empty string.
                Registrar("Licenca inativa (" + (lic.Motivo ?? "sem motivo") + ").");
            }
            if (manual) MessageBox.Show(lic.Mensagem, "NTSL Protect", MessageBoxButtons.OK,
                lic.Ativa ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private static string Tempo(long segundos) {
            // Whole hours are truncated: 3599 s gives "menos de 1h" and 7300 s gives "2h".
            if (segundos < 3600) return "menos de 1h";
            return (segundos / 3600) + "h";
        }

        // --- protecao: um .stg em Strategy apaga .src/.bak na hora ---

        private void IniciarProtecao() {
            // The flag is set first, so a second call made while watchers are being created
            // returns at once.
            if (protegendo) return;
            protegendo = true;

            List<string> pastas = new List<string>();
            foreach (string raiz in raizes) pastas.Add(raiz);
            // Origin folders are added only when no folder already in the list matches
            // case-insensitively, which also removes repeats within PastasOrigem itself.
            foreach (string origem in Cofre.PastasOrigem()) {
                bool repetida = false;
                foreach (string p in pastas)
                    if (string.Equals(p, origem, StringComparison.OrdinalIgnoreCase)) { repetida = true; break; }
                if (!repetida) pastas.Add(origem);
            }

            foreach (string pasta in pastas) {
                VigiarPasta(pasta);
            }

            // Timers are created once with their handlers and then only started and stopped, so
            // repeated start cycles never attach a second Tick handler.
            if (timerFila == null) {
                timerFila = new System.Windows.Forms.Timer();
                timerFila.Interval = 1000;
                timerFila.Tick += delegate { ProcessarFila(); };
            }
            timerFila.Start();

            if (timerVarredura == null) {
                timerVarredura = new System.Windows.Forms.Timer();
                timerVarredura.Interval = 60000;  // rede de segurança do .stg
                timerVarredura.Tick += delegate { VarreduraCompleta(); };
            }
            timerVarredura.Start();

            // The count is watchers actually created, which can be lower than the folder list,
            // because missing or failing folders are skipped.
            Registrar("Protecao iniciada. Monitorando " + vigias.Count + " pasta(s).");
        }

        private void VigiarPasta(string pasta) {
            try {
                if (!Directory.Exists(pasta)) return;
                // Watches the whole subtree for creation, size, write and rename events; these
                // handlers run on thread-pool threads, so they only enqueue.
                FileSystemWatcher w = new FileSystemWatcher(pasta);
                w.IncludeSubdirectories = true;
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                w.Filter = "*.*";
                w.Created += new FileSystemEventHandler(Vigia_Evento);
                w.Changed += new FileSystemEventHandler(Vigia_Evento);
                w.Renamed += new RenamedEventHandler(Vigia_Renomeado);
                w.EnableRaisingEvents = true;
                vigias.Add(w);
            } catch { }
        }

        private void PararProtecao() {
            // Returns at once when protection is already off, so the several callers on the
            // failure paths can call it freely.
            if (!protegendo) return;
            protegendo = false;
            foreach (FileSystemWatcher w in vigias) {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            vigias.Clear();
            if (timerFila != null) timerFila.Stop();
            if (timerVarredura != null) timerVarredura.Stop();
            // Pending paths are dropped under the lock, because watcher threads may still be
            // enqueuing until their disposal completes.
            lock (trava) {
                fila.Clear();
                filaSet.Clear();
            }
            Registrar("Protecao parada.");
        }

        private void Vigia_Evento(object sender, FileSystemEventArgs e) {
            Enfileirar(e.FullPath);
        }

        private void Vigia_Renomeado(object sender, RenamedEventArgs e) {
            // Both names are queued, so a file renamed into or out of a watched pattern is checked
            // under both names.
            Enfileirar(e.FullPath);
            Enfileirar(e.OldFullPath);
        }

        private void Enfileirar(string caminho) {
            if (string.IsNullOrEmpty(caminho)) return;
            lock (trava) {
                if (filaSet.Add(caminho)) fila.Enqueue(caminho);
            }
        }

        private void ProcessarFila() {
            // At most 100 paths per one-second tick, so an event burst cannot freeze the UI; the
            // rest wait for the next ticks.
            for (int tentativas = 0; tentativas < 100; tentativas++) {
                string arq;
                lock (trava) {
                    if (fila.Count == 0) return;
                    arq = fila.Dequeue();
                    // Removing the path from the set on dequeue lets a new event for the same file
                    // queue it again while it is being handled.
                    filaSet.Remove(arq);
                }
                TratarArquivo(arq, true);
            }
        }

        // .src/.src.bak/.stg.bak so sao apagados quando existe o .stg correspondente.

        private static bool EstaEmStrategy(string caminho) {
            // Needs a directory separator on both sides, so only files below a folder named exactly
            // Strategy match, not names like "MyStrategy".
            return caminho.IndexOf(Path.DirectorySeparatorChar + "Strategy" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool EstaEmSent(string caminho) {
            // Uses the same bounded-separator match as EstaEmStrategy, but for a folder named
            // exactly Sent.
            return caminho.IndexOf(Path.DirectorySeparatorChar + "Sent" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // nome base do .sent (sem .stg.sent/.src.bak.sent/.src.sent)
        private static string NomeBaseSent(string nome) {
            // "x.src.bak.sent" drops 13 characters to give "x", and "x.src.sent" or "x.stg.sent"
            // drop 9 to give "x". Any other name gives null, which callers treat as nothing to do.
            string n = nome ?? "";
            if (n.EndsWith(".src.bak.sent", StringComparison.OrdinalIgnoreCase))
                return n.Substring(0, n.Length - 13);
            if (n.EndsWith(".src.sent", StringComparison.OrdinalIgnoreCase))
                return n.Substring(0, n.Length - 9);
            if (n.EndsWith(".stg.sent", StringComparison.OrdinalIgnoreCase))
                return n.Substring(0, n.Length - 9);
            return null;
        }

        // .src/.src.bak/.stg.bak compartilham nome com o .stg
        private static string NomeBaseStrategy(string nome) {
            // ".bak" is stripped first, so "x.src.bak" and "x.stg.bak" both reduce to "x". A name
            // with neither .src nor .stg is returned after the .bak step, whatever its form.
            string n = nome ?? "";
            if (n.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                n = n.Substring(0, n.Length - 4);
            if (n.EndsWith(".src", StringComparison.OrdinalIgnoreCase))
                return n.Substring(0, n.Length - 4);
            if (n.EndsWith(".stg", StringComparison.OrdinalIgnoreCase))
                return n.Substring(0, n.Length - 4);
            return n;
        }

        private void ApagarArquivo(string caminho) {
            try {
                if (!File.Exists(caminho)) return;
                DateTime ult;
                // Watcher events often fire several times for one write, so a second attempt on
                // the same path within 500 ms is skipped.
                if (ultimaTentativa.TryGetValue(caminho, out ult)
                    && (DateTime.Now - ult).TotalMilliseconds < 500) return;
                ultimaTentativa[caminho] = DateTime.Now;
                // Attributes are reset first because File.Delete fails on read-only files; any
                // failure leaves the file and writes no log entry.
                File.SetAttributes(caminho, FileAttributes.Normal);
                File.Delete(caminho);
                Registrar("Removido: " + caminho);
            } catch { }
        }

        private void ApagarIrmaos(string stg) {
            try {
                string dir = Path.GetDirectoryName(stg);
                // For "x.stg" this gives "x", so x.src, x.src.bak and x.stg.bak in the same folder
                // are removed.
                string nome = Path.GetFileNameWithoutExtension(stg);
                ApagarArquivo(Path.Combine(dir, nome + ".src"));
                ApagarArquivo(Path.Combine(dir, nome + ".src.bak"));
                ApagarArquivo(Path.Combine(dir, nome + ".stg.bak"));
            } catch { }
        }

        private void TratarArquivo(string caminho, bool registrar) {
            try {
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return;
                // The name is lower-cased once, so the suffix checks below match regardless of
                // case.
                string nome = Path.GetFileName(caminho).ToLowerInvariant();

                // .aut/.psf em qualquer pasta da plataforma sao movidos para o
                // cofre criptografado.
                if ((nome.EndsWith(".aut") || nome.EndsWith(".psf")) && cofreAuto && chaveCofre != null) {
                    string destino, detalhe;
                    if (Cofre.Proteger(caminho, chaveCofre, pcid, out destino, out detalhe)) {
                        Registrar("Cofre: protegido " + Path.GetFileName(caminho));
                    } else if (!string.IsNullOrEmpty(detalhe) && registrar) {
                        Registrar("Cofre: falha em " + Path.GetFileName(caminho) + " - " + detalhe);
                    }
                    return;
                }

                bool dentroStrategy = EstaEmStrategy(caminho);
                bool dentroSent = EstaEmSent(caminho);
                // Outside folders named Strategy or Sent, no file is ever deleted.
                if (!dentroStrategy && !dentroSent) return;

                if (dentroSent) {
                    // A compiled .stg.sent makes its plain and .sent source variants in the same
                    // Sent folder deletable at once.
                    if (nome.EndsWith(".stg.sent")) {
                        // estrategia carregada: apaga a fonte
                        string dir = Path.GetDirectoryName(caminho);
                        string nomeEstrategia = NomeBaseSent(Path.GetFileName(caminho));
                        if (string.IsNullOrEmpty(nomeEstrategia)) return;
                        ApagarArquivo(Path.Combine(dir, nomeEstrategia + ".src.sent"));
                        ApagarArquivo(Path.Combine(dir, nomeEstrategia + ".src.bak.sent"));
                        ApagarArquivo(Path.Combine(dir, nomeEstrategia + ".src"));
                        ApagarArquivo(Path.Combine(dir, nomeEstrategia + ".src.bak"));
                    } else if (nome.EndsWith(".src.sent") || nome.EndsWith(".src.bak.sent")) {
                        // codigo da estrategia: só apaga se existe o .stg.sent ou o .stg
                        string dir = Path.GetDirectoryName(caminho);
                        string nomeEstrategia = NomeBaseSent(Path.GetFileName(caminho));
                        if (string.IsNullOrEmpty(nomeEstrategia)) return;
                        string stg = Path.Combine(dir, nomeEstrategia + ".stg.sent");
                        // Either the .stg.sent or a plain .stg beside it counts as proof that the
                        // strategy was compiled.
                        if (!File.Exists(stg)) stg = Path.Combine(dir, nomeEstrategia + ".stg");
                        if (File.Exists(stg)) ApagarArquivo(caminho);
                    }
                    return;
                }

                if (nome.EndsWith(".stg")) {
                    // A new or changed .stg removes its source siblings right away, the main path
                    // for the rule in the section heading.
                    ApagarIrmaos(caminho);
                    return;
                }
                if (nome.EndsWith(".src") || nome.EndsWith(".src.bak") || nome.EndsWith(".stg.bak")) {
                    // codigo da estrategia: só apaga se o .stg existe
                    string dir = Path.GetDirectoryName(caminho);
                    string nomeEstrategia = NomeBaseStrategy(Path.GetFileName(caminho));
                    if (string.IsNullOrEmpty(nomeEstrategia)) return;
                    string stg = Path.Combine(dir, nomeEstrategia + ".stg");
                    // A source file arriving after its .stg is deleted here, and one with no .stg
                    // yet is kept until the .stg shows up.
                    if (File.Exists(stg)) ApagarArquivo(caminho);
                }
            } catch { }
        }

        private List<string> Pastas(string nome) {
            List<string> r = new List<string>();
            foreach (string raiz in raizes) {
                try {
                    if (!Directory.Exists(raiz)) continue;
                    // Collects every folder with exactly this name at any depth under each root;
                    // an error while walking a root ends the search for that root only.
                    foreach (string dir in Directory.GetDirectories(raiz, nome, SearchOption.AllDirectories))
                        r.Add(dir);
                } catch { }
            }
            return r;
        }

        private void VarreduraCompleta() {
            // varrendo stops the one-minute timer from re-entering a sweep still in progress.
            if (!protegendo || varrendo) return;
            varrendo = true;
            int monitorados = 0;
            try {
                foreach (string dir in Pastas("Strategy")) {
                    try {
                        // monitorados counts every .stg found; their sibling sources are removed
                        // by the same TratarArquivo calls.
                        foreach (string stg in Directory.GetFiles(dir, "*.stg")) {
                            TratarArquivo(stg, false);
                            monitorados++;
                        }
                        foreach (string src in Directory.GetFiles(dir, "*.src")) {
                            TratarArquivo(src, false);
                        }
                        // "*.bak" also matches unrelated backups, which TratarArquivo ignores
                        // because they end in neither .src.bak nor .stg.bak.
                        foreach (string bak in Directory.GetFiles(dir, "*.bak")) TratarArquivo(bak, false);
                    } catch { }
                }
                foreach (string dir in Pastas("Sent")) {
                    try {
                        // Each Sent variant is listed and passed to the same rules the watcher
                        // path uses.
                        foreach (string arq in Directory.GetFiles(dir, "*.stg.sent")) {
                            TratarArquivo(arq, false);
                        }
                        foreach (string arq in Directory.GetFiles(dir, "*.src.sent")) {
                            TratarArquivo(arq, false);
                        }
                        foreach (string arq in Directory.GetFiles(dir, "*.src.bak.sent")) {
                            TratarArquivo(arq, false);
                        }
                    } catch { }
                }
                Registrar("Varredura concluida. " + monitorados + " estrategia(s) .stg monitorada(s).");
            } catch { } finally {
                // The flag is cleared in finally, so an exception cannot leave sweeps blocked for
                // good.
                varrendo = false;
            }
        }

        private void MostrarComoImportar_Click(object sender, EventArgs e) {
            MessageBox.Show(
                "Como importar no Profit/BlackArrow:\n\n" +
                "1. Clique em ARQUIVOS e selecione o arquivo .aut ou .psf.\n" +
                "2. Clique em LIBERAR SELECIONADO. O app mostra a pasta do arquivo liberado.\n" +
                "3. No Profit/BlackArrow, use a opção Importar (Estratégias > Importar ou Painel de Ações > Importar).\n" +
                "4. Escolha o arquivo liberado e conclua a importação enquanto a janela do cofre estiver aberta.\n\n" +
                "O arquivo temporário é apagado quando a janela do cofre fechar.",
                "NTSL Protect - como importar",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
