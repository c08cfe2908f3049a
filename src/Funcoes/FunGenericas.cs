using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// Caminho de um arquivo na pasta do assembly do plug-in.
        /// </summary>
        internal static String CaminhoPlugin(String arquivo)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(FunGenericas).Assembly.Location), arquivo);
        }

        /// <summary>
        /// A configuração chave do prestador em configurador.xml; "" quando não há.
        /// </summary>
        public static String BuscaComplementosConfigurador(String cnpj, String chave)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(CaminhoPlugin("configurador.xml"));
            foreach (XmlElement prestador in doc.DocumentElement.GetElementsByTagName("prestador"))
            {
                if (prestador.GetAttribute("cnpj") == cnpj && prestador[chave] != null)
                    return prestador[chave].InnerText.Trim();
            }
            return "";
        }

        /// <summary>
        /// true quando o prestador manda manter o número da NFS-e como a prefeitura o deu.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(String cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "numeroNotaPrefeitura") == "sim";
        }

        /// <summary>
        /// O número da NFS-e só com os dígitos.
        /// </summary>
        public static String retornaNumeroNfse(String numero)
        {
            return new String(numero.Where(Char.IsDigit).ToArray());
        }
    }
}
