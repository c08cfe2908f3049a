/*
 * Builds a fixed reply to a lot query for a lot the prefecture has not processed yet. The reply
 * uses the host's ConsultarLoteRpsResposta type and is returned as serialized XML text, so it has
 * the same shape as a real lot-query answer.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Funcoes
{
    public static class Rotinas
    {
        /// <summary>
        /// Resposta do hospedeiro para um lote que a prefeitura ainda não processou (Situacao 2).
        /// </summary>
        public static String LoteNaoProcessado()
        {
            nfsetipos.ConsultarLoteRpsResposta resposta = new nfsetipos.ConsultarLoteRpsResposta();
            resposta.Situacao = 2;
            nfsetipos.tcMensagemRetorno mensagem = new nfsetipos.tcMensagemRetorno();
            mensagem.Codigo = "E999";
            mensagem.Mensagem = "Lote ainda não processado pela prefeitura.";
            mensagem.Correcao = "Consulte o lote novamente mais tarde.";
            nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
            lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[] { mensagem };
            // Assigning a ListaMensagemRetorno to Item makes the serializer write a
            // ListaMensagemRetorno element; a ConsultarLoteRpsRespostaListaNfse here would write
            // ListaNfse instead.
            resposta.Item = lista;

            MemoryStream texto = new MemoryStream();
            new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta)).Serialize(texto, resposta);
            // The serializer writes bytes into the MemoryStream, and decoding those bytes as UTF-8
            // turns the whole document, declaration included, into the returned string.
            return Encoding.UTF8.GetString(texto.ToArray());
        }
    }
}
