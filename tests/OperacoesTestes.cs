/*
 * Exercises each public operation of the plug-in through the inherited plugin, url and certificado
 * members, and checks the XML strings the plug-in writes into its ref arguments. Most tests first
 * send a lot with Envia(Lote()) so that the later queries and cancellations find an issued note.
 * The assertions read single element values with Valor and, where a reply from the city is stored,
 * read that stored file with Guardada. Expected numbers such as protocols 1, 2 and 3 follow the
 * order of sends inside one test.
 */
using System;
using Funcoes;
using nfsecomum;
using Xunit;

namespace plugin_bhiss.Tests
{
    /// <summary>
    /// Um teste por operação pública do plug-in, contra o stand-in do serviço.
    /// </summary>
    public class OperacoesTestes : ComServico
    {
        [Fact]
        public void Versao_e_RetornaURLs()
        {
            // Versao and RetornaURLs only fill ref strings, so the empty starting values let the
            // asserts see exactly what the plug-in wrote.
            String versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("5", versao);
            Assert.Equal("LINK fornecido pela prefeitura municipal", producao);
            Assert.Equal("LINK fornecido pela prefeitura municipal", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_devolve_protocolo_e_numero_do_lote()
        {
            // The first send of a fresh lot is accepted, and both the protocol and the lot number
            // are 1.
            String resposta = Envia(Lote());
            Assert.Equal("1", Valor(resposta, "Protocolo"));
            Assert.Equal("1", Valor(resposta, "NumeroLote"));

            // Lote recusado: as mensagens do serviço chegam ao hospedeiro com o protocolo.
            resposta = Envia(Lote());
            // Resending the same RPS still gets the next protocol, 2, and the service's rejection
            // message comes back alongside it.
            Assert.Equal("2", Valor(resposta, "Protocolo"));
            Assert.Contains("<Mensagem>RPS 2 já informado.</Mensagem>", resposta);

            // Tomadores sem endereço.
            BeltaroEnviarLoteRpsEnvio semEndereco = Lote("22333444000155");
            // This lot is built for another CNPJ and every RPS loses its tomador address; it must
            // still be sent and receive protocol 3.
            foreach (nfsetipos.tcDeclaracaoPrestacaoServico rps in semEndereco.EnviarLoteRpsEnvio.LoteRps.ListaRps)
                rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = null;
            Assert.Equal("3", Valor(Envia(semEndereco), "Protocolo"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_devolve_o_lote_processado_ou_o_aviso_de_nao_processado()
        {
            String resposta = "";
            // With 3 as the fourth argument, the reply is the processed lot: Situacao 4 and the
            // note number padded to eight digits.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, certificado, 3, 0, ref resposta);
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal("00000001", Valor(resposta, "Numero"));

            // With 0 in that position, the reply equals Rotinas.LoteNaoProcessado() exactly, and
            // its Situacao is 2.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, certificado, 0, 0, ref resposta);
            Assert.Equal(Rotinas.LoteNaoProcessado(), resposta);
            Assert.Equal("2", Valor(resposta, "Situacao"));
        }

        [Fact]
        public void ConsultarLoteRps_devolve_a_nfse_do_lote()
        {
            Envia(Lote());
            String resposta = "";
            // The query only finds a lot because one was sent just before; RazaoSocial shows that
            // it returns the note of the first RPS.
            plugin.BeltaroConsultarLoteRps(Pedido<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), url, certificado, ref resposta);
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal("00000001", Valor(resposta, "Numero"));
            Assert.Equal("Maria da Silva", Valor(resposta, "RazaoSocial"));
        }

        [Fact]
        public void ConsultarNfseRps_e_ConsultarNfse_devolvem_a_nfse_e_guardam_a_resposta_da_prefeitura()
        {
            Envia(Lote());
            String porRps = "", porNumero = "";
            // The query by RPS returns the number without a year, "00000002", while the stored
            // reply is named and numbered with Ano in front, e.g. Ano + "00000002".
            plugin.BeltaroConsultarNfseRps(Pedido<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, certificado, ref porRps);
            Assert.Equal("00000002", Valor(porRps, "Numero"));
            Assert.Equal("Comercial Paulista Ltda", Valor(porRps, "RazaoSocial"));
            Assert.Equal(Ano + "00000002", Valor(Guardada("consulta_" + Ano + "00000002.xml"), "Numero"));

            plugin.BeltaroConsultarNfse(Pedido<BeltaroConsultarNfseEnvio>("consultarnfse.xml"), url, certificado, ref porNumero);
            Assert.Equal("00000001", Valor(porNumero, "Numero"));
            Assert.Equal("Maria da Silva", Valor(porNumero, "RazaoSocial"));
            Assert.Equal(Ano + "00000001", Valor(Guardada("consulta_" + Ano + "00000001.xml"), "Numero"));

            // Uma consulta com erro não toma o lugar da resposta guardada da consulta anterior.
            BeltaroConsultarNfseRpsEnvio semNota = Pedido<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            // RPS 9 was never sent, so the query returns E08, and the stored file from the
            // previous successful query must keep its note number.
            semNota.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "9";
            plugin.BeltaroConsultarNfseRps(semNota, url, certificado, ref porRps);
            Assert.Equal("E08", Valor(porRps, "Codigo"));
            Assert.Equal(Ano + "00000001", Valor(Guardada("consulta_" + Ano + "00000001.xml"), "Numero"));
        }

        [Fact]
        public void CancelarNfse_devolve_a_confirmacao_e_guarda_a_resposta_da_prefeitura()
        {
            Envia(Lote());
            String resposta = "";
            plugin.BeltaroCancelarNfse(Pedido<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, certificado, ref resposta);
            Assert.Equal("00000001", Valor(resposta, "Numero"));
            Assert.Equal("1", Valor(resposta, "CodigoCancelamento"));
            // DataHora is only checked for presence, because its value comes from the service.
            Assert.NotNull(Valor(resposta, "DataHora"));
            Assert.NotNull(Valor(Guardada("cancelamento_00000001.xml"), "RetCancelamento"));

            // O número com o ano vai formatado, como as consultas o devolvem.
            BeltaroCancelarNfseEnvio comAno = Pedido<BeltaroCancelarNfseEnvio>("cancelar.xml");
            // The number sent is Ano followed by eight digits, but the reply must report only
            // "00000002".
            comAno.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Ano + "00000002";
            plugin.BeltaroCancelarNfse(comAno, url, certificado, ref resposta);
            Assert.Equal("00000002", Valor(resposta, "Numero"));

            // A confirmação também pode vir como Cancelamento.
            String cancelamento = RespondeUmaVez("CancelarNfse", "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Cancelamento versao=\"1.00\"><Confirmacao><Pedido>"
                + "<InfPedidoCancelamento Id=\"cancelamento1\"><IdentificacaoNfse><Numero>00000001</Numero><Cnpj>" + Cnpj + "</Cnpj><InscricaoMunicipal>12345678</InscricaoMunicipal>"
                + "<CodigoMunicipio>3106200</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido>"
                + "<DataHora>2026-12-14T10:00:00</DataHora></Confirmacao></Cancelamento></CancelarNfseResposta>");
            // The value returned by RespondeUmaVez is passed in place of url; its Cancelamento
            // wrapper must yield the same Numero and CodigoCancelamento as the usual confirmation.
            plugin.BeltaroCancelarNfse(Pedido<BeltaroCancelarNfseEnvio>("cancelar.xml"), cancelamento, certificado, ref resposta);
            Assert.Equal("00000001", Valor(resposta, "Numero"));
            Assert.Equal("1", Valor(resposta, "CodigoCancelamento"));
        }
    }
}
