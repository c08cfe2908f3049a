/*
 * Covers the rules the operations rely on. These are how error lists from the service become reply
 * documents, how a repeated RPS surfaces in a synchronous send, and schema validation before
 * anything is sent. They also cover the signature Ids, the values computed when an RPS is
 * converted, and how the prestador's CNPJ shapes the returned note number. Enviada links a sent
 * RPS to the stored city reply, so tests can inspect the values as they were transmitted.
 */
using System;
using System.IO;
using nfsecomum;
using Xunit;

namespace plugin_bhiss.Tests
{
    /// <summary>
    /// As regras e os caminhos de erro em que as operações se apoiam.
    /// </summary>
    public class RegrasTestes : ComServico
    {
        /// <summary>
        /// Consulta a NFS-e do RPS e devolve o que a prefeitura respondeu: a NFS-e com os valores
        /// do RPS como o plug-in os enviou.
        /// </summary>
        private String Enviada(String numeroRps)
        {
            // The query reply gives the note number without the year, so the stored file name is
            // rebuilt as "consulta_" + Ano + that number; for RPS "2" that is Ano + "00000002".
            BeltaroConsultarNfseRpsEnvio pedido = Pedido<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            pedido.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps;
            String resposta = "";
            plugin.BeltaroConsultarNfseRps(pedido, url, certificado, ref resposta);
            return Guardada("consulta_" + Ano + Valor(resposta, "Numero") + ".xml");
        }

        [Fact]
        public void ListaMensagemRetorno_vira_EnviarLoteRpsResposta_montada_a_mao()
        {
            String resposta = "";
            // Passing null as certificado leaves the lot unsigned, and the service's error list
            // comes back as an EnviarLoteRpsResposta with code E02 and no Protocolo.
            plugin.BeltaroEnviarLoteRps(Lote(), url, null, ref resposta);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta ", resposta);
            Assert.Equal("E02", Valor(resposta, "Codigo"));
            Assert.Equal("Elemento InfRps sem assinatura.", Valor(resposta, "Mensagem"));
            Assert.Null(Valor(resposta, "Protocolo"));

            // Texto com & e < volta escapado.
            String especial = RespondeUmaVez("GerarNfse", "<GerarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>E10</Codigo><Mensagem>Valor &lt; 0 &amp; inválido</Mensagem><Correcao>Informe um valor</Correcao></MensagemRetorno></ListaMensagemRetorno></GerarNfseResposta>");
            plugin.BeltaroEnviarLoteRps(Lote(), especial, certificado, ref resposta);
            Assert.Equal("Valor < 0 & inválido", Valor(resposta, "Mensagem"));

            String vazia = RespondeUmaVez("GerarNfse", "<GerarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                + "<MensagemRetorno><Codigo> </Codigo><Mensagem></Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></GerarNfseResposta>");
            // A list whose only message has a blank Codigo and empty texts is replaced in the
            // synchronous reply by the fixed E99 message, which is compared as the whole document,
            // namespaces included.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), vazia, certificado, 3, 0, ref resposta);
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Não foi retornada mensagem de retorno!</Mensagem><Correcao>Verificar erro encontrado!</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", resposta);
        }

        [Fact]
        public void RPS_repetido_volta_no_envio_sincrono_como_Situacao_3_com_as_mensagens_do_servico()
        {
            // Sending the lot first makes the synchronous send repeat RPS 2, which must come back
            // as Situacao 3 with E03 and the service's message.
            Envia(Lote());
            String resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), url, certificado, 3, 0, ref resposta);
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Equal("E03", Valor(resposta, "Codigo"));
            Assert.Contains("<Mensagem>RPS 2 já informado.</Mensagem>", resposta);
        }

        [Fact]
        public void Pedido_fora_do_schema_lanca_a_mensagem_do_ValidadorXml_e_nada_e_enviado()
        {
            BeltaroConsultarNfseRpsEnvio pedido = Pedido<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            // Removing Serie breaks the schema, so the call throws an Exception naming
            // nfse_bhiss.xsd and Serie; resposta keeping "nada" shows that the ref output was
            // never written.
            pedido.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = null;
            String resposta = "nada";
            Exception erro = Assert.Throws<Exception>(() => plugin.BeltaroConsultarNfseRps(pedido, UrlLivre(), certificado, ref resposta));
            Assert.Contains("nfse_bhiss.xsd", erro.Message);
            Assert.Contains("Serie", erro.Message);
            Assert.Equal("nada", resposta);
        }

