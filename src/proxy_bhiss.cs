/*
 * Sends each NFS-e operation as a SOAP 1.1 document/literal call through the
 * SoapHttpClientProtocol machinery. Each public method hands its two strings to Invoke, which
 * builds the wrapped request element from the method's attributes and posts it to the inherited
 * Url. The unqualified outputXML element of the reply comes back as the result. No constructor
 * here assigns Url, so the caller sets it before the first call. The six methods differ only in
 * operation name, SOAPAction URI and wrapper element names, and they share no state beyond the
 * inherited connection settings.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace proxy_bhiss
{
    /// <summary>
    /// Cliente SOAP 1.1 do web service de NFS-e: cada operação leva o cabeçalho e os dados da
    /// mensagem como texto e devolve o texto de outputXML.
    /// </summary>
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = "http://ws.bhiss.pbh.gov.br")]
    public class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Wrapped style makes GerarNfseRequest, in the ws.bhiss namespace, the body element.
        /// Because of the Unqualified form, nfseCabecMsg and nfseDadosMsg are its children with no
        /// namespace. The XML strings travel as escaped text inside those elements, not as nested
        /// markup, so a '&lt;' in nfseDadosMsg goes over the wire as '&amp;lt;'.
        /// </summary>
        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/GerarNfse", RequestElementName = "GerarNfseRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "GerarNfseResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string GerarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // Invoke finds this operation's metadata by the method name given as text, so renaming
            // the method means changing this string too. The array order must follow the parameter
            // list. Element [0] of the result is the return value, and a SOAP fault from the
            // server is thrown as SoapException instead.
            return (string)Invoke("GerarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/ConsultarSituacaoLoteRps", RequestElementName = "ConsultarSituacaoLoteRpsRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "ConsultarSituacaoLoteRpsResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarSituacaoLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarSituacaoLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/ConsultarLoteRps", RequestElementName = "ConsultarLoteRpsRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "ConsultarLoteRpsResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/ConsultarNfse", RequestElementName = "ConsultarNfseRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "ConsultarNfseResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://ws.bhiss.pbh.gov.br/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = "http://ws.bhiss.pbh.gov.br", ResponseElementName = "CancelarNfseResponse", ResponseNamespace = "http://ws.bhiss.pbh.gov.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // As in every operation here, the reply's outputXML text is returned as is, and
            // parsing it into a response type is left to the caller.
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
