/*
 * Each test first creates the data it needs through the plug-in, because Servidor keeps batches
 * and NFS-e only in memory and starts empty for every test. Requests come from the exemplo/ XML
 * files, deserialized with XmlSerializer into the plug-in's request types, and some tests change
 * fields before sending. Replies are read with Valores, which matches elements by local name only,
 * so the assertions ignore namespaces and nesting. Where a test needs a reply that Servidor never
 * builds, CidadeQueResponde stands up a second listener that answers once with a fixed body and
 * keeps the request it received.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;
using cidade = nfse_supernova_ribeiraodasneves;

namespace tests
{
    // Each test gets its own replacement of the city's web service on a free loopback port and
    // calls the plug-in through IPluginSolucao, as the host does, with the exemplo/ request files.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new PluginTests for every [Fact], so this server's protocol and NFS-e
        /// counters start at zero in each test; that is why the first protocol is 000001 and the
        /// first note is number 1.
        /// </summary>
        private readonly servidor_supernova_ribeiraodasneves.Servidor servidor;
        private readonly string url;
        /// <summary>
        /// Stays null unless the test calls CidadeQueResponde; Dispose closes it with ?. for that
        /// reason.
        /// </summary>
        private HttpListener cidadeDeTeste;
        /// <summary>
        /// Written on the listener's callback thread after it reads the whole request and before it
        /// sends the reply, so it is already set when the plug-in call returns.
        /// </summary>
        private string pedidoRecebido;
        private readonly IPluginSolucao plugin = new plugins.plugin_supernova_ribeiraodasneves();
        private readonly X509Certificate2 certificado = new X509Certificate2(Arquivo("certificado.pfx"), "1234");

        public PluginTests()
        {
            // The URL has no trailing slash; Servidor adds one itself when it registers the
            // prefix.
            url = UrlLivre();
            servidor = new servidor_supernova_ribeiraodasneves.Servidor(url);
            servidor.Inicia();
        }

        private static string UrlLivre()
        {
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            string livre = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/nfe/snissdigitalsvc";
            porta.Stop();
            return livre;
        }

        // A city that answers one call with the root raiz holding corpo, for the shapes that the
        // replacement does not give; it keeps the request that it got.
        private string CidadeQueResponde(string operacao, string raiz, string corpo)
        {
            string endereco = UrlLivre();
            cidadeDeTeste = new HttpListener();
            // HttpListener accepts a prefix only when it ends in "/".
            cidadeDeTeste.Prefixes.Add(endereco + "/");
            cidadeDeTeste.Start();
            // Only one BeginGetContext is made, so this listener answers only the first request it
            // receives.
            cidadeDeTeste.BeginGetContext(chamada =>
            {
                HttpListenerContext contexto = cidadeDeTeste.EndGetContext(chamada);
                pedidoRecebido = new StreamReader(contexto.Request.InputStream).ReadToEnd();
                // Uses the same namespace declarations that Servidor puts on its reply roots, so
                // the plug-in parses both kinds of reply the same way.
                string retorno = "<" + raiz + " xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">" + corpo + "</" + raiz + ">";
                // As in Servidor, the reply XML is escaped as text inside <return>. Unlike
                // Servidor, which echoes the request's namespace, this one uses a fixed namespace
                // on the Response element.
                byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + operacao + "Response xmlns=\"http://nfse.ribeiraodasneves.mg.gov.br/\"><return xmlns=\"\">"
                    + SecurityElement.Escape(retorno) + "</return></" + operacao + "Response></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                // Close(bytes, true) writes the body and then closes the response; ContentLength64
                // has to be set before that.
                contexto.Response.Close(bytes, true);
            }, null);
            return endereco;
        }

        public void Dispose()
        {
            // Closing the listener makes the GetContext call in Servidor's thread throw, and that
            // thread then ends.
            servidor.Para();
            cidadeDeTeste?.Close();
        }

        private static string Arquivo(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        private static T Pedido<T>(string operacao)
        {
            // Each call reads the file again and returns a new object, so a test can change its
            // copy freely.
            using (StreamReader leitor = new StreamReader(Arquivo("exemplo/" + operacao + ".xml")))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private static string[] Valores(string xml, string nome)
        {
            // Returns the text of every element whose local name matches, in document order,
            // including text from nested elements. It returns an empty array when no element
            // matches. For example, Servidor's Resumo writes the NFS-e Numero before the RPS
            // Numero, which is why the assertions list the NFS-e number first.
            return XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == nome).Select(e => e.Value).ToArray();
        }

        private string EnviaLote(X509Certificate2 comCertificado)
        {
            string resposta = null;
            // The plug-in returns its answer through the ref argument, not through a return value.
            plugin.BeltaroEnviarLoteRps(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"), url, comCertificado, ref resposta);
            return resposta;
        }

        [Fact]
        public void Versao_informa_3()
        {
            string versao = null;
            plugin.Versao(ref versao);
            Assert.Equal("3", versao);
        }

        [Fact]
        public void RetornaURLs_da_o_mesmo_endereco_nos_dois_ambientes()
        {
            string producao = null, homologacao = null;
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The ?wsdl query does no harm as a listener address, because Servidor drops
            // everything after '?' when it builds its prefix.
            Assert.EndsWith("/nfe/snissdigitalsvc?wsdl", producao);
            Assert.Equal(producao, homologacao);
        }

        [Fact]
        public void EnviarLoteRps_assinado_devolve_o_protocolo()
        {
            string resposta = EnviaLote(certificado);
            // Servidor always adds an L000 ListaMensagemRetorno next to the protocol, but the test
            // expects the plug-in's reply to have none.
            Assert.Equal(new[] { "000001" }, Valores(resposta, "Protocolo"));
            Assert.Equal(new[] { "1" }, Valores(resposta, "NumeroLote"));
            Assert.Empty(Valores(resposta, "ListaMensagemRetorno"));

            // A city that accepts the batch with no ListaMensagemRetorno beside the protocol; the
            // retention's responsible goes with the RPS.
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // XmlSerializer writes ResponsavelRetencao only when ResponsavelRetencaoSpecified is
            // true, so both properties must be set.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = 1;
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
            // No certificate is passed; the one-shot city does not look at signatures.
            plugin.BeltaroEnviarLoteRps(lote, CidadeQueResponde("RecepcionarLoteRps", "EnviarLoteRpsResposta", "<NumeroLote>1</NumeroLote><Protocolo>000007</Protocolo>"), null, ref resposta);
            Assert.Equal(new[] { "000007" }, Valores(resposta, "Protocolo"));
            // The inner request travels as escaped text in an element named xml inside the SOAP
            // call. Its text is parsed a second time to find ResponsavelRetencao.
            Assert.Equal(new[] { "1" }, Valores(Valores(pedidoRecebido, "xml").Single(), "ResponsavelRetencao"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_nao_e_oferecido()
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRpsSincrono(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"), url, certificado, 3, 5, ref resposta);
            // The test expects a single Mensagem that names the synchronous operation.
            Assert.Contains("EnviarLoteRpsSincrono", Valores(resposta, "Mensagem").Single());
        }

        [Fact]
        public void ConsultarLoteRps_devolve_a_nfse_sem_a_letra_fora_de_producao()
        {
            // The batch is sent unsigned. Servidor's AssinaturasValidas returns true when there is
            // no Signature element, so the batch is still accepted.
            EnviaLote(null);
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps"), url, null, ref resposta);
            // Servidor's reply has no Situacao element; the 4 is expected from the plug-in's
            // conversion, and the converter test checks the same value.
            Assert.Equal("4", Valores(resposta, "Situacao").Single());
            Assert.Equal(new[] { "1", "00001" }, Valores(resposta, "Numero"));
            // Serie comes from Servidor's Declaracao copy of the exemplo RPS.
            Assert.Equal("E", Valores(resposta, "Serie").Single());
        }

        [Fact]
        public void ConsultarNfseRps_devolve_a_nfse_do_rps()
        {
            EnviaLote(null);
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps");
            // Asks for the second RPS of the exemplo batch, which has at least two RPS
            // (ListaRps[1] is used further down).
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "2";
            string resposta = null;
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            Assert.Equal(new[] { "2", "00002" }, Valores(resposta, "Numero"));
            Assert.Single(Valores(resposta, "CodigoVerificacao"));

            // Servidor compares RPS numbers as exact strings. So this lookup finds RPS 1 only if
            // the plug-in sends the number in the same form the batch stored it.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "0000001";
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            Assert.Equal(new[] { "1", "00001" }, Valores(resposta, "Numero"));

            // The body uses ListaMensagemRetornoLote/MensagemRetornoLote, a shape that Servidor's
            // Mensagem never produces.
            plugin.BeltaroConsultarNfseRps(envio, CidadeQueResponde("ConsultarNfsePorRps", "ConsultarNfseRpsResposta", "<ListaMensagemRetornoLote><MensagemRetornoLote><Codigo>E4</Codigo><Mensagem>RPS não encontrado.</Mensagem></MensagemRetornoLote></ListaMensagemRetornoLote>"), null, ref resposta);
            Assert.Equal(new[] { "RPS não encontrado." }, Valores(resposta, "Mensagem"));
        }

        [Fact]
        public void ConsultarNfse_devolve_a_primeira_nfse_da_faixa()
        {
            EnviaLote(null);
            string resposta = null;
            plugin.BeltaroConsultarNfse(Pedido<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse"), url, null, ref resposta);
            // Servidor's ConsultarNfseFaixa removes a leading T or P before comparing numbers, so
            // T1 falls inside a numeric range. Only one CompNfse is expected, so the exemplo range
            // must cover just one of the batch's notes.
            Assert.Equal("T1", Valores(resposta, "Numero").First());
            Assert.Single(Valores(resposta, "CompNfse"));
        }

        [Fact]
        public void CancelarNfse_assinado_e_confirmado()
        {
            EnviaLote(null);
            string resposta = null;
            // Signed. Servidor checks every Signature it finds and echoes CodigoCancelamento from
            // the request.
            plugin.BeltaroCancelarNfse(Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse"), url, certificado, ref resposta);
            Assert.Equal("T1", Valores(resposta, "Numero").Single());
            Assert.Equal("1", Valores(resposta, "CodigoCancelamento").Single());
            Assert.Single(Valores(resposta, "DataHora"));
        }

        [Fact]
        public void Conversores_de_resposta_mantem_os_valores_da_cidade()
        {
            // The conversion methods are called directly on the concrete plug-in, with no server
            // involved.
            plugins.plugin_supernova_ribeiraodasneves conversor = new plugins.plugin_supernova_ribeiraodasneves();
            cidade.tcInfNfse nfse = new cidade.tcInfNfse
            {
                Id = "T7", Numero = "T7", CodigoVerificacao = "ABC", DataEmissao = new DateTime(2026, 12, 14),
                PrestadorServico = new cidade.tcDadosPrestador { Endereco = new cidade.tcEndereco { Numero = "250" } },
                DeclaracaoPrestacaoServico = new cidade.tcDeclaracaoPrestacaoServico
                {
                    InfDeclaracaoPrestacaoServico = new cidade.tcInfDeclaracaoPrestacaoServico
                    {
                        Rps = new cidade.tcInfRps { IdentificacaoRps = new cidade.tcIdentificacaoRps { Numero = "00007", Serie = "E", Tipo = 1 } },
                        Tomador = new cidade.tcDadosTomador
                        {
                            IdentificacaoTomador = new cidade.tcIdentificacaoTomador { CpfCnpj = new cidade.tcCpfCnpj { Item = "12345678909" } },
                            Endereco = new cidade.tcEndereco { Endereco = "Calle Mayor" },
                        },
                        Servico = new cidade.tcDadosServico
                        {
                            ResponsavelRetencao = 2, ResponsavelRetencaoSpecified = true,
                            Valores = new cidade.tcValoresDeclaracaoServico
                            {
                                ValorServicos = 1000m, ValorIss = 25m, ValorIssSpecified = true, Aliquota = 2.5m, AliquotaSpecified = true,
                                ValorPis = 6.5m, ValorPisSpecified = true, DescontoCondicionado = 10m, DescontoCondicionadoSpecified = true,
                            },
                        },
                    },
                },
            };
            // The same one-item list is passed to three converters.
            cidade.tcCompNfse[] lista = { new cidade.tcCompNfse { Nfse = new cidade.tcNfse { InfNfse = nfse } } };

            nfsetipos.ConsultarLoteRpsResposta lote = conversor.ConverteConsultarLoteRpsResposta(new cidade.ConsultarLoteRpsResposta { Item = new cidade.ConsultarLoteRpsRespostaListaNfse { CompNfse = lista } });
            nfsetipos.tcInfNfse convertida = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)lote.Item).CompNfse[0].Nfse.InfNfse;
            nfsetipos.tcDadosServico servico = convertida.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
            Assert.Equal(4, lote.Situacao);
            Assert.Equal("07", convertida.Numero);
            Assert.Equal(new[] { 25m, 2.5m, 6.5m, 10m }, new[] { servico.Valores.ValorIss, servico.Valores.Aliquota, servico.Valores.ValorPis, servico.Valores.DescontoCondicionado });
            Assert.True(servico.Valores.ValorIssSpecified && servico.Valores.DescontoCondicionadoSpecified && servico.ResponsavelRetencaoSpecified);
            Assert.Equal(2, servico.ResponsavelRetencao);
            Assert.Equal("250", convertida.EnderecoPrestadorServico.Numero);
            Assert.Equal("Calle Mayor", convertida.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco);

            nfsetipos.ConsultarNfseRpsResposta rps = conversor.ConverteConsultarNfseRpsResposta(new cidade.ConsultarNfseRpsResposta { Item = lista[0] });
            Assert.Equal(25m, ((nfsetipos.tcCompNfse)rps.Item).Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss);
            // The range converter gets a ConsultarLoteRpsResposta whose Item is a
            // ConsultarNfseFaixaRespostaListaNfse.
            nfsetipos.ConsultarNfseFaixaResposta faixa = conversor.ConverteConsultarNfseResposta(new cidade.ConsultarLoteRpsResposta { Item = new cidade.ConsultarNfseFaixaRespostaListaNfse { CompNfse = lista } });
            Assert.Equal("00007", ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);

            // Unlike the InfNfse Numero, the cancellation's "T7" is expected to stay unchanged.
            cidade.tcInfPedidoCancelamento pedido = new cidade.tcInfPedidoCancelamento
            {
                Id = "c1", CodigoCancelamento = 2,
                IdentificacaoNfse = new cidade.tcIdentificacaoNfse { Numero = "T7", CodigoMunicipio = 3154606, CpfCnpj = new cidade.tcCpfCnpj { Item = "11222333000181" } },
            };
            nfsetipos.CancelarNfseResposta cancelamento = conversor.ConverteCancelarNfseResposta(new cidade.CancelarNfseResposta
            {
                Item = new cidade.tcCancelamentoNfse { Confirmacao = new cidade.tcConfirmacaoCancelamento { DataHora = new DateTime(2026, 12, 14), Pedido = new cidade.tcPedidoCancelamento { InfPedidoCancelamento = pedido } } },
            });
            nfsetipos.tcInfPedidoCancelamento convertido = ((nfsetipos.tcCancelamentoNfse[])cancelamento.Item)[0].Confirmacao.Pedido.InfPedidoCancelamento;
            // The elements are compared as boxed objects with Equals, so the expected types must
            // match exactly: an int for CodigoMunicipio and an sbyte for CodigoCancelamento,
            // because a boxed int 2 is not equal to a boxed sbyte 2.
            Assert.Equal(new object[] { "T7", "11222333000181", 3154606, (sbyte)2 }, new object[] { convertido.IdentificacaoNfse.Numero, convertido.IdentificacaoNfse.CpfCnpj.Item, convertido.IdentificacaoNfse.CodigoMunicipio, convertido.CodigoCancelamento });
        }

        [Fact]
        public void Credenciais_erradas_sao_recusadas_pela_cidade()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // Servidor looks a provider up by CNPJ, municipal registration, secret phrase and
            // password together. One wrong field gives E45, and Responde stops before
            // RecepcionarLoteRps, so no protocol is issued.
            lote.Credenciais.Senha = "errada";
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            Assert.Equal(new[] { "E45" }, Valores(resposta, "Codigo"));
            Assert.Empty(Valores(resposta, "Protocolo"));

            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            consulta.Credenciais.Senha = "errada";
            plugin.BeltaroConsultarLoteRps(consulta, url, null, ref resposta);
            // The test expects Situacao 3 together with E45 from the lot query.
            Assert.Equal(new[] { "3", "E45" }, Valores(resposta, "Situacao").Concat(Valores(resposta, "Codigo")));
        }

        [Fact]
        public void Pedido_fora_do_esquema_para_antes_do_envio()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // Discriminacao is removed from the second RPS. Port 9 has no listener, and the test
            // expects the schema exception rather than a connection error.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            string resposta = null;
            Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroEnviarLoteRps(lote, "http://127.0.0.1:9/", certificado, ref resposta));

            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // A 13-digit CNPJ, one digit short of the 14 it needs.
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = "1122233300018";
            Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroConsultarLoteRps(consulta, "http://127.0.0.1:9/", null, ref resposta));
        }

        [Fact]
        public void Protocolo_e_rps_desconhecidos_voltam_como_mensagens()
        {
            string resposta = null;
            // No batch has been sent in this test, so Servidor's lot table is empty and it answers
            // E86.
            plugin.BeltaroConsultarLoteRps(Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps"), url, null, ref resposta);
            Assert.Equal(new[] { "3", "E86" }, Valores(resposta, "Situacao").Concat(Valores(resposta, "Codigo")));

            plugin.BeltaroConsultarNfseRps(Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps"), url, null, ref resposta);
            // Servidor sends only E4, so the test expects E999 to be added first by the plug-in.
            Assert.Equal(new[] { "E999", "E4" }, Valores(resposta, "Codigo"));
        }

        [Fact]
        public void Segundo_cancelamento_e_recusado()
        {
            EnviaLote(null);
            string resposta = null;
            plugin.BeltaroCancelarNfse(Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse"), url, null, ref resposta);
            // The first call marks the note as cancelled, so the second call gets E79 and no
            // Confirmacao.
            plugin.BeltaroCancelarNfse(Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse"), url, null, ref resposta);
            Assert.Equal(new[] { "E79" }, Valores(resposta, "Codigo"));
            Assert.Empty(Valores(resposta, "DataHora"));
        }
    }
}