        [Fact]
        public void Servico_confere_as_assinaturas_tambem_com_Ids_rps_na_url_pbh()
        {
            String log = Path.Combine(Pasta, "plugin_bhiss.log");
            // The log is deleted first so that ReadAllText sees only this send; with that path
            // appended to url, the logged InfRps Id takes the "rps:rps1" form and the lot still
            // gets protocol 1.
            File.Delete(log);
            String resposta = "";
            plugin.BeltaroEnviarLoteRps(Lote(), url + "bhiss.pbh.gov.br/nfse/", certificado, ref resposta);
            Assert.Equal("1", Valor(resposta, "Protocolo"));
            Assert.Contains("<InfRps Id=\"rps:rps1\">", File.ReadAllText(log));
        }

        [Fact]
        public void ConverteGerarNfseEnvio_calcula_valores_natureza_e_dados_do_tomador()
        {
            BeltaroEnviarLoteRpsEnvio lote = Lote();
            nfsetipos.tcInfDeclaracaoPrestacaoServico rps1 = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            nfsetipos.tcInfDeclaracaoPrestacaoServico rps2 = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
            // ValorInss 7, ExigibilidadeISS 6 and a foreign UF on RPS 1, plus ValorIssSpecified
            // false on RPS 2, set up the cases checked below.
            rps1.Servico.Valores.ValorInss = 7;
            rps1.Servico.ExigibilidadeISS = 6;
            rps1.Tomador.Endereco.Uf = "EX";
            rps2.Servico.Valores.ValorIssSpecified = false;
            Envia(lote);

            // RPS 1: ISS não retido; INSS sem flag não desconta; estrangeiro sem identificação, CEP e e-mail.
            String nota = Enviada("1");
            // A base of 1000.00 at rate 0.05 with ISS not retained leaves no ValorIssRetido, and
            // the net is expected to be 963.50.
            Assert.Equal("1000.00", Valor(nota, "BaseCalculo"));
            Assert.Equal("0.05", Valor(nota, "Aliquota"));
            Assert.Null(Valor(nota, "ValorIssRetido"));
            Assert.Equal("963.50", Valor(nota, "ValorLiquidoNfse"));
            Assert.Equal("5", Valor(nota, "NaturezaOperacao"));
            Assert.Null(Valor(nota, "IdentificacaoTomador"));
            Assert.Null(Valor(nota, "Cep"));
            Assert.Null(Valor(nota, "Email"));
            Assert.Equal("3132000000", Valor(nota, "Telefone"));

            // RPS 2: ISS retido e tomador em outro município: natureza 2 e o município do tomador.
            nota = Enviada("2");
            // Worked example: 1900.00 × 0.05 = 95.00 retained, and 1900.00 − 95.00 = 1795.00, the
            // expected ValorLiquidoNfse.
            Assert.Equal("1900.00", Valor(nota, "BaseCalculo"));
            Assert.Equal("95.00", Valor(nota, "ValorIssRetido"));
            Assert.Equal("1795.00", Valor(nota, "ValorLiquidoNfse"));
            Assert.Equal("2", Valor(nota, "NaturezaOperacao"));
            Assert.Equal("3550308", Valor(nota, "CodigoMunicipio"));
            Assert.Equal("1310100", Valor(nota, "Cep"));

            // Tomador no município do serviço e prestador fora dele: natureza 2.
            lote = Lote();
            // This moves the prestador to municipality 3550308 and sets QuantidadeRps to 1. The
            // first RPS is renumbered 3 so it does not repeat RPS 1 or 2, which were already sent
            // in this test.
            lote.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = 3550308;
            lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 1;
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "3";
            Envia(lote);
            Assert.Equal("2", Valor(Enviada("3"), "NaturezaOperacao"));
        }

        [Theory]
        [InlineData(Cnpj, "")]
        [InlineData("22333444000155", "ano")]
        [InlineData("33444555000166", "ano")]
        public void Configurador_do_prestador_decide_o_numero_da_nfse_devolvida(String cnpj, String prefixo)
        {
            // Each row pairs a CNPJ with an expected prefix: "" keeps the eight-digit number,
            // while "ano" is replaced by Ano, so the second row expects Ano + "00000001".
            Envia(Lote(cnpj));
            String resposta = "";
            plugin.BeltaroConsultarLoteRps(Pedido<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml", cnpj), url, certificado, ref resposta);
            Assert.Equal(prefixo.Replace("ano", Ano) + "00000001", Valor(resposta, "Numero"));
        }
    }
}
