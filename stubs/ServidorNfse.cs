// Stand-in (substituto) do web service municipal de NFS-e (ABRASF 1.0 SOAP), que não se tem
// aqui: atende em loopback as seis operações que o plug-in chama, com o estado em memória
// enquanto o processo vive. Serve aos testes e ao exemplo; não é o serviço da prefeitura.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Funcoes;
using nfse_bhiss;

namespace stubs
{
    public class ServidorNfse
    {
        const String NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Um lote recebido: as NFS-e geradas ou, se foi recusado, os erros de cada RPS.
        /// </summary>
        private class Lote
        {
            public String Cnpj;
            public String NumeroLote;
            public tcCompNfse[] Notas;
            public ListaMensagemRetornoLote Erros;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly Dictionary<String, Lote> lotes = new Dictionary<String, Lote>();
        private readonly List<tcCompNfse> notas = new List<tcCompNfse>();
        private readonly HashSet<tcCompNfse> canceladas = new HashSet<tcCompNfse>();
        private Int32 ultimoProtocolo;
        private Int32 ultimaNfse;

        public static void Main(String[] args)
        {
            String url = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/bhiss-ws/nfse/";
            new ServidorNfse().Inicia(url);
            Console.WriteLine("Stand-in do web service de NFS-e em " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Começa a atender em url (um prefixo do HttpListener, terminado em "/"), numa thread
        /// que atende um pedido por vez.
        /// </summary>
        public void Inicia(String url)
        {
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            Thread thread = new Thread(Atende);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Int32 status = 200;
                String corpo;
                try
                {
                    XmlDocument soap = new XmlDocument();
                    soap.Load(contexto.Request.InputStream);
                    XmlElement pedido = (XmlElement)soap.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
                    String operacao = pedido.LocalName.Replace("Request", "");
                    String saida = Processa(operacao, pedido["nfseDadosMsg"].InnerText);
                    corpo = "<ws:" + operacao + "Response xmlns:ws=\"http://ws.bhiss.pbh.gov.br\"><outputXML>" + SecurityElement.Escape(saida) + "</outputXML></ws:" + operacao + "Response>";
                }
                catch (Exception e)
                {
                    status = 500;
                    corpo = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] resposta = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
        }

        /// <summary>
        /// Valida os dados contra nfse_bhiss.xsd, confere as assinaturas e executa a operação.
        /// </summary>
        private String Processa(String operacao, String dados)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(dados);
            try
            {
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_bhiss.xsd", doc);
            }
            catch (Exception e)
            {
                return Erro(operacao, "E01", e.Message, "Corrija o XML conforme o schema.");
            }
            String assinatura = null;
            if (operacao == "GerarNfse")
                assinatura = VerificaAssinaturas(doc, "InfRps") ?? VerificaAssinaturas(doc, "LoteRps");
            if (operacao == "CancelarNfse")
                assinatura = VerificaAssinaturas(doc, "InfPedidoCancelamento");
            if (assinatura != null)
                return Erro(operacao, "E02", assinatura, "Assine o XML com o certificado do prestador.");

            switch (operacao)
            {
                case "GerarNfse":
                    return GerarNfse(Le<GerarNfseEnvio>(dados).LoteRps);
                case "ConsultarSituacaoLoteRps":
                    ConsultarSituacaoLoteRpsEnvio situacao = Le<ConsultarSituacaoLoteRpsEnvio>(dados);
                    Lote lote = AchaLote(situacao.Prestador.Cnpj, situacao.Protocolo);
                    if (lote == null)
                        return Erro(operacao, "E05", "Protocolo " + situacao.Protocolo + " não encontrado para o prestador.", "Informe o protocolo que o envio do lote devolveu.");
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><ConsultarSituacaoLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + SecurityElement.Escape(lote.NumeroLote) + "</NumeroLote><Situacao>" + (lote.Erros == null ? 4 : 3) + "</Situacao></ConsultarSituacaoLoteRpsResposta>";
                case "ConsultarLoteRps":
                    ConsultarLoteRpsEnvio consultaLote = Le<ConsultarLoteRpsEnvio>(dados);
                    lote = AchaLote(consultaLote.Prestador.Cnpj, consultaLote.Protocolo);
                    if (lote == null)
                        return Erro(operacao, "E05", "Protocolo " + consultaLote.Protocolo + " não encontrado para o prestador.", "Informe o protocolo que o envio do lote devolveu.");
                    ConsultarLoteRpsResposta respostaLote = new ConsultarLoteRpsResposta();
                    respostaLote.Item = lote.Erros ?? (object)new ConsultarLoteRpsRespostaListaNfse { CompNfse = lote.Notas };
                    return Escreve(respostaLote);
                case "ConsultarNfsePorRps":
                    ConsultarNfseRpsEnvio consultaRps = Le<ConsultarNfseRpsEnvio>(dados);
                    tcCompNfse notaRps = AchaNotaDoRps(consultaRps.Prestador.Cnpj, consultaRps.IdentificacaoRps);
                    if (notaRps == null)
                        return Erro(operacao, "E08", "Não há NFS-e para o RPS " + consultaRps.IdentificacaoRps.Numero + ".", "Confira número, série e tipo do RPS.");
                    return Escreve(new ConsultarNfseRpsResposta { Item = notaRps });
                case "ConsultarNfse":
                    ConsultarNfseEnvio consultaNfse = Le<ConsultarNfseEnvio>(dados);
                    tcCompNfse nota = AchaNota(consultaNfse.Prestador.Cnpj, consultaNfse.NumeroNfse);
                    if (nota == null)
                        return Erro(operacao, "E06", "NFS-e " + consultaNfse.NumeroNfse + " não encontrada.", "Confira o número da NFS-e.");
                    return Escreve(new ConsultarNfseResposta { Item = new ConsultarNfseRespostaListaNfse { CompNfse = nota } });
                case "CancelarNfse":
                    return CancelarNfse(Le<CancelarNfseEnvio>(dados).Pedido);
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        /// <summary>
        /// Cada elemento tag deve vir seguido da Signature que o referencia, válida pelo
        /// certificado do seu KeyInfo. Devolve o problema encontrado, ou null.
        /// </summary>
        private static String VerificaAssinaturas(XmlDocument doc, String tag)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, NAMESPACE))
            {
                XmlElement assinatura = elemento.NextSibling as XmlElement;
                if (assinatura == null || assinatura.LocalName != "Signature")
                    return "Elemento " + tag + " sem assinatura.";
                SignedXmlPorAtributo verificador = new SignedXmlPorAtributo(doc, "Id");
                verificador.LoadXml(assinatura);
                KeyInfoX509Data dados = verificador.KeyInfo.OfType<KeyInfoX509Data>().FirstOrDefault();
                if (dados == null || dados.Certificates.Count == 0)
                    return "Assinatura de " + tag + " sem certificado.";
                if (((Reference)verificador.SignedInfo.References[0]).Uri != "#" + elemento.GetAttribute("Id")
                    || !verificador.CheckSignature((X509Certificate2)dados.Certificates[0], true))
                    return "Assinatura de " + tag + " " + elemento.GetAttribute("Id") + " inválida.";
            }
            return null;
        }

