using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Funcoes
{
    /// <summary>
    /// Assinatura XML-DSig (RSA-SHA1, enveloped + C14N) dos elementos de uma tag.
    /// </summary>
    public static class AssinadorXml
    {
        /// <summary>
        /// Assina cada elemento chamado tag, referenciado por "#" + o valor do atributo atributoId,
        /// e acrescenta a Signature ao elemento pai. prefixo não é usado por este formato.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, String tag, String atributoId, String prefixo, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag))
            {
                elementos.Add(elemento);
            }
            foreach (XmlElement elemento in elementos)
            {
                SignedXmlPorAtributo assinador = new SignedXmlPorAtributo(doc, atributoId);
                assinador.SigningKey = certificado.PrivateKey;
                assinador.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinador.AddReference(referencia);
                assinador.KeyInfo = new KeyInfo();
                assinador.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinador.ComputeSignature();
                elemento.ParentNode.AppendChild(doc.ImportNode(assinador.GetXml(), true));
            }
        }
    }

    /// <summary>
    /// SignedXml que acha o elemento referenciado pelo valor do atributo dado, aceitando Ids que
    /// não são NCName (como "rps:1"), que o SignedXml padrão recusa.
    /// </summary>
    public class SignedXmlPorAtributo : SignedXml
    {
        private readonly String atributoId;

        public SignedXmlPorAtributo(XmlDocument doc, String atributoId) : base(doc)
        {
            this.atributoId = atributoId;
        }

        public override XmlElement GetIdElement(XmlDocument document, String idValue)
        {
            foreach (XmlElement elemento in document.SelectNodes("//*[@" + atributoId + "]"))
            {
                if (elemento.GetAttribute(atributoId) == idValue)
                    return elemento;
            }
            return null;
        }
    }
}
