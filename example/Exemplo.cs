// Faz a parte do programa hospedeiro, que não se tem aqui: cria o plug-in como IPluginSolucao,
// lê o pedido do hospedeiro de um arquivo, chama a operação e mostra a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public static class Exemplo
    {
        public static Int32 Main(String[] args)
        {
            // With fewer than two arguments the program prints the usage line and returns 2. This
            // keeps it apart from 1 for a failed operation and 0 for success.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: exemplo.exe <versao|urls|enviar|sincrono|consultarlote|consultarrps|consultarnfse|cancelar> <url> [pedido.xml] [certificado.pfx senha] [tentativas intervalo]");
                return 2;
            }
            try
            {
                String url = args[1];
                // A certificate is loaded only when there are at least five arguments, with
                // args[3] as the PFX path and args[4] as its password. With fewer arguments every
                // operation receives null.
                X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
                // The plug-in is used only through IPluginSolucao, so each case below makes the
                // same call a host would.
                IPluginSolucao plugin = new plugins.plugin_bhiss();
                String resposta = "";
                // Every operation except "versao" and "urls" reads args[2] as its request file.
                // Without a third argument, the index throws and the catch below reports the
                // error.
                switch (args[0])
                {
                    case "versao":
                        plugin.Versao(ref resposta);
                        break;
                    case "urls":
                        String homologacao = "";
                        plugin.RetornaURLs(ref resposta, ref homologacao);
                        resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                        break;
                    case "enviar":
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "sincrono":
                        // The synchronous send also parses args[5] as the try count and args[6] as
                        // the interval, so it needs all seven arguments, e.g. sincrono url
                        // pedido.xml cert.pfx senha 5 2000.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, Int32.Parse(args[5]), Int32.Parse(args[6]), ref resposta);
                        break;
                    case "consultarlote":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "consultarrps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    default:
                        throw new ArgumentException("Operação desconhecida: " + args[0]);
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Any exception, such as a bad index, an unparsable number, a certificate load
                // error or one thrown by the plug-in, ends with only its message on standard error
                // and exit code 1.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The file's root element must match T's XmlRoot name and namespace, or Deserialize throws
        /// InvalidOperationException, which Main reports as a failure.
        /// </summary>
        private static T Le<T>(String arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
