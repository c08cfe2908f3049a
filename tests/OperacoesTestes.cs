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
            String resposta = Envia(Lote());
            Assert.Equal("1", Valor(resposta, "Protocolo"));
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_devolve_o_lote_processado_ou_o_aviso_de_nao_processado()
        {
            String resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, certificado, 3, 0, ref resposta);
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal("00000001", Valor(resposta, "Numero"));

            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, certificado, 0, 0, ref resposta);
            Assert.Equal(Rotinas.LoteNaoProcessado(), resposta);
            Assert.Equal("2", Valor(resposta, "Situacao"));
        }

        [Fact]
        public void ConsultarLoteRps_devolve_a_nfse_do_lote()
        {
            Envia(Lote());
            String resposta = "";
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
            plugin.BeltaroConsultarNfseRps(Pedido<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, certificado, ref porRps);
            Assert.Equal("00000002", Valor(porRps, "Numero"));
            Assert.Equal("Comercial Paulista Ltda", Valor(porRps, "RazaoSocial"));
            Assert.Equal(Ano + "00000002", Valor(Guardada("consulta_" + Ano + "00000002.xml"), "Numero"));

            plugin.BeltaroConsultarNfse(Pedido<BeltaroConsultarNfseEnvio>("consultarnfse.xml"), url, certificado, ref porNumero);
            Assert.Equal("00000001", Valor(porNumero, "Numero"));
            Assert.Equal("Maria da Silva", Valor(porNumero, "RazaoSocial"));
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
            Assert.NotNull(Valor(resposta, "DataHora"));
            Assert.NotNull(Valor(Guardada("cancelamento_00000001.xml"), "RetCancelamento"));
        }
    }
}
