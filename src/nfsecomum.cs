/*
 * Declares IPluginSolucao, the set of calls a host makes on a prefecture plug-in, together with
 * the request wrappers those calls take. Each Beltaro*Envio is a root element in the shared
 * nfse.xsd namespace that wraps one host-format request from nfsetipos. The lot send also carries
 * a ComplementoLote. Every method hands back its results through ref string parameters, which
 * Exemplo starts as "".
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace nfsecomum
{
    /// <summary>
    /// Contrato entre o programa hospedeiro e um plug-in de prefeitura.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta);
        /// <summary>
        /// The synchronous send adds a try count and an interval to the plain send. Exemplo reads
        /// them from its sixth and seventh arguments.
        /// </summary>
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, Int32 tentativas, Int32 intervalo, ref String resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref String resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref String resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref String resposta);
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// ComplementoLote is written as a sibling of EnviarLoteRpsEnvio inside the same root,
        /// after it.
        /// </summary>
        public ComplementoLote ComplementoLote;
    }

    /// <summary>
    /// Dados do lote que o hospedeiro conhece e a mensagem ABRASF não leva.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ComplementoLote
    {
        public DadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class DadosPrestador
    {
        /// <summary>
        /// The address uses nfsetipos.tcEndereco, with Cep as a string.
        /// </summary>
        public nfsetipos.tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The NFS-e query wraps the range request ConsultarNfseFaixaEnvio, whose Faixa gives a
        /// starting number.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
    }
}
