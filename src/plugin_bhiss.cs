/*
 * Adapts the host's generic NFS-e types (nfsetipos) to the bhiss service types (nfse_bhiss) and
 * back, and drives the SOAP calls through NfseWSService. Each public operation pairs a
 * Converte...Envio method that builds the outgoing object with a Converte...Resposta method that
 * maps the deserialized reply, and ConverteNfse is shared by the three consultation replies. The
 * synchronous send chains BeltaroEnviarLoteRps, ConsultarSituacaoLoteRps polling and
 * BeltaroConsultarLoteRps, handing the Protocolo and Situacao between them as text cut out of the
 * XML. The converters write the note number into gsNumeroNota, and the calling operation checks it
 * afterwards to decide whether to store the raw reply, so conversion must run between resetting
 * and reading that field. Connection settings are applied to the process-wide ServicePointManager
 * before each call.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Funcoes;
using nfse_bhiss;
using nfsecomum;
using nfsetipos;
using proxy_bhiss;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao for the bhiss format. Each public Beltaro method follows the same
    /// steps in this order: convert the host request, serialize it, sign it where the operation
    /// needs it, validate it against nfse_bhiss.xsd, call NfseWSService, deserialize the reply,
    /// convert it back, and return the serialized host XML through resposta.
    /// </summary>
    public class plugin_bhiss : IPluginSolucao
    {
        /// <summary>
        /// Reported to the host by Versao; VERSAO below is only written into the log line that
        /// opens each Beltaro operation.
        /// </summary>
        const string VERSAONOVA = "5";
        const string VERSAO = "v5 24/10/2022";

        /// <summary>
        /// Passed to ValidadorXml.ValidaXML together with the nfse_bhiss.xsd file name as the
        /// namespace the outgoing document is checked against.
        /// </summary>
        const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Sent unchanged as the first argument of every NfseWSService call, next to the request
        /// body. It is a literal string, so its namespace and version never come from the request
        /// being sent.
        /// </summary>
        const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";

        /// <summary>
        /// Set to "?" by BeltaroEnviarLoteRps right before being passed by ref to
        /// ConverteEnviarLoteRpsResposta.
        /// </summary>
        private string NumeroNfse;
        /// <summary>
        /// Per-instance state shared between calls. gsXmlPrefeitura holds the last raw reply;
        /// gsNumeroNota is cleared when each reply arrives and then holds the note number that
        /// reply's conversion set, if any. Calls on one instance must not overlap.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Assigned by ConverteNfse for every converted NFS-e and by ConverteCancelarNfseResposta
        /// for a cancellation confirmation; the three consultation methods and the cancel method
        /// test it for a non-empty value after conversion.
        /// </summary>
        private string gsNumeroNota = "";

        /// <summary>
        /// Hands the VERSAONOVA constant to the host through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Logs the server certificate's name and accepts it only when SslPolicyErrors is None, so
        /// any chain or name error rejects the TLS connection. It is installed as the process-wide
        /// ServicePointManager callback by every operation except BeltaroEnviarLoteRps, so once set
        /// it also judges server certificates for unrelated HTTPS requests in the same process.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado> " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the same fixed text for production and homologation; the endpoint actually used
        /// is the url argument each operation receives.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "LINK fornecido pela prefeitura municipal";
            homologacao = "LINK fornecido pela prefeitura municipal";
        }

        /// <summary>
        /// Sends the host lot as a single GerarNfse call rather than an asynchronous lot
        /// submission. When the reply contains ListaMensagemRetorno it returns a hand-built
        /// EnviarLoteRpsResposta; otherwise it deserializes GerarNfseResposta and converts it. It
        /// neither clears gsNumeroNota nor stores the municipal XML, unlike the consultation and
        /// cancel operations.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroEnviarLoteRps " + VERSAO);

            // ConverteGerarNfseEnvio receives the whole envio as well, because its municipality
            // rule reads envio.ComplementoLote.DadosPrestador.Endereco.
            nfse_bhiss.GerarNfseEnvio gerarNfseEnvio = ConverteGerarNfseEnvio(envio.EnviarLoteRpsEnvio, envio);
            // Read from the host request, not from the converted object, and echoed later as the
            // NumeroLote item of the host response.
            String NumeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote; // pode ser alterado, converter antes

            // The 512000 is only the initial capacity; MemoryStream grows if the serialized lot is
            // larger.
            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.GerarNfseEnvio));
            l_xmlSerializer.Serialize(l_stTexto, gerarNfseEnvio);
            // Serialize leaves the position at the end, so the stream is rewound before its full
            // length is read into l_res.
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            // The bytes are decoded as UTF-8 to get the text that is logged, edited and then
            // loaded into doc.
            String enviarLoteRpsEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("ENVIO convertido\r\n" + enviarLoteRpsEnvio);

            // For endpoints whose URL contains ".pbh." every InfRps Id attribute gets an "rps:"
            // prefix, e.g. Id="R1" becomes Id="rps:R1". The edit is plain text on the exact
            // sequence InfRps Id=", and it happens before LoadXml and signing, so the signature is
            // computed over the prefixed Id.
            if (url.Contains(".pbh."))
            {
                enviarLoteRpsEnvio = enviarLoteRpsEnvio.Replace("InfRps Id=\"", "InfRps Id=\"rps:");
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(enviarLoteRpsEnvio);

            // Signing only happens when a certificate is given; without one the unsigned document
            // is still validated and sent. InfRps is signed before LoteRps, so whatever the first
            // call writes into doc is already in the document when LoteRps is signed.
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfRps", "Id", null, ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }
            // OuterXml is taken after signing, so the text sent includes whatever the signing
            // calls added to doc.
            enviarLoteRpsEnvio = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + enviarLoteRpsEnvio);

            // Schema validation runs on the signed document, immediately before the request goes
            // out.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);

            String retorno = "";

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            // These ServicePointManager settings are process-wide and affect every later .NET web
            // request, not just this call. Expect100Continue false sends the POST body without
            // waiting for an HTTP 100 response, and SecurityProtocol is forced to TLS 1.2 only.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The certificate is attached as a TLS client certificate only for https URLs; an http
            // URL sends none.
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);

            // The converted lot travels through the GerarNfse web method; header and body are both
            // passed as strings and the reply comes back as a string.
            retorno = nfseWSService.GerarNfse(CABECALHO, enviarLoteRpsEnvio);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // intercepta aqui a resposta para verificar se ocorreu erro!
            XmlDocument xmld = new XmlDocument();
            // The reply is parsed once as a plain XmlDocument, before any deserialization, only to
            // look for a service error list.
            xmld.LoadXml(retorno);
            // The "*" namespace argument matches ListaMensagemRetorno in any namespace. Matching
            // is by exact local name, so ListaMensagemRetornoLote does not count here; a lot-level
            // error goes on to deserialization and ConverteEnviarLoteRpsResposta instead.
            XmlNodeList xnlListaMensagemRetorno = xmld.GetElementsByTagName("ListaMensagemRetorno", "*");
            if (xnlListaMensagemRetorno != null)
            {
                if (xnlListaMensagemRetorno.Count > 0)  // se for > que 0, ocorreu algum erro no processamento!
                {
                    // MensagemRetorno is searched across the whole document, not only under the
                    // list found above.
                    XmlNodeList xnlMsgRetorno = xmld.GetElementsByTagName("MensagemRetorno", "*");
                    retorno = "";
                    // Defaults used when a message lacks a child element, and the whole content of
                    // the reply when there are no MensagemRetorno nodes at all.
                    String lsCodigo = "E99";
                    String lsMensagem = "Erro retornado pela Prefeitura";
                    String lsCorrecao = "Verificar erro retornado da Prefeitura";
                    foreach (XmlNode c in xnlMsgRetorno)
                    {
                        // Children are read by position, not by name: the first is taken as
                        // Codigo, the second as Mensagem, the third as Correcao. A missing child
                        // keeps the value from the previous message or the default, so with two
                        // messages where the second has only one child, the second reuses the
                        // first message's Mensagem and Correcao.
                        lsCodigo = c.ChildNodes.Item(0) == null ? lsCodigo : c.ChildNodes.Item(0).InnerText;
                        lsMensagem = c.ChildNodes.Item(1) == null ? lsMensagem : c.ChildNodes.Item(1).InnerText;
                        lsCorrecao = c.ChildNodes.Item(2) == null ? lsCorrecao : c.ChildNodes.Item(2).InnerText;
                        // Blank or whitespace-only values are replaced with fixed texts so every
                        // emitted element has content.
                        if (lsCodigo.Trim().Equals(""))
                            lsCodigo = "E99";
                        if (lsMensagem.Trim().Equals(""))
                            lsMensagem = "Não foi retornada mensagem de retorno!";
                        if (lsCorrecao.Trim().Equals(""))
                            lsCorrecao = "Verificar erro encontrado!";
                        // Each message is XML-escaped and appended in document order, so two
                        // MensagemRetorno nodes in the reply give two MensagemRetorno elements
                        // here.
                        retorno = retorno + "<MensagemRetorno><Codigo>" + SecurityElement.Escape(lsCodigo) + "</Codigo><Mensagem>" + SecurityElement.Escape(lsMensagem) + "</Mensagem><Correcao>" + SecurityElement.Escape(lsCorrecao) + "</Correcao></MensagemRetorno>";
                    }
                    // Only reached when no MensagemRetorno node exists: the loop never ran,
                    // retorno is still empty, and one element with the three default texts is
                    // written.
                    if (retorno == "")
                    {
                        retorno = "<MensagemRetorno><Codigo>" + lsCodigo + "</Codigo><Mensagem>" + lsMensagem + "</Mensagem><Correcao>" + lsCorrecao + "</Correcao></MensagemRetorno>";
                    }

                    // This error reply is built by hand rather than through the serializer. It
                    // carries no Protocolo, so BeltaroEnviarLoteRpsSincrono stops after it.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    // Returning here skips deserialization and ConverteEnviarLoteRpsResposta, so
                    // NumeroLote and DataRecebimento are not filled either.
                    return;
                }
            }

            // The raw reply is turned back into a UTF-8 stream so XmlSerializer can map it to
            // GerarNfseResposta; a reply whose root does not match that type makes Deserialize
            // throw InvalidOperationException.
            l_stTexto = new MemoryStream(512000);
            l_res = Encoding.UTF8.GetBytes(retorno);
            l_stTexto.Write(l_res, 0, l_res.Length);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.GerarNfseResposta));
            nfse_bhiss.GerarNfseResposta gerarNfseResposta = (nfse_bhiss.GerarNfseResposta)l_xmlSerializer.Deserialize(l_stTexto);


            NumeroNfse = "?";
            // Builds the host response from the GerarNfse reply and the NumeroLote captured before
            // the call.
            nfsetipos.EnviarLoteRpsResposta enviarLoteRpsResposta = ConverteEnviarLoteRpsResposta(gerarNfseResposta, NumeroLote, ref NumeroNfse);

            // The host response is serialized the same way as the request, and resposta receives
            // the resulting text.
            l_stTexto = new MemoryStream(512000);
            l_xmlSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            l_xmlSerializer.Serialize(l_stTexto, enviarLoteRpsResposta);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            resposta = System.Text.Encoding.UTF8.GetString(l_res);

        }

        /// <summary>
        /// Sends the lot, then, when the reply holds a Protocolo, polls the lot situation up to
        /// tentativas times, intervalo seconds apart, and finally either reports the lot as not
        /// processed or fetches it through BeltaroConsultarLoteRps. resposta is overwritten at each
        /// stage, so the host sees only the last one.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, Int32 tentativas, Int32 intervalo, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroEnviarLoteRpsSincrono " + VERSAO);

            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            // The Protocolo test is a plain substring search on the serialized text. Without one,
            // as in the hand-built error reply, Replace renames both the opening and closing
            // EnviarLoteRpsResposta tags, so the host receives the errors under
            // ConsultarLoteRpsResposta.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
                return;
            }

            // 11 is the length of "<Protocolo>", so iInicio points just past the opening tag; for
            // "<Protocolo>ABC</Protocolo>" the substring is "ABC". Only the first occurrence is
            // used.
            Int32 iInicio = resposta.IndexOf("<Protocolo>") + 11;
            Int32 iFim = resposta.IndexOf("</Protocolo>");
            String lsProtocolo = resposta.Substring(iInicio, (iFim - iInicio));

            // A host-style consultation request is built from the original lot's prestador
            // CpfCnpj, inscrição and the new Protocolo; the same object feeds every
            // ConsultarSituacaoLoteRps call and the final BeltaroConsultarLoteRps.
            BeltaroConsultarLoteRpsEnvio BeltaroConsultarLoteRpsEnvio = new BeltaroConsultarLoteRpsEnvio();
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            BeltaroConsultarLoteRpsEnvio.ConsultarLoteRpsEnvio.Protocolo = lsProtocolo;

            // This starting value also decides the outcome when tentativas is 0 or negative: the
            // loop never runs, "1" remains, and resposta becomes Rotinas.LoteNaoProcessado().
            String lsSituacao = "1"; // lote não processado

            // Each attempt sends a fresh situation query, and a Situacao of 3 or 4 ends polling at
            // once. Otherwise the thread sleeps intervalo seconds, also after the last attempt, so
            // tentativas 3 with intervalo 5 can block for 15 seconds of sleep plus three calls.
            for (int i = 0; i < tentativas; i++)
            {
                resposta = ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio, url, certificado);
                // 10 is the length of "<Situacao>"; the text between the first opening and closing
                // tags is taken as is. A reply without that tag leaves iFim at -1, and Substring
                // throws ArgumentOutOfRangeException.
                iInicio = resposta.IndexOf("<Situacao>") + 10;
                iFim = resposta.IndexOf("</Situacao>");
                lsSituacao = resposta.Substring(iInicio, (iFim - iInicio));
                Log.WriteLine("Situacao: " + lsSituacao);
                if ((lsSituacao.Equals("3")) || (lsSituacao.Equals("4")))
                    break;
                Thread.Sleep(intervalo * 1000);
            }
            // Both "1" and "2" count as not processed. Any other final value, including values
            // outside 1 to 4, leads to the full BeltaroConsultarLoteRps, whose resposta replaces
            // the situation reply.
            if ((lsSituacao.Equals("1")) || (lsSituacao.Equals("2")))
                resposta = Rotinas.LoteNaoProcessado();
            else
                BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio, url, certificado, ref resposta);
        }


        /// <summary>
        /// Queries a lot by Protocolo without signing, and converts the reply through
        /// ConverteConsultarLoteRpsResposta, which chooses Situacao 3 or 4 from the reply's item
        /// type. When conversion produced an NFS-e number, the raw reply is stored through
        /// GravaXmlPrefeituraConsulta under the prestador's CpfCnpj.Item. It is also the last step
        /// of BeltaroEnviarLoteRpsSincrono.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroConsultarLoteRps " + VERSAO);

            // Only the prestador's CpfCnpj.Item, inscrição and Protocolo are carried into the
            // bhiss request.
            nfse_bhiss.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarLoteRpsEnvio));
            l_xmlSerializer.Serialize(l_stTexto, consultarLoteRpsEnvio);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            String xmlEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            // No signature is added for this query; validation runs on the unsigned document.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);

            String retorno = "";

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            // The certificate callback is assigned on the process-wide ServicePointManager, like
            // the other two settings, so from here on ValidaCertificado decides for every HTTPS
            // server certificate in the process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            retorno = nfseWSService.ConsultarLoteRps(CABECALHO, xmlEnvio);

            Log.WriteLine("RESPOSTA\r\n" + retorno);
            // The raw reply is kept before deserialization so the stored XML is exactly what the
            // service sent. gsNumeroNota is cleared before conversion because ConverteNfse sets
            // it; without the reset, an error reply here could be saved under the number left by
            // an earlier call.
            gsXmlPrefeitura = retorno;
            gsNumeroNota = "";

            l_stTexto = new MemoryStream(512000);
            l_res = Encoding.UTF8.GetBytes(retorno);
            l_stTexto.Write(l_res, 0, l_res.Length);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarLoteRpsResposta));
            // Deserialization expects ConsultarLoteRpsResposta as the root type.
            nfse_bhiss.ConsultarLoteRpsResposta consultarLoteRpsResposta = (nfse_bhiss.ConsultarLoteRpsResposta)l_xmlSerializer.Deserialize(l_stTexto);

            // ConverteNfse runs inside this call for a successful lot, which is what fills
            // gsNumeroNota for the check below.
            nfsetipos.ConsultarLoteRpsResposta BeltaroConsultarLoteRpsResposta = ConverteConsultarLoteRpsResposta(consultarLoteRpsResposta);

            l_stTexto = new MemoryStream(512000);
            l_xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            l_xmlSerializer.Serialize(l_stTexto, BeltaroConsultarLoteRpsResposta);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            resposta = System.Text.Encoding.UTF8.GetString(l_res);


            // Saving is tied to gsNumeroNota: only replies whose conversion reached ConverteNfse
            // are written, and error replies leave it empty so nothing is stored.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }

        }

        //Esse metodo eh utilizado para nfs-e e cancelamento
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroConsultarNfseRps " + VERSAO);

            // The RPS number goes through FormataNumero unless the configurator answers "nao" for
            // this prestador; the query is validated but not signed.
            nfse_bhiss.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarNfseRpsEnvio));
            l_xmlSerializer.Serialize(l_stTexto, consultarNfseRpsEnvio);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            String xmlEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);

            String retorno = "";

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            // Same process-wide connection settings as the other consultation operations, applied
            // again before this call.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            // ConsultarNfsePorRps answers with either a message list or a single CompNfse, and
            // ConverteConsultarNfseRpsResposta handles both.
            retorno = nfseWSService.ConsultarNfsePorRps(CABECALHO, xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + retorno);
            gsXmlPrefeitura = retorno;
            // Reset before conversion so gsNumeroNota reflects only this reply.
            gsNumeroNota = "";

            l_stTexto = new MemoryStream(512000);
            l_res = Encoding.UTF8.GetBytes(retorno);
            l_stTexto.Write(l_res, 0, l_res.Length);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarNfseRpsResposta));
            // Deserialization expects ConsultarNfseRpsResposta as the root type.
            nfse_bhiss.ConsultarNfseRpsResposta consultarNfseRpsResposta = (nfse_bhiss.ConsultarNfseRpsResposta)l_xmlSerializer.Deserialize(l_stTexto);

            nfsetipos.ConsultarNfseRpsResposta BeltaroConsultarNfseRpsResposta = ConverteConsultarNfseRpsResposta(consultarNfseRpsResposta);

            l_stTexto = new MemoryStream(512000);
            l_xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            l_xmlSerializer.Serialize(l_stTexto, BeltaroConsultarNfseRpsResposta);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            resposta = System.Text.Encoding.UTF8.GetString(l_res);

            Log.WriteLine("RESPOSTA convertida\r\n" + retorno);

            if (gsNumeroNota != "")
            {
                // Stored under the prestador's CpfCnpj.Item with the raw NFS-e number from the
                // reply, not the possibly reformatted number that ConverteNfse placed in resposta.
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Receives a range request but sends only the range's initial NFS-e number, and the
        /// converted reply holds at most one note.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroConsultarNfse " + VERSAO);

            // The host request lives in ConsultarNfseFaixaEnvio; ConverteConsultarNfseEnvio uses
            // only Faixa.NumeroNfseInicial from it.
            nfse_bhiss.ConsultarNfseEnvio consultarNfseEnvio = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarNfseEnvio));
            l_xmlSerializer.Serialize(l_stTexto, consultarNfseEnvio);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            String xmlEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);

            String retorno = "";

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            // ConsultarNfse answers with either a message list or a single NFS-e wrapper, both
            // handled by ConverteConsultarNfseResposta.
            retorno = nfseWSService.ConsultarNfse(CABECALHO, xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + retorno);
            gsXmlPrefeitura = retorno;
            // Reset before conversion so a message-list reply leaves nothing to store.
            gsNumeroNota = "";

            l_stTexto = new MemoryStream(512000);
            l_res = Encoding.UTF8.GetBytes(retorno);
            l_stTexto.Write(l_res, 0, l_res.Length);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarNfseResposta));
            nfse_bhiss.ConsultarNfseResposta consultarNfseResposta = (nfse_bhiss.ConsultarNfseResposta)l_xmlSerializer.Deserialize(l_stTexto);

            // The bhiss ConsultarNfseResposta is mapped into the host's range response type.
            nfsetipos.ConsultarNfseFaixaResposta BeltaroConsultarNfseResposta = ConverteConsultarNfseResposta(consultarNfseResposta);

            l_stTexto = new MemoryStream(512000);
            l_xmlSerializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            l_xmlSerializer.Serialize(l_stTexto, BeltaroConsultarNfseResposta);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            resposta = System.Text.Encoding.UTF8.GetString(l_res);

            Log.WriteLine("RESPOSTA convertida\r\n" + retorno);
            if (gsNumeroNota != "")
            {
                // Stored under the prestador's CpfCnpj.Item from the range request, with the raw
                // number taken from the reply.
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels one NFS-e: the request is serialized, its xsi and xsd declarations removed,
        /// signed on InfPedidoCancelamento when a certificate is given, validated and sent. The
        /// municipal XML is stored through GravaXmlPrefeituraCancelamento only when the reply
        /// converts to a cancellation confirmation.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_bhiss BeltaroCancelarNfse " + VERSAO);

            // CodigoCancelamento becomes text and the NFS-e number may pass through FormataNumero,
            // depending on the configurator answer for the Cnpj.
            nfse_bhiss.CancelarNfseEnvio cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.CancelarNfseEnvio));
            l_xmlSerializer.Serialize(l_stTexto, cancelarNfseEnvio);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            String xmlEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            // Removes the two namespace declarations XmlSerializer writes on the root, by exact
            // text. Replace matches only that precise sequence of attributes and spacing; any
            // other form is left in place.
            xmlEnvio = xmlEnvio.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                // xmlEnvio is refreshed only after signing; without a certificate the stripped,
                // unsigned text is what gets sent, while doc is what gets validated.
                xmlEnvio = doc.OuterXml;
            }
            Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);

            String retorno = "";

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;

            // CancelarNfse returns either a message list or a cancellation result, both handled by
            // ConverteCancelarNfseResposta.
            retorno = nfseWSService.CancelarNfse(CABECALHO, xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + retorno);
            gsXmlPrefeitura = retorno;
            // Reset before conversion; only a confirmation in the reply sets it again.
            gsNumeroNota = "";

            l_stTexto = new MemoryStream(512000);
            l_res = Encoding.UTF8.GetBytes(retorno);
            l_stTexto.Write(l_res, 0, l_res.Length);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.CancelarNfseResposta));
            // Deserialization expects CancelarNfseResposta as the root type.
            nfse_bhiss.CancelarNfseResposta cancelarNfseResposta = (nfse_bhiss.CancelarNfseResposta)l_xmlSerializer.Deserialize(l_stTexto);

            nfsetipos.CancelarNfseResposta BeltaroCancelarNfseResposta = ConverteCancelarNfseResposta(cancelarNfseResposta);

            l_stTexto = new MemoryStream(512000);
            l_xmlSerializer = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            l_xmlSerializer.Serialize(l_stTexto, BeltaroCancelarNfseResposta);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            resposta = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("RESPOSTA convertida\r\n" + retorno);

            if (gsNumeroNota != "")
            {
                // The cancellation XML is keyed by the CpfCnpj.Item of the NFS-e named in the
                // request and by the number returned in the service's confirmation.
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }


        /// <summary>
        /// Returns the raw reply without schema validation or conversion; the caller extracts
        /// Situacao by text search. The TLS version used is whatever
        /// ServicePointManager.SecurityProtocol holds in the process at this point. In the
        /// synchronous flow, BeltaroEnviarLoteRps set it just before.
        /// </summary>
        private String ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Builds the bhiss situation query directly from the host consultation request,
            // without a separate Converte method.
            nfse_bhiss.ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new nfse_bhiss.ConsultarSituacaoLoteRpsEnvio();
            consultarSituacaoLoteRpsEnvio.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
            // Prestador.Cnpj is filled from CpfCnpj.Item without looking at ItemElementName.
            consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            consultarSituacaoLoteRpsEnvio.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            // Serialized the same way as the other requests but neither signed nor
            // schema-validated before sending.
            Stream l_stTexto = new MemoryStream(512000);
            XmlSerializer l_xmlSerializer = new XmlSerializer(typeof(nfse_bhiss.ConsultarSituacaoLoteRpsEnvio));
            l_xmlSerializer.Serialize(l_stTexto, consultarSituacaoLoteRpsEnvio);
            l_stTexto.Seek(0, SeekOrigin.Begin);
            byte[] l_res = new byte[l_stTexto.Length];
            l_stTexto.Read(l_res, 0, (Int32)l_stTexto.Length);
            String enviarSituacaoLoteRpsEnvio = System.Text.Encoding.UTF8.GetString(l_res);
            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + enviarSituacaoLoteRpsEnvio);

            NfseWSService nfseWSService = new NfseWSService();
            nfseWSService.Url = url;

            // Only the certificate callback and Expect100Continue are assigned here;
            // SecurityProtocol keeps whatever value the process already holds.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
            if (url.StartsWith("https"))
                nfseWSService.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;

            // The reply string is logged and returned unchanged; the caller parses Situacao out of
            // it.
            String resposta = nfseWSService.ConsultarSituacaoLoteRps(CABECALHO, enviarSituacaoLoteRpsEnvio);
            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resposta);

            return resposta;
        }


        /// <summary>
        /// Maps a host lot to the bhiss EnviarLoteRpsEnvio layout with the same field mapping as
        /// ConverteGerarNfseEnvio, but it formats each RPS number with FormataNumero, requires a
        /// Tomador on every RPS, always copies tomador identification, email and CEP, and applies
        /// no municipality rule to NaturezaOperacao.
        /// </summary>
        private nfse_bhiss.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            nfse_bhiss.EnviarLoteRpsEnvio dest = new nfse_bhiss.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_bhiss.tcLoteRps();
            dest.LoteRps.Id = orig.LoteRps.Id;
            dest.LoteRps.versao = "1.00";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // QuantidadeRps sizes ListaRps and bounds the loop, so the host ListaRps must hold at
            // least that many entries; entries beyond it are ignored.
            dest.LoteRps.ListaRps = new nfse_bhiss.tcRps[dest.LoteRps.QuantidadeRps];
            for (int j = 0; j < dest.LoteRps.QuantidadeRps; j++)
            {
                nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = orig.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfRps rpsOrig = declaracao.Rps;
                nfsetipos.tcDadosServico servicoOrig = declaracao.Servico;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;

                dest.LoteRps.ListaRps[j] = new nfse_bhiss.tcRps();
                dest.LoteRps.ListaRps[j].InfRps = new nfse_bhiss.tcInfRps();
                nfse_bhiss.tcInfRps infRps = dest.LoteRps.ListaRps[j].InfRps;
                infRps.Servico = new nfse_bhiss.tcDadosServico();
                nfse_bhiss.tcDadosServico servico = infRps.Servico;

                infRps.Id = rpsOrig.Id;
                infRps.IdentificacaoRps = new nfse_bhiss.tcIdentificacaoRps();
                // A number longer than nine characters loses its first four, e.g. "1234567890" is
                // sent as "567890".
                infRps.IdentificacaoRps.Numero = FormataNumero(rpsOrig.IdentificacaoRps.Numero);
                infRps.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                infRps.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                infRps.DataEmissao = rpsOrig.DataEmissao;
                // ExigibilidadeISS 1 or 4 gives NaturezaOperacao 1, 2 or 3 gives 3, 5 gives 4, 6
                // gives 5 and 7 gives 6; any other value leaves NaturezaOperacao at its default.
                switch (servicoOrig.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        infRps.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        infRps.NaturezaOperacao = 3;
                        break;
                    case 5:
                        infRps.NaturezaOperacao = 4;
                        break;
                    case 6:
                        infRps.NaturezaOperacao = 5;
                        break;
                    case 7:
                        infRps.NaturezaOperacao = 6;
                        break;
                }
                infRps.RegimeEspecialTributacaoSpecified = declaracao.RegimeEspecialTributacaoSpecified;
                infRps.RegimeEspecialTributacao = declaracao.RegimeEspecialTributacao;
                infRps.OptanteSimplesNacional = declaracao.OptanteSimplesNacional;
                infRps.IncentivadorCultural = declaracao.IncentivoFiscal;
                infRps.Status = rpsOrig.Status;

                if (rpsOrig.RpsSubstituido != null)
                {
                    infRps.RpsSubstituido = new nfse_bhiss.tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsOrig.RpsSubstituido.Numero;
                    infRps.RpsSubstituido.Serie = rpsOrig.RpsSubstituido.Serie;
                    infRps.RpsSubstituido.Tipo = rpsOrig.RpsSubstituido.Tipo;
                }

                servico.Valores = new nfse_bhiss.tcValores();
                nfse_bhiss.tcValores valores = servico.Valores;
                valores.ValorServicos = valoresOrig.ValorServicos;
                valores.ValorDeducoes = valoresOrig.ValorDeducoes;
                valores.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valores.ValorPis = valoresOrig.ValorPis;
                valores.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valores.ValorCofins = valoresOrig.ValorCofins;
                valores.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valores.ValorInss = valoresOrig.ValorInss;
                valores.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valores.ValorIr = valoresOrig.ValorIr;
                valores.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valores.ValorCsll = valoresOrig.ValorCsll;
                valores.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                valores.IssRetido = servicoOrig.IssRetido;
                valores.ValorIss = valoresOrig.ValorIss;
                valores.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                valores.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;

                // BaseCalculo is always sent and recomputed here: ValorServicos minus
                // ValorDeducoes and DescontoIncondicionado when each is specified.
                valores.BaseCalculoSpecified = true;
                valores.BaseCalculo = valoresOrig.ValorServicos;
                if (valoresOrig.ValorDeducoesSpecified)
                {
                    valores.BaseCalculo = valores.BaseCalculo - valoresOrig.ValorDeducoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valores.BaseCalculo = valores.BaseCalculo - valoresOrig.DescontoIncondicionado;
                }
                // The host value is divided by 100, e.g. 5 becomes 0.05.
                valores.Aliquota = valoresOrig.Aliquota / 100;
                valores.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                // ValorIssRetido mirrors ValorIss only when IssRetido is 1; any other value sends
                // 0 with the element left out.
                if (servicoOrig.IssRetido == 1)
                {
                    valores.ValorIssRetidoSpecified = true;
                    valores.ValorIssRetido = valores.ValorIss;
                }
                else
                {
                    valores.ValorIssRetidoSpecified = false;
                    valores.ValorIssRetido = 0;
                }
                // ValorLiquidoNfse starts from ValorServicos minus the retained ISS and drops each
                // specified federal retention, OutrasRetencoes and both discounts; ValorDeducoes
                // is not subtracted.
                valores.ValorLiquidoNfseSpecified = true;
                valores.ValorLiquidoNfse = (valoresOrig.ValorServicos - valores.ValorIssRetido);
                if (valoresOrig.ValorPisSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorPis;
                }
                if (valoresOrig.ValorCofinsSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorCofins;
                }
                if (valoresOrig.ValorInssSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorInss;
                }
                if (valoresOrig.ValorIrSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorIr;
                }
                if (valoresOrig.ValorCsllSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorCsll;
                }
                if (valoresOrig.OutrasRetencoesSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.OutrasRetencoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.DescontoIncondicionado;
                }
                if (valoresOrig.DescontoCondicionadoSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.DescontoCondicionado;
                }
                valores.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                valores.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;

                servico.ItemListaServico = servicoOrig.ItemListaServico;
                servico.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servico.CodigoCnae = servicoOrig.CodigoCnae;
                servico.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servico.Discriminacao = servicoOrig.Discriminacao;
                servico.CodigoMunicipio = servicoOrig.CodigoMunicipio;

                infRps.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
                infRps.Prestador.Cnpj = declaracao.Prestador.CpfCnpj.Item;
                infRps.Prestador.InscricaoMunicipal = declaracao.Prestador.InscricaoMunicipal;

                infRps.Tomador = new nfse_bhiss.tcDadosTomador();
                nfse_bhiss.tcDadosTomador tomador = infRps.Tomador;
                // declaracao.Tomador must be non-null here, since its members are read without a
                // check.
                nfsetipos.tcDadosTomador tomadorOrig = declaracao.Tomador;
                if (tomadorOrig.IdentificacaoTomador != null)
                {
                    tomador.IdentificacaoTomador = new nfse_bhiss.tcIdentificacaoTomador();
                    if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomador.IdentificacaoTomador.CpfCnpj = new nfse_bhiss.tcCpfCnpj();
                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf)
                        {
                            tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_bhiss.ItemChoiceType.Cpf;
                        }
                        else
                        {
                            tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_bhiss.ItemChoiceType.Cnpj;
                        }
                        tomador.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomador.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }
                tomador.RazaoSocial = tomadorOrig.RazaoSocial;

                if (tomadorOrig.Endereco != null)
                {
                    tomador.Endereco = new nfse_bhiss.tcEndereco();
                    tomador.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                    tomador.Endereco.Numero = tomadorOrig.Endereco.Numero;
                    tomador.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                    tomador.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                    tomador.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                    tomador.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                    tomador.Endereco.Uf = tomadorOrig.Endereco.Uf;
                    tomador.Endereco.CepSpecified = true;
                    // The CEP string is parsed as given, so it must contain only digits for
                    // Int32.Parse to succeed; a hyphenated CEP throws FormatException here.
                    tomador.Endereco.Cep = Int32.Parse(tomadorOrig.Endereco.Cep);
                }

                if (tomadorOrig.Contato != null)
                {
                    tomador.Contato = new nfse_bhiss.tcContato();
                    tomador.Contato.Telefone = tomadorOrig.Contato.Telefone;
                    tomador.Contato.Email = tomadorOrig.Contato.Email;
                }
                // No intermediary is sent, whatever the host request holds.
                infRps.IntermediarioServico = null;
            }

            return dest;
        }

        /// <summary>
        /// Builds the GerarNfse request BeltaroEnviarLoteRps actually sends: one tcLoteRps3 with an
        /// InfRps per host RPS. Beyond the plain field copy it recomputes BaseCalculo and
        /// ValorLiquidoNfse, scales Aliquota, trims tomador data for a tomador whose UF is "EX",
        /// and may override NaturezaOperacao and the service CodigoMunicipio from the tomador's and
        /// prestador's municipalities.
        /// </summary>
        private nfse_bhiss.GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {

            nfse_bhiss.GerarNfseEnvio dest = new nfse_bhiss.GerarNfseEnvio();

            dest.LoteRps = new nfse_bhiss.tcLoteRps3();
            dest.LoteRps.Id = orig.LoteRps.Id;
            dest.LoteRps.versao = "1.00";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // QuantidadeRps sizes ListaRps and drives the loop, so the host ListaRps needs at
            // least that many entries.
            dest.LoteRps.ListaRps = new nfse_bhiss.tcRps[dest.LoteRps.QuantidadeRps];
            for (int j = 0; j < dest.LoteRps.QuantidadeRps; j++)
            {
                dest.LoteRps.ListaRps[j] = new nfse_bhiss.tcRps();
                dest.LoteRps.ListaRps[j].InfRps = new nfse_bhiss.tcInfRps();
                nfse_bhiss.tcInfRps infRps = dest.LoteRps.ListaRps[j].InfRps;
                nfsetipos.tcInfRps rpsOrig = orig.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = orig.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;
                infRps.Servico = new nfse_bhiss.tcDadosServico();
                nfse_bhiss.tcDadosServico servico = infRps.Servico;
                nfsetipos.tcDadosServico servicoOrig = declaracao.Servico;

                infRps.Id = rpsOrig.Id;
                infRps.IdentificacaoRps = new nfse_bhiss.tcIdentificacaoRps();
                // The RPS number is copied unformatted here, unlike ConverteEnviarLoteRpsEnvio and
                // the query converters, so a number of any length reaches the service whole.
                infRps.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                infRps.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                infRps.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                infRps.DataEmissao = rpsOrig.DataEmissao;
                // Same mapping as in ConverteEnviarLoteRpsEnvio; the municipality block at the end
                // of the loop may later replace the result with 2.
                switch (servicoOrig.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        infRps.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        infRps.NaturezaOperacao = 3;
                        break;
                    case 5:
                        infRps.NaturezaOperacao = 4;
                        break;
                    case 6:
                        infRps.NaturezaOperacao = 5;
                        break;
                    case 7:
                        infRps.NaturezaOperacao = 6;
                        break;
                }
                infRps.RegimeEspecialTributacaoSpecified = declaracao.RegimeEspecialTributacaoSpecified;
                infRps.RegimeEspecialTributacao = declaracao.RegimeEspecialTributacao;
                infRps.OptanteSimplesNacional = declaracao.OptanteSimplesNacional;
                infRps.IncentivadorCultural = declaracao.IncentivoFiscal;
                infRps.Status = rpsOrig.Status;

                if (rpsOrig.RpsSubstituido != null)
                {
                    infRps.RpsSubstituido = new nfse_bhiss.tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsOrig.RpsSubstituido.Numero;
                    infRps.RpsSubstituido.Serie = rpsOrig.RpsSubstituido.Serie;
                    infRps.RpsSubstituido.Tipo = rpsOrig.RpsSubstituido.Tipo;
                }

                servico.Valores = new nfse_bhiss.tcValores();
                nfse_bhiss.tcValores valores = servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                valores.ValorServicos = valoresOrig.ValorServicos;
                valores.ValorDeducoes = valoresOrig.ValorDeducoes;
                valores.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valores.ValorPis = valoresOrig.ValorPis;
                valores.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valores.ValorCofins = valoresOrig.ValorCofins;
                valores.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valores.ValorInss = valoresOrig.ValorInss;
                valores.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valores.ValorIr = valoresOrig.ValorIr;
                valores.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valores.ValorCsll = valoresOrig.ValorCsll;
                valores.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;

                // IssRetido is copied before the ValorIssRetido decision and before the
                // municipality rule, both of which read it.
                servico.Valores.IssRetido = servicoOrig.IssRetido;
                // ValorIss has to be copied before the retained-ISS branch below, which reads
                // valores.ValorIss, not the host value.
                valores.ValorIss = valoresOrig.ValorIss;
                valores.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                valores.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;

                valores.BaseCalculoSpecified = true; // conforme orientado no NT005_-_CTM
                                                   // vamos recalcular base de cálculo, antes do calculo do ISS
                valores.BaseCalculo = valoresOrig.ValorServicos;

                // Example: ValorServicos 1000.00 with ValorDeducoes 100.00 and
                // DescontoIncondicionado 50.00, both specified, gives BaseCalculo 850.00.
                // DescontoCondicionado and the retentions never change BaseCalculo.
                if (valoresOrig.ValorDeducoesSpecified)
                {
                    valores.BaseCalculo = valores.BaseCalculo - valoresOrig.ValorDeducoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valores.BaseCalculo = valores.BaseCalculo - valoresOrig.DescontoIncondicionado;
                }
                // Scaled by 100 as in ConverteEnviarLoteRpsEnvio: 5 becomes 0.05;
                // AliquotaSpecified is copied unchanged.
                valores.Aliquota = valoresOrig.Aliquota / 100;
                valores.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                // Only IssRetido 1 marks ISS as retained; a value such as 2 sends ValorIssRetido 0
                // with the element left out.
                if (servicoOrig.IssRetido == 1)
                {
                    valores.ValorIssRetidoSpecified = true;
                    valores.ValorIssRetido = valores.ValorIss;
                }
                else
                {
                    valores.ValorIssRetidoSpecified = false;
                    valores.ValorIssRetido = 0;
                }
                valores.ValorLiquidoNfseSpecified = true; // ValorLiquidoNfse tem que ser informado
                // Example: ValorServicos 1000.00, IssRetido 1 with ValorIss 50.00, ValorPis 6.50,
                // ValorCofins 30.00 and DescontoCondicionado 10.00 specified give 1000 - 50 - 6.50
                // - 30 - 10 = 903.50. ValorDeducoes is never subtracted from the net value.
                valores.ValorLiquidoNfse = (valoresOrig.ValorServicos - valores.ValorIssRetido);
                if (valoresOrig.ValorPisSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorPis;
                }
                if (valoresOrig.ValorCofinsSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorCofins;
                }
                if (valoresOrig.ValorInssSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorInss;
                }
                if (valoresOrig.ValorIrSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorIr;
                }
                if (valoresOrig.ValorCsllSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.ValorCsll;
                }
                if (valoresOrig.OutrasRetencoesSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.OutrasRetencoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.DescontoIncondicionado;
                }
                if (valoresOrig.DescontoCondicionadoSpecified)
                {
                    valores.ValorLiquidoNfse = valores.ValorLiquidoNfse - valoresOrig.DescontoCondicionado;
                }

                // The discounts are copied after the two sums; those sums read valoresOrig, so
                // this order does not change the results.
                valores.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                valores.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;

                //incorporar item do codigo fiscal(LC116)
                servico.ItemListaServico = servicoOrig.ItemListaServico;

                servico.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servico.CodigoCnae = servicoOrig.CodigoCnae;

                servico.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servico.Discriminacao = servicoOrig.Discriminacao;
                // CodigoMunicipio may be replaced by the tomador's municipality in the rule at the
                // end of the loop.
                servico.CodigoMunicipio = servicoOrig.CodigoMunicipio;

                // Prestador.Cnpj takes CpfCnpj.Item without checking whether it is a CPF or a
                // CNPJ.
                infRps.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
                infRps.Prestador.Cnpj = declaracao.Prestador.CpfCnpj.Item;
                infRps.Prestador.InscricaoMunicipal = declaracao.Prestador.InscricaoMunicipal;

                // With no Tomador in the host RPS, no Tomador element is sent and the municipality
                // rule below is skipped, so NaturezaOperacao keeps the switch result.
                if (declaracao.Tomador != null)
                {
                    infRps.Tomador = new nfse_bhiss.tcDadosTomador();
                    nfse_bhiss.tcDadosTomador tomador = infRps.Tomador;
                    nfsetipos.tcDadosTomador tomadorOrig = declaracao.Tomador;
                    if (tomadorOrig.IdentificacaoTomador != null)
                    {
                        // The whole IdentificacaoTomador is omitted when the tomador's UF is "EX";
                        // a tomador without an address counts as not foreign.
                        if (MontaTagEstrangeiro(declaracao.Tomador.Endereco?.Uf))
                        {
                            tomador.IdentificacaoTomador = new nfse_bhiss.tcIdentificacaoTomador();
                            if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                            {
                                tomador.IdentificacaoTomador.CpfCnpj = new nfse_bhiss.tcCpfCnpj();
                                if (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf)
                                {
                                    tomador.IdentificacaoTomador.CpfCnpj.ItemElementName
                                        = nfse_bhiss.ItemChoiceType.Cpf;
                                }
                                else
                                {
                                    tomador.IdentificacaoTomador.CpfCnpj.ItemElementName
                                        = nfse_bhiss.ItemChoiceType.Cnpj;
                                }
                                tomador.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            tomador.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    // RazaoSocial is copied even when the identification block was dropped for a
                    // tomador with UF "EX".
                    tomador.RazaoSocial = tomadorOrig.RazaoSocial;

                    if (tomadorOrig.Endereco != null)
                    {
                        // The address is copied for every tomador with an Endereco, including UF
                        // "EX"; only the CEP depends on the UF.
                        tomador.Endereco = new nfse_bhiss.tcEndereco();
                        tomador.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                        tomador.Endereco.Numero = tomadorOrig.Endereco.Numero;
                        tomador.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                        tomador.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                        tomador.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                        tomador.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                        tomador.Endereco.Uf = tomadorOrig.Endereco.Uf;

                        // For UF "EX" CepSpecified stays at its default false, so no Cep element
                        // is written.
                        if (MontaTagEstrangeiro(declaracao.Tomador.Endereco.Uf))
                        {
                            tomador.Endereco.CepSpecified = true;
                            // The hyphen is dropped; an empty or non-numeric CEP is logged and left
                            // out. A numeric CEP loses its leading zeros as an int: "01001-000"
                            // becomes 1001000.
                            try
                            {
                                tomador.Endereco.Cep = Int32.Parse(tomadorOrig.Endereco.Cep.Replace("-", ""));
                            }
                            catch
                            {
                                Log.WriteLine("ERRO: CEP do tomador não informado.");
                                tomador.Endereco.CepSpecified = false;
                            }
                        }
                    }

                    // Telefone is always copied; Email is left out when the UF is "EX", and a
                    // tomador without Endereco passes null, which MontaTagEstrangeiro treats as
                    // not foreign.
                    if (tomadorOrig.Contato != null)
                    {
                        tomador.Contato = new nfse_bhiss.tcContato();
                        tomador.Contato.Telefone = tomadorOrig.Contato.Telefone;
                        if (MontaTagEstrangeiro(declaracao.Tomador.Endereco?.Uf))
                        {
                            tomador.Contato.Email = tomadorOrig.Contato.Email;
                        }
                    }
                    // No intermediary is sent, whatever the host request holds.
                    infRps.IntermediarioServico = null;

                    // This block runs after the ExigibilidadeISS switch and overrides its result.
                    // If the tomador is in the service municipality but outside the prestador's
                    // municipality, NaturezaOperacao becomes 2. If the tomador is in another
                    // municipality and ISS is retained, the service CodigoMunicipio becomes the
                    // tomador's and NaturezaOperacao becomes 2. A tomador without Endereco skips the
                    // rule; with one, envio.ComplementoLote.DadosPrestador.Endereco must be present.
                    if (tomador.Endereco != null && tomador.Endereco.CodigoMunicipio == servico.CodigoMunicipio)
                    {
                        // Example: service and tomador both in municipality 100 with the prestador
                        // in 200 gives NaturezaOperacao 2; with the prestador also in 100 the
                        // switch result stays.
                        if (tomador.Endereco.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                            infRps.NaturezaOperacao = 2;
                    }
                    else
                        if (tomador.Endereco != null && tomador.Endereco.CodigoMunicipio != servico.CodigoMunicipio)
                    {
                        // Example: tomador in 300, service in 100 and IssRetido 1 gives
                        // CodigoMunicipio 300 and NaturezaOperacao 2; with IssRetido 2 nothing
                        // changes.
                        if (valores.IssRetido.Equals((sbyte)1))
                        {
                            servico.CodigoMunicipio = tomador.Endereco.CodigoMunicipio;
                            infRps.NaturezaOperacao = 2;
                        }
                    }
                }
            }

            return dest;
        }

        /// <summary>
        /// Builds the host lot response from the GerarNfse reply. Only a lot-level error list or a
        /// note list produces items: NumeroLote, DataRecebimento and Protocolo, plus the converted
        /// messages for a lot-level error. Any other item type yields a response without items, and
        /// a null Item throws at GetType.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_bhiss.GerarNfseResposta orig, String NumeroLote, ref String NumeroNfse)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetornoLote) ||
                orig.Item.GetType() == typeof(nfse_bhiss.GerarNfseRespostaListaNfse)
                )
            {
                // Items and ItemsElementName are parallel arrays; each index pairs a value with
                // the element name it is serialized under.
                dest.Items = new object[3];
                dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[3];
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.NumeroLote;
                dest.Items[0] = NumeroLote;
                dest.ItemsElementName[1] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                // DataRecebimento is the local clock at conversion time, not a value taken from
                // the reply.
                dest.Items[1] = DateTime.Now;
                dest.ItemsElementName[2] = nfsetipos.ItemsChoiceType3.Protocolo;
                // The Protocolo comes from the reply; BeltaroEnviarLoteRpsSincrono looks for it in
                // the serialized text to decide whether to poll.
                dest.Items[2] = orig.Protocolo;
            }
            // A refused lote also carries the service's messages, without the RPS identification.
            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetornoLote))
            {
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoLoteParaMsgRetorno((nfse_bhiss.ListaMensagemRetornoLote)orig.Item, lista);
                // Array.Resize copies the three existing entries into four-slot arrays, and the
                // message list is appended at index 3 in both, keeping the two arrays aligned.
                Array.Resize(ref dest.Items, 4);
                Array.Resize(ref dest.ItemsElementName, 4);
                dest.ItemsElementName[3] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                dest.Items[3] = lista;
            }
            return dest;

        }

        /// <summary>
        /// Copies the prestador's CpfCnpj.Item into Cnpj along with the inscrição and the
        /// Protocolo; nothing else of the host request is used.
        /// </summary>
        public nfse_bhiss.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_bhiss.ConsultarLoteRpsEnvio dest = new nfse_bhiss.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;

            return dest;
        }

        /// <summary>
        /// Maps a lot consultation reply to the host type, deriving Situacao from the reply's item
        /// type rather than from a field: either error list gives 3, a note list gives 4. Any other
        /// item type returns a response with Situacao and Item left unset.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_bhiss.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetornoLote))
            {
                dest.Situacao = 3; // ERRO
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                // Lot-level messages lose their RPS identification in the host list, see
                // ConverteListaMensagemRetornoLoteParaMsgRetorno.
                ConverteListaMensagemRetornoLoteParaMsgRetorno((nfse_bhiss.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
                return dest;
            }
            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetorno))
            {
                dest.Situacao = 3; // ERRO
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_bhiss.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
                return dest;
            }
            if (orig.Item.GetType() == typeof(nfse_bhiss.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Situacao = 4; // PROCESSADO COM SUCESSO
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Only CompNfse[0] is converted, so a lot that produced several notes still yields
                // one in the host response, and an empty CompNfse array throws at the index.
                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];
                compNfse[0] = new nfsetipos.tcCompNfse();
                nfse_bhiss.ConsultarLoteRpsRespostaListaNfse listaNfseOrig = (nfse_bhiss.ConsultarLoteRpsRespostaListaNfse)(orig.Item);
                compNfse[0].Nfse = new nfsetipos.tcNfse();
                // The host NFS-e version is always the fixed "2.00", whatever the reply says.
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_bhiss.tcInfNfse infNfseOrig = listaNfseOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfse = compNfse[0].Nfse.InfNfse;
                // ConverteNfse also sets gsNumeroNota, which later triggers storage of the raw
                // reply in BeltaroConsultarLoteRps.
                this.ConverteNfse(infNfseOrig, infNfse);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)(dest.Item)).CompNfse = compNfse;
            }

            return dest;

        }

        /// <summary>
        /// Builds the RPS query from the prestador identification and the RPS number, series and
        /// type.
        /// </summary>
        public nfse_bhiss.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_bhiss.ConsultarNfseRpsEnvio dest = new nfse_bhiss.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_bhiss.tcIdentificacaoRps();
            // BuscaComplementosConfigurador is asked per prestador Cnpj; only the exact answer
            // "nao" keeps the number as given, and any other answer applies FormataNumero.
            if (FunGenericas.BuscaComplementosConfigurador(dest.Prestador.Cnpj, "formataNumero") == "nao") dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            else
                dest.IdentificacaoRps.Numero = FormataNumero(orig.IdentificacaoRps.Numero);
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Maps an RPS query reply: a message list is copied through ConverteListaMensagemRetorno,
        /// a single CompNfse goes through ConverteNfse. Unlike the list replies, no Nfse.versao is
        /// set here. Any other item type returns an empty response.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_bhiss.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_bhiss.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
                return dest;
            }
            if (orig.Item.GetType() == typeof(nfse_bhiss.tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                // The reply carries one CompNfse directly, not inside a list.
                nfse_bhiss.tcInfNfse infNfseOrig = ((nfse_bhiss.tcCompNfse)(orig.Item)).Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfse = compNfse.Nfse.InfNfse;
                this.ConverteNfse(infNfseOrig, infNfse);
                dest.Item = compNfse;
            }
            return dest;
        }

        /// <summary>
        /// Sends only the prestador identification and Faixa.NumeroNfseInicial; the rest of the
        /// range request is not used.
        /// </summary>
        public nfse_bhiss.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_bhiss.ConsultarNfseEnvio dest = new nfse_bhiss.ConsultarNfseEnvio();

            dest.Prestador = new nfse_bhiss.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            // Same configurator rule as the other converters: only "nao" skips FormataNumero.
            if (FunGenericas.BuscaComplementosConfigurador(dest.Prestador.Cnpj, "formataNumero") == "nao") dest.NumeroNfse = orig.Faixa.NumeroNfseInicial;
            else
                dest.NumeroNfse = FormataNumero(orig.Faixa.NumeroNfseInicial);
            return dest;
        }

        /// <summary>
        /// Maps an NFS-e query reply into the host's range response: a message list or a single
        /// note wrapped in a one-element CompNfse array with versao "2.00".
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_bhiss.ConsultarNfseResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_bhiss.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
                return dest;
            }
            if (orig.Item.GetType() == typeof(nfse_bhiss.ConsultarNfseRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];
                compNfse[0] = new nfsetipos.tcCompNfse();
                nfse_bhiss.ConsultarNfseRespostaListaNfse listaNfseOrig = (nfse_bhiss.ConsultarNfseRespostaListaNfse)(orig.Item);
                compNfse[0].Nfse = new nfsetipos.tcNfse();
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                // Here the bhiss list holds a single CompNfse object rather than an array, so no
                // index is needed.
                nfse_bhiss.tcInfNfse infNfseOrig = listaNfseOrig.CompNfse.Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfse = compNfse[0].Nfse.InfNfse;
                this.ConverteNfse(infNfseOrig, infNfse);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)(dest.Item)).CompNfse = compNfse;
                return dest;
            }
            return dest;
        }

        /// <summary>
        /// Builds the bhiss cancellation request from the host one, converting numeric fields to
        /// the text the bhiss types hold.
        /// </summary>
        public nfse_bhiss.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_bhiss.CancelarNfseEnvio dest = new nfse_bhiss.CancelarNfseEnvio();

            dest.Pedido = new nfse_bhiss.tcPedidoCancelamento();

            dest.Pedido.InfPedidoCancelamento = new nfse_bhiss.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_bhiss.tcIdentificacaoNfse();
            // CpfCnpj.Item goes into Cnpj as text, whichever kind of document it is.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item.ToString();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            if (FunGenericas.BuscaComplementosConfigurador(dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj, "formataNumero") == "nao") dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            else
                dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormataNumero(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // CodigoCancelamento becomes its decimal text, e.g. 2 becomes "2";
            // ConverteCancelarNfseResposta parses it back.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }

        /// <summary>
        /// Maps a cancellation reply. A message list fills dest.Item with the messages and leaves
        /// gsNumeroNota empty. A bare tcCancelamentoNfse and a RetCancelamento wrapper both become
        /// a host RetCancelamento with one confirmation, and only that path sets gsNumeroNota.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_bhiss.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            // The two type tests are independent ifs, but an item can match only one of them.
            if (orig.Item.GetType() == typeof(nfse_bhiss.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_bhiss.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if ((orig.Item.GetType() == typeof(nfse_bhiss.tcCancelamentoNfse)) ||
                (orig.Item.GetType() == typeof(nfse_bhiss.RetCancelamento))
                )
            {
                // The as/?? pair wraps a bare tcCancelamentoNfse into a one-element
                // RetCancelamento, so both reply shapes share the code below; only
                // NfseCancelamento[0] is read.
                nfse_bhiss.RetCancelamento retCancelamentoOrig = orig.Item as nfse_bhiss.RetCancelamento ?? new nfse_bhiss.RetCancelamento { NfseCancelamento = new[] { (nfse_bhiss.tcCancelamentoNfse)orig.Item } };
                nfsetipos.RetCancelamento retCancelamento = new nfsetipos.RetCancelamento();
                retCancelamento.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                retCancelamento.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                retCancelamento.NfseCancelamento[0].versao = retCancelamentoOrig.NfseCancelamento[0].versao;

                nfsetipos.tcConfirmacaoCancelamento confirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_bhiss.tcCancelamentoNfse cancelamentoOrig = retCancelamentoOrig.NfseCancelamento[0];
                nfse_bhiss.tcConfirmacaoCancelamento confirmacaoOrig = cancelamentoOrig.Confirmacao;
                confirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento.Id = confirmacaoOrig.Pedido.InfPedidoCancelamento.Id;
                // The text code is parsed and narrowed in a checked context: "2" gives 2, "200"
                // throws OverflowException and a non-numeric text throws FormatException.
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = checked((sbyte)Int32.Parse(confirmacaoOrig.Pedido.InfPedidoCancelamento.CodigoCancelamento));
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The confirmation is always typed as Cnpj, because the bhiss identification
                // carries only a Cnpj field.
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = confirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = confirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = confirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = confirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // This value drives GravaXmlPrefeituraCancelamento in BeltaroCancelarNfse. It is
                // set only when the reply is a cancellation confirmation.
                gsNumeroNota = confirmacaoOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confirmacao.DataHora = confirmacaoOrig.DataHora;
                retCancelamento.NfseCancelamento[0].Confirmacao = confirmacao;
                dest.Item = retCancelamento;
            }
            Log.WriteLine("return dest");
            return dest;
        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao one for one; a null or empty source list returns
        /// early and leaves dest.MensagemRetorno as it was.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_bhiss.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0))
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int j = 0; j < orig.MensagemRetorno.Length; j++)
            {
                dest.MensagemRetorno[j] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[j].Codigo = orig.MensagemRetorno[j].Codigo;
                dest.MensagemRetorno[j].Mensagem = orig.MensagemRetorno[j].Mensagem;
                dest.MensagemRetorno[j].Correcao = orig.MensagemRetorno[j].Correcao;
            }
        }

        /// <summary>
        /// Keeps each message's RPS number, series and type, so every source message needs a
        /// non-null IdentificacaoRps; Correcao is not copied.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_bhiss.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0))
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int j = 0; j < orig.MensagemRetorno.Length; j++)
            {
                dest.MensagemRetorno[j] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[j].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[j].IdentificacaoRps.Numero = orig.MensagemRetorno[j].IdentificacaoRps.Numero;
                dest.MensagemRetorno[j].IdentificacaoRps.Serie = orig.MensagemRetorno[j].IdentificacaoRps.Serie;
                dest.MensagemRetorno[j].IdentificacaoRps.Tipo = orig.MensagemRetorno[j].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[j].Codigo = orig.MensagemRetorno[j].Codigo;
                dest.MensagemRetorno[j].Mensagem = orig.MensagemRetorno[j].Mensagem;
            }
        }
        /// <summary>
        /// Flattens lot-level messages into the plain host list: Codigo and Mensagem are kept, RPS
        /// identification is dropped, and Correcao stays unset. Used by
        /// ConverteEnviarLoteRpsResposta and ConverteConsultarLoteRpsResposta.
        /// </summary>
        private void ConverteListaMensagemRetornoLoteParaMsgRetorno(nfse_bhiss.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0))
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int j = 0; j < orig.MensagemRetorno.Length; j++)
            {
                dest.MensagemRetorno[j] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[j].Codigo = orig.MensagemRetorno[j].Codigo;
                dest.MensagemRetorno[j].Mensagem = orig.MensagemRetorno[j].Mensagem;
            }
        }

        /// <summary>
        /// Fills a host tcInfNfse from a bhiss one: number, verification code and dates, a
        /// recomputed net value, prestador and tomador data, the service with only ValorServicos
        /// among its amounts, and ExigibilidadeISS derived back from NaturezaOperacao. As a side
        /// effect it stores the raw note number in gsNumeroNota.
        /// </summary>
        private void ConverteNfse(nfse_bhiss.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            // When CarregaParamNumeroNotaPrefeitura is false for the prestador, the number passes
            // through FunGenericas.retornaNumeroNfse and then FormataNumero unless the
            // configurator answers "nao"; when it is true the reply's number is copied untouched.
            if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj))
            {
                Log.WriteLine("Aqui1");
                if (FunGenericas.BuscaComplementosConfigurador(nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj, "formataNumero") == "nao") nfseDest.Numero = FunGenericas.retornaNumeroNfse(nfseOrig.Numero);
                else
                    nfseDest.Numero = FormataNumero(FunGenericas.retornaNumeroNfse(nfseOrig.Numero));

            }
            else
            {
                nfseDest.Numero = nfseOrig.Numero;
                Log.WriteLine("Aqui2");
            }
            // The raw number from the reply is stored, not nfseDest.Numero, so the saved XML is
            // keyed by the service's own number.
            gsNumeroNota = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // Example: ValorServicos 1000.00 with ValorPis 6.50 and ValorCofins 30.00 specified
            // gives 963.50. Retained ISS, other retentions and discounts are not subtracted here,
            // unlike the net value computed for the outgoing request.
            if ((nfseOrig.Servico != null) && (nfseOrig.Servico.Valores != null))
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos -
                    ((nfseOrig.Servico.Valores.ValorPisSpecified == true ? nfseOrig.Servico.Valores.ValorPis : 0)) -
                    ((nfseOrig.Servico.Valores.ValorCofinsSpecified == true ? nfseOrig.Servico.Valores.ValorCofins : 0)) -
                    ((nfseOrig.Servico.Valores.ValorInssSpecified == true ? nfseOrig.Servico.Valores.ValorInss : 0)) -
                    ((nfseOrig.Servico.Valores.ValorIrSpecified == true ? nfseOrig.Servico.Valores.ValorIr : 0)) -
                    ((nfseOrig.Servico.Valores.ValorCsllSpecified == true ? nfseOrig.Servico.Valores.ValorCsll : 0));
            }
            nfseDest.ValorCreditoSpecified = false;
            if ((nfseOrig.PrestadorServico != null) && (nfseOrig.PrestadorServico.Endereco != null))
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;

                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // The bhiss CEP is numeric, so leading zeros are gone in the text: 1001000 becomes
                // "1001000", not "01001000".
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            declaracao.Rps = new nfsetipos.tcInfRps();

            if (nfseOrig.IdentificacaoRps != null)
            {
                declaracao.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                declaracao.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                declaracao.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                declaracao.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }

            declaracao.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // Status is always 1 and RpsSubstituido always null, whatever the reply contains.
            declaracao.Rps.Status = 1;
            declaracao.Rps.RpsSubstituido = null;
            declaracao.Competencia = nfseOrig.Competencia;
            declaracao.Servico = new nfsetipos.tcDadosServico();
            nfse_bhiss.tcDadosServico servicoOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico servico = declaracao.Servico;
            // Without Valores in the reply, declaracao.Servico.Valores stays null and IssRetido is
            // not copied.
            if (servicoOrig.Valores != null)
            {
                declaracao.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_bhiss.tcValores valoresOrig = servicoOrig.Valores;
                // servico is declaracao.Servico, so valores is the object created just above. Only
                // ValorServicos is carried over. Every other amount is flagged unspecified and is
                // left out when the host response is serialized.
                nfsetipos.tcValoresDeclaracaoServico valores = servico.Valores;
                valores.ValorServicos = valoresOrig.ValorServicos;
                valores.ValorDeducoesSpecified = false;
                valores.ValorPisSpecified = false;
                valores.ValorCofinsSpecified = false;
                valores.ValorInssSpecified = false;
                valores.ValorIrSpecified = false;
                valores.ValorCsllSpecified = false;
                valores.OutrasRetencoesSpecified = false;
                valores.ValorIssSpecified = false;
                valores.AliquotaSpecified = false;
                valores.DescontoIncondicionadoSpecified = false;
                valores.DescontoCondicionadoSpecified = false;
                // IssRetido is copied only inside this block, because it lives under Valores in
                // the bhiss type.
                servico.IssRetido = (nfseOrig.Servico.Valores.IssRetido);
            }
            servico.ResponsavelRetencaoSpecified = false;
            servico.ItemListaServico = servicoOrig.ItemListaServico;
            servico.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
            servico.CodigoCnae = servicoOrig.CodigoCnae;
            servico.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
            servico.Discriminacao = servicoOrig.Discriminacao;
            servico.CodigoMunicipio = servicoOrig.CodigoMunicipio;


            // Set to the same fixed text for every note, whatever the reply says.
            servico.CodigoPais = "1058";

            // Reverse of the outgoing mapping: NaturezaOperacao 1 or 2 gives 1, 3 gives 3, 4 gives
            // 5, 5 gives 6 and 6 gives 7. A note sent with ExigibilidadeISS 2 went out as
            // NaturezaOperacao 3 and comes back as 3; other values leave ExigibilidadeISS at its
            // default.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    servico.ExigibilidadeISS = 1;
                    break;
                case 3:
                    servico.ExigibilidadeISS = 3;
                    break;
                case 4:
                    servico.ExigibilidadeISS = 5;
                    break;
                case 5:
                    servico.ExigibilidadeISS = 6;
                    break;
                case 6:
                    servico.ExigibilidadeISS = 7;
                    break;
            }

            servico.MunicipioIncidenciaSpecified = false;
            servico.NumeroProcesso = null;





            // The prestador is always typed as Cnpj, since the bhiss identification carries only a
            // Cnpj.
            if (nfseOrig.PrestadorServico != null)
            {
                declaracao.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                declaracao.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                declaracao.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                declaracao.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                declaracao.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            if (nfseOrig.TomadorServico != null)
            {
                declaracao.Tomador = new nfsetipos.tcDadosTomador();
                if (nfseOrig.TomadorServico.IdentificacaoTomador != null)
                {
                    declaracao.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    declaracao.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // Any bhiss choice other than Cpf maps to the host's Cnpj.
                    declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_bhiss.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                    declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                    declaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                }
                declaracao.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    declaracao.Tomador.Endereco = new nfsetipos.tcEndereco();
                    declaracao.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    declaracao.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    declaracao.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    declaracao.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    declaracao.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    declaracao.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    declaracao.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    declaracao.Tomador.Endereco.CodigoPaisSpecified = false;
                    // The numeric CEP becomes text without restoring leading zeros, as for the
                    // prestador address.
                    declaracao.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    declaracao.Tomador.Contato = new nfsetipos.tcContato();
                    declaracao.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    declaracao.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }

            }
            if (nfseOrig.IntermediarioServico != null)
            {
                declaracao.Intermediario = new nfsetipos.tcDadosIntermediario();
                declaracao.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_bhiss.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                declaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
            }



            // No construction data and no special regime are reported back; OptanteSimplesNacional
            // and the cultural incentive flag are copied across.
            declaracao.ConstrucaoCivil = null;
            declaracao.RegimeEspecialTributacaoSpecified = false;
            declaracao.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            declaracao.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }
        /// <summary>
        /// Returns false only for exactly "EX"; null, empty, lowercase "ex" and any other UF return
        /// true. Callers read true as "include the element", so false drops the tomador
        /// identification, CEP and email.
        /// </summary>
        private bool MontaTagEstrangeiro(String ufTomador)
        {
                if (ufTomador == "EX")
                {
                    return false;
                } else
                    return true;
        }
        /// <summary>
        /// Strings longer than nine characters lose their first four, e.g. "1234567890" becomes
        /// "567890"; nine characters or fewer come back unchanged. A null argument throws
        /// NullReferenceException at Length.
        /// </summary>
        private String FormataNumero(string psnumero) 
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }else
                return psnumero;
        }
    }
}
