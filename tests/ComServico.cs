/*
 * Provides the base for the plug-in's xUnit tests. xUnit builds a new instance for every test, so
 * the constructor clears the saved XmlPrefeitura responses and starts a fresh in-memory NFS-e
 * server, and Dispose shuts that server down afterwards. The static constructor writes
 * configurador.xml once, before the first instance. Helpers load example requests with the CNPJ
 * swapped, send a lot through the plug-in, and read back a tag or a saved file. Parallel runs are
 * off because every test deletes and refills the same folder under Pasta.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_bhiss.Tests
{
    /// <summary>
    /// Cada teste tem o seu stand-in do serviço numa porta livre de loopback e chama o plug-in como
    /// o hospedeiro: por IPluginSolucao, com os pedidos de example/ e o certificado de teste.
    /// </summary>
    public abstract class ComServico : IDisposable
    {
        /// <summary>
        /// Pedido replaces every occurrence of this text in an example file, so passing another
        /// cnpj yields the same request for that prestador.
        /// </summary>
        protected const String Cnpj = "11222333000181";
        /// <summary>
        /// Folder of the test assembly; configurador.xml, the exemplo files, the PFX and the
        /// XmlPrefeitura output all live under it.
        /// </summary>
        protected static readonly String Pasta = Path.GetDirectoryName(typeof(ComServico).Assembly.Location);
        protected static readonly String Ano = DateTime.Now.Year.ToString();
        protected readonly IPluginSolucao plugin = new plugins.plugin_bhiss();
        protected readonly X509Certificate2 certificado = new X509Certificate2(Path.Combine(Pasta, "certificado_teste.pfx"), "1234");
        /// <summary>
        /// Field initializers run before the constructor body, so url already holds a free port
        /// when servidor.Inicia(url) is called.
        /// </summary>
        protected readonly String url = UrlLivre();
        private readonly ServidorNfse servidor = new ServidorNfse();

        /// <summary>
        /// Overwrites any existing configurador.xml with settings for two prestadores other than
        /// Cnpj, which gets no entry.
        /// </summary>
        static ComServico()
        {
            File.WriteAllText(Path.Combine(Pasta, "configurador.xml"),
                "<configurador><prestador cnpj=\"22333444000155\"><formataNumero>nao</formataNumero></prestador>"
                + "<prestador cnpj=\"33444555000166\"><numeroNotaPrefeitura>sim</numeroNotaPrefeitura></prestador></configurador>");
        }

        protected ComServico()
        {
            // The delete is recursive, so Guardada can only see responses written during the
            // current test.
            if (Directory.Exists(Path.Combine(Pasta, "XmlPrefeitura")))
                Directory.Delete(Path.Combine(Pasta, "XmlPrefeitura"), true);
            servidor.Inicia(url);
        }

        public void Dispose()
        {
            servidor.Para();
        }

        protected static String UrlLivre()
        {
            // Port 0 lets the system pick an unused port, and stopping the listener releases it
            // for HttpListener. The trailing slash is what an HttpListener prefix requires.
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            Int32 porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return "http://127.0.0.1:" + porta + "/";
        }

        /// <summary>
        /// Uma prefeitura que responde uma só vez à operacao, com o outputXML dado.
        /// </summary>
        protected static String RespondeUmaVez(String operacao, String saida)
        {
            String endereco = UrlLivre();
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(endereco);
            ouvinte.Start();
            // The callback answers exactly one request with status 200 and then closes the
            // listener, so a second call to the same address finds nothing listening. For example,
            // saida "<a/>" is sent inside outputXML as &lt;a/&gt;.
            ouvinte.BeginGetContext(resultado =>
            {
                HttpListenerContext contexto = ouvinte.EndGetContext(resultado);
                byte[] corpo = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ws:" + operacao + "Response xmlns:ws=\"http://ws.bhiss.pbh.gov.br\"><outputXML>"
                    + SecurityElement.Escape(saida) + "</outputXML></ws:" + operacao + "Response></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
                ouvinte.Close();
            }, null);
            return endereco;
        }

        /// <summary>
        /// Um pedido de example/, com o CNPJ do prestador trocado por cnpj.
        /// </summary>
        protected static T Pedido<T>(String arquivo, String cnpj = Cnpj)
        {
            String texto = File.ReadAllText(Path.Combine(Pasta, "exemplo", arquivo)).Replace(Cnpj, cnpj);
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(texto));
        }

        protected static BeltaroEnviarLoteRpsEnvio Lote(String cnpj = Cnpj)
        {
            return Pedido<BeltaroEnviarLoteRpsEnvio>("lote.xml", cnpj);
        }

        protected String Envia(BeltaroEnviarLoteRpsEnvio lote)
        {
            String resposta = "";
            plugin.BeltaroEnviarLoteRps(lote, url, certificado, ref resposta);
            return resposta;
        }

        /// <summary>
        /// O texto do primeiro elemento tag, em qualquer namespace; null se não há.
        /// </summary>
        protected static String Valor(String xml, String tag)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The "*" namespace matches the tag in any namespace, and Item(0) is the first match
            // in document order.
            XmlNode no = doc.GetElementsByTagName(tag, "*").Item(0);
            return no == null ? null : no.InnerText;
        }

        /// <summary>
        /// A resposta da prefeitura que GravaXmlPrefeitura guardou para o prestador.
        /// </summary>
        protected static String Guardada(String arquivo, String cnpj = Cnpj)
        {
            // Throws if the plug-in saved no such file for cnpj during this test.
            return File.ReadAllText(Path.Combine(Pasta, "XmlPrefeitura", cnpj, arquivo));
        }
    }
}
