/*
 * Runs a Windows Forms licence and file-vault tool. With the --pcid or --validar argument it
 * writes a result file next to the executable and exits; otherwise it opens the Janela window.
 * PcId builds a hashed machine identifier, which ServicoLicenca.Validar sends to the licence
 * server and which Cofre mixes into its encryption keys. Armazenamento keeps the last validation
 * result in a text file under LocalApplicationData and mirrors selected keys into the current
 * user's registry. ChaveCofre stores the 32-byte vault key with DPAPI. Cofre encrypts .aut and
 * .psf files into that folder and decrypts them into temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NtslGuardOffline
{
    /// <summary>
    /// Entry point and shared helpers. Main picks the run mode from the first argument, and PcId
    /// and Agora are reused by the licence and storage classes.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Sent to the server both in the request body and in the User-Agent header, so the server
        /// sees the same version twice.
        /// </summary>
        public const string Versao = "2.0.1";
        /// <summary>
        /// Read once at type initialisation. Setting NTSL_URL_LICENCA redirects validation to
        /// another endpoint; when the variable is unset, the built-in address is used.
        /// </summary>
        public static readonly string UrlLicenca = Environment.GetEnvironmentVariable("NTSL_URL_LICENCA") ?? "https://licencas.example/ntsl/api/protect-licenca.php";
        // Revalida a licenca online a cada 6 horas.
        public const int IntervaloValidacaoMinutos = 360;
        public const int ToleranciaOfflineHoras = 24;

        [STAThread]
        public static void Main(string[] args)
        {
            // Headless mode that writes only the machine identifier to pcid.txt beside the
            // executable, with no window and no network call.
            if (args.Length > 0 && args[0] == "--pcid")
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "pcid.txt"), PcId());
                return;
            }
            // Headless mode that validates once and writes a single status line to validacao.txt
            // beside the executable instead of showing a window.
            if (args.Length > 0 && args[0] == "--validar")
            {
                string erro;
                LicencaOnline r = ServicoLicenca.Validar(PcId(), out erro);
                // Checks run in this order: transport failure, then server rejection, then licence
                // state. For example, an active licence with validade "2030-01-01" and an empty
                // message yields "ATIVA 2030-01-01 " with a trailing space. A connection failure
                // yields "ERRO " followed by the exception text.
                string saida = r.SemConexao ? ("ERRO " + (erro ?? "sem conexao"))
                    : (!r.Ok ? ("ERRO " + (r.Mensagem ?? "resposta invalida"))
                    : (r.Ativa ? ("ATIVA " + (r.Validade ?? "") + " " + (r.Mensagem ?? ""))
                       : ("INATIVA " + (r.Motivo ?? "") + " " + (r.Mensagem ?? ""))));
                System.IO.File.WriteAllText(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "validacao.txt"), saida);
                return;
            }
            // Visual styles must be enabled before any control is created, so these two calls
            // precede constructing Janela.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new Janela());
        }

        /// <summary>
        /// Concatenates the registry MachineGuid, the C: volume serial and the CPU0 ProcessorId
        /// with no separators. It skips any source that throws or is absent. It hashes the result
        /// with SHA-256 and returns the first 12 bytes as 24 uppercase hex characters. If any
        /// source changes, the identifier changes too, and vault files protected under the old
        /// identifier then fail their MAC check.
        /// </summary>
        public static string PcId()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object v = key.GetValue("MachineGuid");
                        if (v != null) sb.Append(v.ToString());
                    }
                }
            }
            catch { }
            try
            {
                // WMI lookup of the C: logical disk. If there is no C: drive or WMI is
                // unavailable, it throws and that component is left out.
                using (ManagementObject d = new ManagementObject("win32_logicaldisk.deviceid=\"C:\""))
                {
                    d.Get(); sb.Append(Convert.ToString(d["VolumeSerialNumber"]));
                }
            }
            catch { }
            try
            {
                using (ManagementObject p = new ManagementObject("Win32_Processor.DeviceID='CPU0'"))
                {
                    p.Get(); sb.Append(Convert.ToString(p["ProcessorId"]));
                }
            }
            catch { }
            // Used only when all three hardware sources gave nothing, so the identifier still
            // exists but depends only on the computer name.
            if (sb.Length == 0) sb.Append(Environment.MachineName);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder o = new StringBuilder();
                // Keeps 12 of the 32 hash bytes. Each byte becomes two hex digits, giving a fixed
                // 24-character identifier.
                for (int i = 0; i < 12; i++) o.Append(h[i].ToString("X2"));
                return o.ToString();
            }
        }

        /// <summary>
        /// Returns whole seconds since the Unix epoch in UTC, with the fraction truncated. It is
        /// stored as last_check and read back with Armazenamento.Long.
        /// </summary>
        public static long Agora()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    // ---------- Resultado da validacao online ----------
    public class LicencaOnline
    {
        /// <summary>
        /// SemConexao marks a transport or parse failure, kept apart from Ok=false, which means the
        /// server answered but rejected the request. The --validar output and callers use it to
        /// avoid reporting "inactive" when the server was simply unreachable.
        /// </summary>
        public bool Ok, Ativa, SemConexao;
        public string Motivo, Nome, Status, Validade;
        public int? Dias;
        /// <summary>
        /// Zero when the server omits licenca_id or sends a value that cannot be converted.
        /// </summary>
        public int LicencaId;
        public string Chave;
        public string Mensagem;
    }

    /// <summary>
    /// Performs a single synchronous POST and maps the JSON reply onto LicencaOnline. Missing
    /// fields become "" for strings and null for Dias, so callers never see null strings from a
    /// parsed reply.
    /// </summary>
    public static class ServicoLicenca
    {
        // Contrato: acao validar → ok/ativa/motivo/nome/status/validade/dias/licenca_id/
        // chave/mensagem, erro quando ok=false. Falha HTTP/timeout vira SEM CONEXAO — nunca
        // inativa.
        public static LicencaOnline Validar(string pcid, out string erro)
        {
            // Preset to empty so callers get a non-null string on the success path.
            erro = "";
            try
            {
                // The body is the JSON object {"acao":"validar","pcid":...,"versao":...},
                // serialized with the same serializer that later parses the reply.
                var req = new Dictionary<string, object>();
                req["acao"] = "validar";
                req["pcid"] = pcid;
                req["versao"] = Program.Versao;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string json = ser.Serialize(req);

                // This assignment is process-wide: after this call, every later
                // ServicePointManager connection in the process is limited to TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var c = new System.Net.WebClient())
                {
                    c.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                    c.Headers["User-Agent"] = "NTSLProtect/" + Program.Versao;
                    c.Encoding = Encoding.UTF8;
                    // WebClient throws on non-success HTTP status, DNS failure or timeout. The
                    // outer catch turns all of these into SemConexao, never into an inactive
                    // licence.
                    string resp = c.UploadString(Program.UrlLicenca, "POST", json);
                    // A reply that is valid JSON but not an object, such as an array or bare
                    // string, casts to null and is reported as a connection failure. Invalid JSON
                    // throws and is caught below.
                    var d = ser.DeserializeObject(resp) as Dictionary<string, object>;
                    if (d == null) { erro = "Resposta invalida do servidor."; return NovaFalha(erro); }

                    LicencaOnline o = new LicencaOnline();
                    o.Ok = Bool(d, "ok");
                    o.Ativa = Bool(d, "ativa");
                    o.Motivo = Texto(d, "motivo");
                    o.Nome = Texto(d, "nome");
                    o.Status = Texto(d, "status");
                    o.Validade = Texto(d, "validade");
                    o.Dias = Inteiro(d, "dias");
                    o.LicencaId = Inteiro(d, "licenca_id") ?? 0;
                    o.Chave = Texto(d, "chave");
                    o.Mensagem = Texto(d, "mensagem");
                    // Even when ok is false, the other fields stay filled from the reply. erro
                    // takes the server's "erro" text, or a generic message when that is absent or
                    // empty.
                    if (!o.Ok) { erro = Texto(d, "erro"); if (erro == "") erro = "Resposta invalida do servidor."; }
                    return o;
                }
            }
            catch (Exception ex)
            {
                // erro carries the technical exception text, while Mensagem holds the fixed
                // user-facing sentence. The --validar output shows erro.
                erro = ex.Message;
                return NovaFalha("Sem conexao com o servidor de licencas.");
            }
        }

        private static LicencaOnline NovaFalha(string mensagem)
        {
            // Only SemConexao and Mensagem are set, so Ok and Ativa stay false.
            return new LicencaOnline { SemConexao = true, Mensagem = mensagem };
        }

        private static bool Bool(Dictionary<string, object> d, string chave)
        {
            // A JSON true/false or the number 1/0 converts directly. A string such as "1" makes
            // Convert.ToBoolean throw, which escapes to Validar's catch and becomes a connection
            // failure.
            object v; return d.TryGetValue(chave, out v) && v != null && Convert.ToBoolean(v);
        }

        private static string Texto(Dictionary<string, object> d, string chave)
        {
            // Missing keys and JSON null both map to "", which is why the caller tests erro == ""
            // rather than null.
            object v; return (d.TryGetValue(chave, out v) && v != null) ? Convert.ToString(v) : "";
        }

        private static int? Inteiro(Dictionary<string, object> d, string chave)
        {
            // Returns null when the key is missing, null or not convertible. For example, "30"
            // gives 30 and "abc" gives null, the exception being swallowed.
            object v; if (d.TryGetValue(chave, out v) && v != null) { try { return Convert.ToInt32(v); } catch { } }
            return null;
        }
    }

    // ---------- Estado persistente (arquivo / registro) ----------
    public static class Armazenamento
    {
        /// <summary>
        /// Only these keys are mirrored into the registry. Any other key in the dictionary lives in
        /// estado.txt alone.
        /// </summary>
        private static readonly string[] Chaves = {
            "last_check", "last_active", "last_message", "last_nome", "last_validade", "cofre_auto"
        };
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so each Windows user has separate state.
        /// </summary>
        private const string RegPath = @"Software\MelriTra\NTSLGuard2";

        public static string PastaDados
        {
            // Shared base folder: estado.txt, vault_key.bin and the cofre subfolder all sit here.
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NTSLGuard2"); }
        }
        public static string ArquivoEstado
        {
            get { return System.IO.Path.Combine(PastaDados, "estado.txt"); }
        }

        /// <summary>
        /// Reads estado.txt as key=value lines and then fills in, from the registry, only the
        /// mirrored keys the file lacked. The file therefore wins on conflicts: if the file says
        /// last_check=100 and the registry says 200, the result is 100. Keys are compared
        /// case-insensitively.
        /// </summary>
        public static Dictionary<string, string> Ler()
        {
            Dictionary<string, string> dados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (System.IO.File.Exists(ArquivoEstado))
                {
                    foreach (string linha in System.IO.File.ReadAllLines(ArquivoEstado))
                    {
                        int igual = linha.IndexOf('=');
                        // Skips lines with no '=' or with an empty key (index 0).
                        if (igual <= 0) continue;
                        // Splits at the first '=' only, so values may contain further '='
                        // characters. A repeated key keeps its last value.
                        dados[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
                    }
                }
            }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key != null)
                    {
                        foreach (string chave in Chaves)
                        {
                            if (dados.ContainsKey(chave)) continue;
                            object valor = key.GetValue(chave);
                            if (valor != null) dados[chave] = Convert.ToString(valor);
                        }
                    }
                }
            }
            catch { }
            // Read errors are swallowed: with no file and no registry key, the result is an empty
            // dictionary.
            return dados;
        }

        /// <summary>
        /// Rewrites estado.txt with every entry, replacing the whole file, then copies the mirrored
        /// keys to the registry. Each half swallows its own errors, so one can succeed while the
        /// other fails.
        /// </summary>
        public static void Gravar(Dictionary<string, string> dados)
        {
            try
            {
                System.IO.Directory.CreateDirectory(PastaDados);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> par in dados)
                {
                    sb.Append(par.Key).Append('=').Append(par.Value ?? "").AppendLine();
                }
                System.IO.File.WriteAllText(ArquivoEstado, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key != null)
                    {
                        foreach (string chave in Chaves)
                        {
                            string valor;
                            // Keys absent from the dictionary are left as they were in the
                            // registry, not deleted. Ler therefore can still bring them back.
                            if (dados.TryGetValue(chave, out valor)) key.SetValue(chave, valor ?? "");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Read-modify-write, so keys not touched here, such as cofre_auto, survive each
        /// validation.
        /// </summary>
        public static void SalvarValidacao(LicencaOnline l)
        {
            Dictionary<string, string> dados = Ler();
            // Invariant culture keeps the number as plain digits that Long can parse back.
            dados["last_check"] = Program.Agora().ToString(CultureInfo.InvariantCulture);
            dados["last_active"] = l.Ativa ? "1" : "0";
            dados["last_message"] = l.Mensagem ?? "";
            dados["last_nome"] = l.Nome ?? "";
            dados["last_validade"] = l.Validade ?? "";
            Gravar(dados);
        }

        /// <summary>
        /// Returns 0 both for a missing key and for text that is not a valid long.
        /// </summary>
        public static long Long(Dictionary<string, string> dados, string nome)
        {
            string v;
            if (!dados.TryGetValue(nome, out v)) return 0;
            long r;
            return long.TryParse(v, out r) ? r : 0;
        }
    }

    // ---------- Chave local do cofre, protegida por DPAPI ----------
    public static class ChaveCofre
    {
        /// <summary>
        /// Holds the DPAPI-protected key bytes, never the base64 text.
        /// </summary>
        private static string Arquivo
        {
            get { return System.IO.Path.Combine(Armazenamento.PastaDados, "vault_key.bin"); }
        }

        /// <summary>
        /// Accepts only base64 that decodes to exactly 32 bytes; anything else, including invalid
        /// base64 that throws, is silently ignored. DPAPI CurrentUser scope means only the same
        /// Windows user on this machine can later unprotect the file.
        /// </summary>
        public static void Salvar(string base64)
        {
            try
            {
                if (string.IsNullOrEmpty(base64)) return;
                byte[] raw = Convert.FromBase64String(base64);
                if (raw.Length != 32) return;
                byte[] protegido = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                System.IO.Directory.CreateDirectory(Armazenamento.PastaDados);
                System.IO.File.WriteAllBytes(Arquivo, protegido);
            }
            catch { }
        }

        /// <summary>
        /// Returns the key as base64, or "" when it is unavailable. If unprotecting fails, for
        /// example under another Windows user or with a damaged file, the file is deleted so the
        /// next Salvar starts fresh. A wrong length returns "" but keeps the file.
        /// </summary>
        public static string Carregar()
        {
            try
            {
                if (!System.IO.File.Exists(Arquivo)) return "";
                byte[] protegido = System.IO.File.ReadAllBytes(Arquivo);
                byte[] raw = ProtectedData.Unprotect(protegido, null, DataProtectionScope.CurrentUser);
                return raw.Length == 32 ? Convert.ToBase64String(raw) : "";
            }
            catch
            {
                try { System.IO.File.Delete(Arquivo); }
                catch { }
                return "";
            }
        }

        public static void Apagar()
        {
            try
            {
                if (System.IO.File.Exists(Arquivo)) System.IO.File.Delete(Arquivo);
            }
            catch { }
        }
    }
    // ---------- Cofre local do NTSL Guard ----------
    public class CofreItem
    {
        public string Caminho;
        public string NomeOriginal;
        public long Tamanho;
        public DateTime Modificado;
        public override string ToString()
        {
            return NomeOriginal + "   (" + Math.Max(0L, Tamanho / 1024) + " KB - " + Modificado.ToString("dd/MM/yyyy HH:mm") + ")";
        }
    }

    public static class Cofre
    {
        /// <summary>
        /// Suffix that Listar uses to find vault files.
        /// </summary>
        public const string Extensao = ".ntslv";
        /// <summary>
        /// Six ASCII bytes written at the start of every vault file and checked by LerNome and
        /// Liberar before anything else is parsed.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("NTSLV1");

        public static string PastaCofre
        {
            get { return System.IO.Path.Combine(Armazenamento.PastaDados, "cofre"); }
        }

        /// <summary>
        /// Decrypted copies go here, under the system temp path. LimparTemporarios deletes the
        /// whole tree.
        /// </summary>
        public static string PastaTemporaria
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NTSLGuard2", "liberados"); }
        }

        /// <summary>
        /// Builds candidate platform profile folders under the roaming AppData path. AddPasta does
        /// not check existence; ProtegerNovos skips folders that do not exist.
        /// </summary>
        public static List<string> PastasPlataforma()
        {
            List<string> r = new List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AddPasta(r, System.IO.Path.Combine(appData, "Nelogica", "Profit", "Profile"));
            AddPasta(r, System.IO.Path.Combine(appData, "Nelogica", "BlackArrow", "Profile"));
            if (r.Count == 0)
            {
                AddPasta(r, System.IO.Path.Combine(appData, "Nelogica", "Profit"));
                AddPasta(r, System.IO.Path.Combine(appData, "Nelogica", "BlackArrow"));
            }
            return r;
        }

        /// <summary>
        /// Extends the platform folders with NTSL subfolders of Desktop, Downloads and Documents.
        /// It adds one more folder when NTSL_COFRE_TESTE is set.
        /// </summary>
        public static List<string> PastasOrigem()
        {
            List<string> pastas = PastasPlataforma();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            AddPasta(pastas, System.IO.Path.Combine(profile, "Desktop", "NTSL"));
            AddPasta(pastas, System.IO.Path.Combine(profile, "Downloads", "NTSL"));
            AddPasta(pastas, System.IO.Path.Combine(profile, "Documents", "NTSL"));
            string teste = Environment.GetEnvironmentVariable("NTSL_COFRE_TESTE");
            if (!string.IsNullOrEmpty(teste)) AddPasta(pastas, teste);
            return pastas;
        }

        /// <summary>
        /// Case-insensitive exact-string de-duplication. Paths that differ only by a trailing
        /// separator count as different.
        /// </summary>
        private static void AddPasta(List<string> pastas, string pasta)
        {
            foreach (string atual in pastas)
                if (string.Equals(atual, pasta, StringComparison.OrdinalIgnoreCase)) return;
            pastas.Add(pasta);
        }

        /// <summary>
        /// HMAC-SHA256 keyed by the server-supplied key over "NTSLVAULT|pcid|2.0" gives a 32-byte
        /// master. The same vault file thus opens only when both the key and this machine's PcId
        /// match.
        /// </summary>
        private static byte[] ChaveMestra(byte[] chaveServidor, string pcid)
        {
            using (HMACSHA256 mac = new HMACSHA256(chaveServidor))
                return mac.ComputeHash(Encoding.UTF8.GetBytes("NTSLVAULT|" + pcid + "|2.0"));
        }

        /// <summary>
        /// Splits the master into independent subkeys by label ("enc" and "mac"), so the AES key
        /// and the HMAC key are never the same bytes.
        /// </summary>
        private static byte[] Derivar(byte[] mestre, string uso)
        {
            using (HMACSHA256 mac = new HMACSHA256(mestre))
                return mac.ComputeHash(Encoding.UTF8.GetBytes(uso));
        }

        /// <summary>
        /// Returns the first 4 bytes of SHA-256 as 8 hex characters. The value goes into vault file
        /// names, so same-named files from different folders do not collide.
        /// </summary>
        private static string Hash8(string texto)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(texto));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 32 bytes is the HMAC key size assumed here, and the derived subkeys are 32 bytes for
        /// AES-256.
        /// </summary>
        private static bool ChaveOk(byte[] chave)
        {
            return chave != null && chave.Length == 32;
        }

        /// <summary>
        /// Writes a vault file laid out as Magic (6) | name length (ushort) | UTF-8 name | IV (16)
        /// | AES-256-CBC ciphertext | HMAC-SHA256 (32) over everything before it. It then deletes
        /// the source file. On success, cofre holds the vault path.
        /// </summary>
        public static bool Proteger(string arquivo, byte[] chave, string pcid, out string cofre, out string erro)
        {
            cofre = "";
            erro = "";
            try
            {
                if (!ChaveOk(chave)) { erro = "Chave do cofre ausente."; return false; }
                if (string.IsNullOrEmpty(arquivo) || !System.IO.File.Exists(arquivo)) { erro = "Arquivo nao encontrado."; return false; }

                string nome = System.IO.Path.GetFileName(arquivo);
                string ext = System.IO.Path.GetExtension(nome).ToLowerInvariant();
                // Only these two extensions are protected, matching the filter in ProtegerNovos.
                if (ext != ".aut" && ext != ".psf") { erro = "Extensao nao protegida."; return false; }

                byte[] plain = System.IO.File.ReadAllBytes(arquivo);
                byte[] mestre = ChaveMestra(chave, pcid);
                byte[] encKey = Derivar(mestre, "enc");
                byte[] macKey = Derivar(mestre, "mac");
                // A fresh random IV per file means protecting the same content twice gives
                // different ciphertext.
                byte[] iv = new byte[16];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(iv);

                byte[] cipher;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey;
                    aes.IV = iv;
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                        cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                }

                byte[] nomeBytes = Encoding.UTF8.GetBytes(nome);
                // The length is stored as a ushort, so the name must fit in 16 bits.
                if (nomeBytes.Length > 65000) { erro = "Nome de arquivo invalido."; return false; }
                byte[] corpo;
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms))
                    {
                        bw.Write(Magic);
                        // BinaryWriter writes the ushort little-endian, which Liberar decodes by
                        // hand as low byte then high byte.
                        bw.Write((ushort)nomeBytes.Length);
                        bw.Write(nomeBytes);
                        bw.Write(iv);
                        bw.Write(cipher);
                    }
                    corpo = ms.ToArray();
                }
                byte[] mac;
                // The MAC covers the header as well as the ciphertext, so tampering with the
                // stored name is also detected.
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    mac = hmac.ComputeHash(corpo);

                System.IO.Directory.CreateDirectory(PastaCofre);
                // The name has the form original name + "." + Hash8 of the lowercased full source
                // path + ".ntslv". Re-protecting a file from the same path replaces its earlier
                // vault entry.
                string destino = System.IO.Path.Combine(PastaCofre, nome + "." + Hash8(System.IO.Path.GetFullPath(arquivo).ToLowerInvariant()) + Extensao);
                // The file is written under .tmp and then moved, so a file with the final name is
                // never half-written. The old file is moved aside to .old first because File.Move on
                // .NET Framework does not overwrite.
                string tmp = destino + ".tmp";
                string antigo = destino + ".old";
                using (System.IO.FileStream fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    fs.Write(corpo, 0, corpo.Length);
                    fs.Write(mac, 0, mac.Length);
                }
                // File.Delete does not throw when the file is absent, so a missing .old is fine
                // here.
                System.IO.File.Delete(antigo);
                if (System.IO.File.Exists(destino)) System.IO.File.Move(destino, antigo);
                System.IO.File.Move(tmp, destino);

                // The original is removed only after the vault file exists. Attributes are cleared
                // so read-only files can be deleted. If deletion fails, the new vault file is
                // removed again so the content is not kept in both places, the old file is put
                // back, and the call returns false.
                try { System.IO.File.SetAttributes(arquivo, System.IO.FileAttributes.Normal); System.IO.File.Delete(arquivo); }
                catch
                {
                    // Rolls back: drops the new vault file and restores the previous one, if any,
                    // under the final name.
                    try { System.IO.File.Delete(destino); if (System.IO.File.Exists(antigo)) System.IO.File.Move(antigo, destino); }
                    catch { }
                    erro = "Nao foi possivel remover o arquivo original (pode estar em uso).";
                    return false;
                }
                // The previous version is discarded only after the source was deleted
                // successfully.
                System.IO.File.Delete(antigo);
                cofre = destino;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Recursively scans every origin folder and protects each .aut/.psf file it finds. It
        /// returns how many succeeded and collects "name: error" lines. It skips files already
        /// inside the vault or temp folders so released copies are not re-protected.
        /// </summary>
        public static int ProtegerNovos(byte[] chave, string pcid, out List<string> erros)
        {
            erros = new List<string>();
            int protegidos = 0;
            if (!ChaveOk(chave)) return 0;
            // The trailing backslash makes the prefix test match only real children, not a sibling
            // such as "cofre2".
            string cofreBase = System.IO.Path.GetFullPath(PastaCofre).TrimEnd('\\') + "\\";
            string tempBase = System.IO.Path.GetFullPath(PastaTemporaria).TrimEnd('\\') + "\\";
            foreach (string pasta in PastasOrigem())
            {
                try
                {
                    if (!System.IO.Directory.Exists(pasta)) continue;
                    // Enumeration is lazy. An access error raised while enumerating escapes to the
                    // outer catch and ends the scan of that folder.
                    foreach (string arquivo in System.IO.Directory.EnumerateFiles(pasta, "*.*", System.IO.SearchOption.AllDirectories))
                    {
                        try
                        {
                            string ext = System.IO.Path.GetExtension(arquivo).ToLowerInvariant();
                            if (ext != ".aut" && ext != ".psf") continue;
                            string atual = System.IO.Path.GetFullPath(arquivo);
                            if (atual.StartsWith(cofreBase, StringComparison.OrdinalIgnoreCase)) continue;
                            if (atual.StartsWith(tempBase, StringComparison.OrdinalIgnoreCase)) continue;
                            string destino; string err;
                            if (Proteger(arquivo, chave, pcid, out destino, out err)) protegidos++;
                            else if (!string.IsNullOrEmpty(err)) erros.Add(System.IO.Path.GetFileName(arquivo) + ": " + err);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return protegidos;
        }

        /// <summary>
        /// Lists vault files, using the name stored in each header and falling back to the vault
        /// file name. The list is sorted case-insensitively. Files that fail to read are skipped.
        /// </summary>
        public static List<CofreItem> Listar()
        {
            List<CofreItem> itens = new List<CofreItem>();
            try
            {
                if (!System.IO.Directory.Exists(PastaCofre)) return itens;
                foreach (string arquivo in System.IO.Directory.GetFiles(PastaCofre, "*" + Extensao))
                {
                    try
                    {
                        CofreItem item = new CofreItem();
                        item.Caminho = arquivo;
                        item.NomeOriginal = LerNome(arquivo);
                        if (string.IsNullOrEmpty(item.NomeOriginal)) item.NomeOriginal = System.IO.Path.GetFileName(arquivo);
                        System.IO.FileInfo info = new System.IO.FileInfo(arquivo);
                        item.Tamanho = info.Length;
                        item.Modificado = info.LastWriteTime;
                        itens.Add(item);
                    }
                    catch { }
                }
            }
            catch { }
            itens.Sort(delegate(CofreItem a, CofreItem b) { return string.Compare(a.NomeOriginal, b.NomeOriginal, StringComparison.OrdinalIgnoreCase); });
            return itens;
        }

        /// <summary>
        /// Reads only the header. It returns "" for a wrong magic, a length of 0 or over 4096, or
        /// any read error, such as a file shorter than the magic.
        /// </summary>
        private static string LerNome(string arquivo)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(arquivo, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs))
                {
                    byte[] m = br.ReadBytes(Magic.Length);
                    for (int i = 0; i < Magic.Length; i++) if (m[i] != Magic[i]) return "";
                    int len = br.ReadUInt16();
                    if (len <= 0 || len > 4096) return "";
                    byte[] nome = br.ReadBytes(len);
                    return Encoding.UTF8.GetString(nome);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reverses Proteger. It checks the magic and the name length, verifies the MAC before
        /// decrypting, and writes the plaintext under its stored name into a new temp subfolder. On
        /// success, destino is that path.
        /// </summary>
        public static bool Liberar(CofreItem item, byte[] chave, string pcid, out string destino, out string erro)
        {
            destino = "";
            erro = "";
            try
            {
                if (!ChaveOk(chave)) { erro = "Chave do cofre ausente."; return false; }
                if (item == null || !System.IO.File.Exists(item.Caminho)) { erro = "Arquivo do cofre nao encontrado."; return false; }
                byte[] data = System.IO.File.ReadAllBytes(item.Caminho);
                // 6 magic + 2 length + 16 IV + 32 MAC = 56 bytes, the smallest file whose fixed
                // parts fit.
                int minimo = Magic.Length + 2 + 16 + 32;
                if (data.Length < minimo) { erro = "Cofre corrompido."; return false; }
                int pos = 0;
                for (int i = 0; i < Magic.Length; i++) if (data[pos + i] != Magic[i]) { erro = "Formato do cofre invalido."; return false; }
                pos += Magic.Length;
                // Little-endian decode matching BinaryWriter: bytes 0x05 0x00 give 5.
                int nomeLen = data[pos] | (data[pos + 1] << 8); pos += 2;
                if (nomeLen <= 0 || nomeLen > 4096 || pos + nomeLen + 16 + 32 > data.Length) { erro = "Formato do cofre invalido."; return false; }
                string nome = Encoding.UTF8.GetString(data, pos, nomeLen); pos += nomeLen;
                if (pos + 16 + 32 > data.Length) { erro = "Formato do cofre invalido."; return false; }
                // Everything except the trailing 32 MAC bytes, exactly the bytes Proteger passed
                // to HMAC.
                byte[] corpo = new byte[data.Length - 32];
                Buffer.BlockCopy(data, 0, corpo, 0, corpo.Length);
                byte[] mac = new byte[32];
                Buffer.BlockCopy(data, data.Length - 32, mac, 0, 32);

                byte[] mestre = ChaveMestra(chave, pcid);
                byte[] macKey = Derivar(mestre, "mac");
                byte[] macCalc;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    macCalc = hmac.ComputeHash(corpo);
                int diff = 0;
                // Compares all 32 bytes with OR-accumulated XOR and no early exit, so the time
                // taken does not reveal where the first difference lies.
                for (int i = 0; i < 32; i++) diff |= mac[i] ^ macCalc[i];
                // A different PcId or server key derives a different MAC key, so files from
                // another machine or licence end here.
                if (diff != 0) { erro = "Este arquivo pertence a outro PC ou a chave nao confere."; return false; }

                byte[] iv = new byte[16];
                // pos was computed on data, but corpo shares the same offsets, so it now points at
                // the IV.
                Buffer.BlockCopy(corpo, pos, iv, 0, 16); pos += 16;
                // The ciphertext runs from after the IV to the end of corpo. If its length is not
                // a multiple of 16, or the padding is bad, a CryptographicException is raised and
                // caught below.
                byte[] cipher = new byte[corpo.Length - pos];
                Buffer.BlockCopy(corpo, pos, cipher, 0, cipher.Length);
                byte[] encKey = Derivar(mestre, "enc");
                byte[] plain;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey;
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                }
                // A new random subfolder per release lets repeated releases of the same file
                // coexist without overwriting.
                string pasta = System.IO.Path.Combine(PastaTemporaria, Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(pasta);
                // GetFileName drops any directory parts in the stored name, keeping the output
                // inside the new subfolder.
                string nomeSeguro = System.IO.Path.GetFileName(nome);
                if (string.IsNullOrEmpty(nomeSeguro)) nomeSeguro = "arquivo";
                destino = System.IO.Path.Combine(pasta, nomeSeguro);
                System.IO.File.WriteAllBytes(destino, plain);
                return true;
            }
            catch (CryptographicException) { erro = "Nao foi possivel abrir o cofre neste PC/licenca."; return false; }
            catch (Exception ex) { erro = ex.Message; return false; }
        }

        /// <summary>
        /// Deletes the whole temp tree recursively. If any file is still open the delete throws,
        /// the error is ignored, and content may remain.
        /// </summary>
        public static void LimparTemporarios()
        {
            try { if (System.IO.Directory.Exists(PastaTemporaria)) System.IO.Directory.Delete(PastaTemporaria, true); }
            catch { }
        }
    }

    /// <summary>
    /// Base window with a fixed-size, centred, dark theme. Botao builds matching flat buttons and
    /// adds them to the form.
    /// </summary>
    public class BaseForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shared palette, static and readonly, available to all derived forms.
        /// </summary>
        protected static readonly System.Drawing.Color Fundo = System.Drawing.Color.FromArgb(10, 16, 28);
        protected static readonly System.Drawing.Color Texto = System.Drawing.Color.FromArgb(235, 242, 252);
        protected static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(150, 165, 185);
        protected static readonly System.Drawing.Color Ok = System.Drawing.Color.FromArgb(0, 212, 160);
        protected static readonly System.Drawing.Color Alerta = System.Drawing.Color.FromArgb(245, 158, 11);

        public BaseForm()
        {
            this.BackColor = Fundo;
            this.ForeColor = Texto;
            this.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
        }

        /// <summary>
        /// Returns the button already added to Controls, so callers only need to attach events.
        /// </summary>
        protected System.Windows.Forms.Button Botao(string texto, int x, int y, int w, int h)
        {
            System.Windows.Forms.Button b = new System.Windows.Forms.Button();
            b.Text = texto;
            b.SetBounds(x, y, w, h);
            b.BackColor = System.Drawing.Color.FromArgb(22, 34, 52);
            b.ForeColor = Texto;
            b.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            b.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(51, 65, 85);
            this.Controls.Add(b);
            return b;
        }
    }
}
