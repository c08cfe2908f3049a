/*
 * Writes prefecture replies to files under XmlPrefeitura/{cnpj} next to the plug-in assembly. The
 * two public methods only choose a consulta_ or cancelamento_ file-name prefix and pass the work
 * to Grava.
 */
using System;
using System.IO;

namespace Funcoes
{
    /// <summary>
    /// Guarda a resposta da prefeitura em XmlPrefeitura/{cnpj}/, ao lado do assembly.
    /// </summary>
    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(String cnpj, String numero, String xml)
        {
            Grava(cnpj, "consulta_" + numero + ".xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(String cnpj, String numero, String xml)
        {
            Grava(cnpj, "cancelamento_" + numero + ".xml", xml);
        }

        private static void Grava(String cnpj, String arquivo, String xml)
        {
            String pasta = FunGenericas.CaminhoPlugin(Path.Combine("XmlPrefeitura", cnpj));
            // CreateDirectory does nothing when the folder already exists, so only the first write
            // for a CNPJ creates it. WriteAllText replaces any earlier file with the same number.
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, arquivo), xml);
        }
    }
}