        /// <summary>
        /// Gera uma NFS-e por RPS, ou recusa o lote inteiro quando algum RPS já foi emitido ou é de
        /// outro prestador.
        /// </summary>
        private String GerarNfse(tcLoteRps loteRps)
        {
            Lote lote = new Lote();
            lote.Cnpj = loteRps.Cnpj;
            lote.NumeroLote = loteRps.NumeroLote;
            String protocolo = (++ultimoProtocolo).ToString();
            lotes[protocolo] = lote;

            List<tcMensagemRetornoLote> erros = new List<tcMensagemRetornoLote>();
            foreach (tcRps rps in loteRps.ListaRps)
            {
                tcInfRps inf = rps.InfRps;
                if (inf.Prestador.Cnpj != loteRps.Cnpj)
                    erros.Add(new tcMensagemRetornoLote { IdentificacaoRps = inf.IdentificacaoRps, Codigo = "E04", Mensagem = "CNPJ do prestador do RPS difere do CNPJ do lote." });
                else if (AchaNotaDoRps(loteRps.Cnpj, inf.IdentificacaoRps) != null)
                    erros.Add(new tcMensagemRetornoLote { IdentificacaoRps = inf.IdentificacaoRps, Codigo = "E03", Mensagem = "RPS " + inf.IdentificacaoRps.Numero + " já informado." });
            }
            GerarNfseResposta resposta = new GerarNfseResposta();
            resposta.Protocolo = protocolo;
            if (erros.Count > 0)
            {
                lote.Erros = new ListaMensagemRetornoLote { MensagemRetorno = erros.ToArray() };
                resposta.Item = lote.Erros;
                return Escreve(resposta);
            }

            lote.Notas = new tcCompNfse[loteRps.ListaRps.Length];
            for (Int32 i = 0; i < lote.Notas.Length; i++)
            {
                tcInfRps inf = loteRps.ListaRps[i].InfRps;
                tcInfNfse nfse = new tcInfNfse();
                nfse.Numero = DateTime.Now.Year + (++ultimaNfse).ToString("D8");
                nfse.Id = "nfse" + nfse.Numero;
                nfse.CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
                nfse.DataEmissao = DateTime.Now;
                nfse.IdentificacaoRps = inf.IdentificacaoRps;
                nfse.DataEmissaoRps = inf.DataEmissao;
                nfse.NaturezaOperacao = inf.NaturezaOperacao;
                nfse.OptanteSimplesNacional = inf.OptanteSimplesNacional;
                nfse.IncentivadorCultural = inf.IncentivadorCultural;
                nfse.Competencia = inf.DataEmissao;
                nfse.Servico = inf.Servico;
                nfse.PrestadorServico = new tcDadosPrestador { IdentificacaoPrestador = inf.Prestador };
                nfse.TomadorServico = inf.Tomador;
                nfse.OrgaoGerador = new tcIdentificacaoOrgaoGerador { CodigoMunicipio = 3106200, Uf = "MG" };
                lote.Notas[i] = new tcCompNfse { Nfse = new tcNfse { InfNfse = nfse } };
            }
            notas.AddRange(lote.Notas);
            resposta.Item = new GerarNfseRespostaListaNfse { CompNfse = lote.Notas };
            return Escreve(resposta);
        }

