// Stand-in for the licence server, which can't be had here. It answers the validation requests
// of ServicoLicenca on 127.0.0.1 only and always refuses: never ativa, never a chave.
// Start: mono LicencaStub.exe <porta>
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace NtslGuardOffline.Stubs
{
    /// <summary>
    /// Serves requests one at a time in an endless loop: Main reads each request body as UTF-8,
    /// Responder parses it as JSON and builds the reply, which goes back as JSON; with no port
    /// argument it listens on 8080.
    /// </summary>
    public static class LicencaStub
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8080;
            System.Net.HttpListener ouvinte = new System.Net.HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            Console.WriteLine("Servidor de licencas (stand-in) ouvindo em http://127.0.0.1:" + porta + "/");
            while (true)
            {
                System.Net.HttpListenerContext ctx = ouvinte.GetContext();
                string corpo;
                using (System.IO.StreamReader leitor = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                byte[] resposta = Encoding.UTF8.GetBytes(Responder(corpo));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(resposta, 0, resposta.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// acao "validar" with a pcid is always refused; anything else gets ok=false.
        /// </summary>
        private static string Responder(string corpo)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> pedido = null;
            try { pedido = ser.DeserializeObject(corpo) as Dictionary<string, object>; }
            catch { }
            object acao = null, pcid = null;
            Dictionary<string, object> r = new Dictionary<string, object>();
            if (pedido == null || !pedido.TryGetValue("acao", out acao) || Convert.ToString(acao) != "validar"
                || !pedido.TryGetValue("pcid", out pcid) || string.IsNullOrEmpty(Convert.ToString(pcid)))
            {
                r["ok"] = false;
                r["erro"] = pedido == null ? "Pedido invalido." : "Acao ou PC ID ausente.";
                return ser.Serialize(r);
            }
            r["ok"] = true;
            r["ativa"] = false;
            r["motivo"] = "sem_licenca";
            r["status"] = "inexistente";
            r["mensagem"] = "Nenhuma licenca ativa para o PC ID " + pcid + ".";
            return ser.Serialize(r);
        }
    }
}
