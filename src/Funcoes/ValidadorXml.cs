using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Funcoes
{
    public static class ValidadorXml
    {
        /// <summary>
        /// Valida doc contra o schema arquivoXsd (ao lado do assembly) e lança uma exceção com
        /// todos os erros encontrados.
        /// </summary>
        public static void ValidaXML(String ns, String arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, FunGenericas.CaminhoPlugin(arquivoXsd));
            doc.Schemas = esquemas;
            StringBuilder erros = new StringBuilder();
            doc.Validate((origem, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                    erros.AppendLine(e.Message);
            });
            if (erros.Length > 0)
                throw new Exception("XML inválido conforme " + arquivoXsd + ":\r\n" + erros);
        }
    }
}