        private String CancelarNfse(tcPedidoCancelamento pedido)
        {
            tcIdentificacaoNfse identificacao = pedido.InfPedidoCancelamento.IdentificacaoNfse;
            tcCompNfse nota = AchaNota(identificacao.Cnpj, identificacao.Numero);
            if (nota == null)
                return Erro("CancelarNfse", "E06", "NFS-e " + identificacao.Numero + " não encontrada.", "Confira o número da NFS-e.");
            if (!canceladas.Add(nota))
                return Erro("CancelarNfse", "E07", "NFS-e " + identificacao.Numero + " já está cancelada.", "Nada a fazer.");
            tcCancelamentoNfse cancelamento = new tcCancelamentoNfse();
            cancelamento.versao = "1.00";
            cancelamento.Confirmacao = new tcConfirmacaoCancelamento { Pedido = pedido, DataHora = DateTime.Now };
            return Escreve(new CancelarNfseResposta { Item = new RetCancelamento { NfseCancelamento = new[] { cancelamento } } });
        }

        private Lote AchaLote(String cnpj, String protocolo)
        {
            Lote lote;
            return lotes.TryGetValue(protocolo, out lote) && lote.Cnpj == cnpj ? lote : null;
        }

        private tcCompNfse AchaNotaDoRps(String cnpj, tcIdentificacaoRps rps)
        {
            return notas.FirstOrDefault(n => n.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.Cnpj == cnpj
                && n.Nfse.InfNfse.IdentificacaoRps.Numero == rps.Numero
                && n.Nfse.InfNfse.IdentificacaoRps.Serie == rps.Serie
                && n.Nfse.InfNfse.IdentificacaoRps.Tipo == rps.Tipo);
        }

        /// <summary>
        /// A NFS-e do prestador pelo número inteiro ou pelo número sem o ano de 4 dígitos.
        /// </summary>
        private tcCompNfse AchaNota(String cnpj, String numero)
        {
            return notas.FirstOrDefault(n => n.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.Cnpj == cnpj
                && (n.Nfse.InfNfse.Numero == numero || n.Nfse.InfNfse.Numero.Substring(4) == numero));
        }

        /// <summary>
        /// A resposta da operação com uma ListaMensagemRetorno de uma mensagem.
        /// </summary>
        private static String Erro(String operacao, String codigo, String mensagem, String correcao)
        {
            ListaMensagemRetorno lista = new ListaMensagemRetorno();
            lista.MensagemRetorno = new[] { new tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem, Correcao = correcao } };
            switch (operacao)
            {
                case "GerarNfse":
                    return Escreve(new GerarNfseResposta { Item = lista });
                case "ConsultarLoteRps":
                    return Escreve(new ConsultarLoteRpsResposta { Item = lista });
                case "ConsultarNfsePorRps":
                    return Escreve(new ConsultarNfseRpsResposta { Item = lista });
                case "ConsultarNfse":
                    return Escreve(new ConsultarNfseResposta { Item = lista });
                case "CancelarNfse":
                    return Escreve(new CancelarNfseResposta { Item = lista });
            }
            String texto = Escreve(lista);
            return "<ConsultarSituacaoLoteRpsResposta xmlns=\"" + NAMESPACE + "\">" + texto.Substring(texto.IndexOf("?>") + 2) + "</ConsultarSituacaoLoteRpsResposta>";
        }

        private static T Le<T>(String xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        private static String Escreve(object objeto)
        {
            MemoryStream texto = new MemoryStream();
            new XmlSerializer(objeto.GetType()).Serialize(texto, objeto);
            return Encoding.UTF8.GetString(texto.ToArray());
        }
    }
}
