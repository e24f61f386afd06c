// Replacement for Ribeirão das Neves' NFS-e SOAP web service, which cannot be reached here. It
// listens with HttpListener on the loopback URL it is given and answers the five operations that
// the plug-in's IssDigitalControllerService calls, in the shapes the plug-in reads. Providers come
// from prestadores.xml beside it; batches and NFS-e live in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace servidor_supernova_ribeiraodasneves
{
    public class Servidor
    {
        private const string RAIZ = " xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\"";
        private const int NOTASPORPAGINA = 50;
        private static readonly Dictionary<string, string> RAIZES = new Dictionary<string, string> {
            { "RecepcionarLoteRps", "EnviarLoteRpsResposta" }, { "ConsultarLoteRps", "ConsultarLoteRpsResposta" },
            { "ConsultarNfsePorRps", "ConsultarNfseRpsResposta" }, { "ConsultarNfseFaixa", "ConsultarNfseFaixaResposta" },
            { "CancelarNfse", "CancelarNfseResposta" } };

        private class Nota
        {
            public string Numero, CodigoVerificacao, Cnpj, InscricaoMunicipal, Serie, Tipo, RpsNumero, Declaracao;
            public DateTime DataEmissao;
            public decimal BaseCalculo, Aliquota, ValorIss, ValorLiquido;
            public XElement Prestador;
            public bool Cancelada;
        }

        private class Lote
        {
            public string Cnpj, Mensagens;
            public List<Nota> Notas = new List<Nota>();
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly XElement prestadores;
        private readonly List<Nota> notas = new List<Nota>();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private int ultimaNota, ultimoProtocolo;

        public Servidor(string url)
        {
            ouvinte.Prefixes.Add(url.Split('?')[0].TrimEnd('/') + "/");
            prestadores = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.xml"));
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string resposta;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlElement operacao = (XmlElement)envelope.GetElementsByTagName("Body", "*")[0].SelectSingleNode("*");
                    string retorno;
                    lock (notas)
                    {
                        retorno = Responde(operacao.LocalName, operacao.SelectSingleNode("*").InnerText);
                    }
                    resposta = "<" + operacao.LocalName + "Response xmlns=\"" + operacao.NamespaceURI + "\"><return xmlns=\"\">" + SecurityElement.Escape(retorno) + "</return></" + operacao.LocalName + "Response>";
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + resposta + "</soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string operacao, string xml)
        {
            XmlDocument pedido = new XmlDocument { PreserveWhitespace = true };
            pedido.LoadXml(xml);
            string raiz = RAIZES[operacao];
            string corpo = AssinaturasValidas(pedido) ? null : Mensagem("E63", "Assinatura digital inválida.", "Assine o XML com um certificado válido.");
            foreach (XmlElement prestador in pedido.GetElementsByTagName("Prestador", "*"))
            {
                if (corpo == null && Prestador(prestador) == null)
                {
                    corpo = Mensagem("E45", "Prestador não encontrado ou credenciais inválidas.", "Informe CNPJ, inscrição municipal, frase secreta e senha cadastrados.");
                }
            }
            if (corpo == null)
            {
                switch (operacao)
                {
                    case "RecepcionarLoteRps": corpo = RecepcionarLoteRps(pedido); break;
                    case "ConsultarLoteRps": corpo = ConsultarLoteRps(pedido); break;
                    case "ConsultarNfsePorRps": corpo = ConsultarNfsePorRps(pedido); break;
                    case "ConsultarNfseFaixa": corpo = ConsultarNfseFaixa(pedido); break;
                    default: corpo = CancelarNfse(pedido); break;
                }
            }
            if (corpo.StartsWith("<MensagemRetorno>"))
            {
                corpo = "<ListaMensagemRetorno>" + corpo + "</ListaMensagemRetorno>";
            }
            return "<" + raiz + RAIZ + ">" + corpo + "</" + raiz + ">";
        }

        private string RecepcionarLoteRps(XmlDocument pedido)
        {
            XmlElement loteRps = (XmlElement)pedido.GetElementsByTagName("LoteRps", "*")[0];
            Lote lote = new Lote { Cnpj = Texto(loteRps, "CpfCnpj"), Mensagens = "" };
            string protocolo = (++ultimoProtocolo).ToString("D6");
            lotes[protocolo] = lote;
            foreach (XmlElement declaracao in pedido.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*"))
            {
                XmlElement rps = (XmlElement)declaracao.SelectSingleNode("*[local-name()='Rps']/*[local-name()='IdentificacaoRps']");
                XmlElement valores = (XmlElement)declaracao.SelectSingleNode("*[local-name()='Servico']/*[local-name()='Valores']");
                Nota nota = new Nota
                {
                    RpsNumero = Texto(rps, "Numero"), Serie = Texto(rps, "Serie"), Tipo = Texto(rps, "Tipo"),
                    Prestador = Prestador((XmlElement)declaracao.SelectSingleNode("*[local-name()='Prestador']")),
                    Declaracao = SemNamespace(declaracao), DataEmissao = DateTime.Now,
                };
                nota.Cnpj = (string)nota.Prestador.Element("Cnpj");
                nota.InscricaoMunicipal = (string)nota.Prestador.Element("InscricaoMunicipal");
                if (notas.Concat(lote.Notas).Any(n => n.Cnpj == nota.Cnpj && n.RpsNumero == nota.RpsNumero && n.Serie == nota.Serie && n.Tipo == nota.Tipo))
                {
                    lote.Mensagens += Mensagem("E10", "RPS " + nota.RpsNumero + " série " + nota.Serie + " já convertido em NFS-e.", "Envie um RPS com outro número.");
                }
                nota.BaseCalculo = Valor(valores, "ValorServicos") - Valor(valores, "ValorDeducoes") - Valor(valores, "DescontoIncondicionado");
                nota.Aliquota = Valor(valores, "Aliquota");
                nota.ValorIss = valores.SelectSingleNode("*[local-name()='ValorIss']") != null ? Valor(valores, "ValorIss") : Math.Round(nota.BaseCalculo * nota.Aliquota / 100, 2);
                nota.ValorLiquido = Valor(valores, "ValorServicos") - new[] { "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll", "OutrasRetencoes", "DescontoIncondicionado", "DescontoCondicionado" }.Sum(v => Valor(valores, v))
                    - (Texto(declaracao, "IssRetido") == "1" ? nota.ValorIss : 0);
                nota.Numero = (Texto(declaracao, "Producao") == "2" ? "T" : "") + (ultimaNota + lote.Notas.Count + 1);
                using (SHA1 sha1 = SHA1.Create())
                {
                    nota.CodigoVerificacao = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + nota.Cnpj + nota.DataEmissao.Ticks))).Replace("-", "").Substring(0, 9);
                }
                lote.Notas.Add(nota);
            }
            if (lote.Mensagens == "")
            {
                notas.AddRange(lote.Notas);
                ultimaNota += lote.Notas.Count;
            }
            else
            {
                lote.Notas.Clear();
            }
            return E("NumeroLote", Texto(loteRps, "NumeroLote")) + E("DataRecebimento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) + E("Protocolo", protocolo)
                + "<ListaMensagemRetorno>" + Mensagem("L000", "Lote recebido com sucesso.", "") + "</ListaMensagemRetorno>";
        }

        private string ConsultarLoteRps(XmlDocument pedido)
        {
            XmlElement prestador = (XmlElement)pedido.GetElementsByTagName("Prestador", "*")[0];
            Lote lote;
            if (!lotes.TryGetValue(Texto(pedido.DocumentElement, "Protocolo"), out lote) || lote.Cnpj != Texto(prestador, "CpfCnpj"))
            {
                return Mensagem("E86", "Número do protocolo inválido ou inexistente.", "Informe o protocolo devolvido no envio do lote.");
            }
            if (lote.Mensagens != "")
            {
                return lote.Mensagens;
            }
            return "<ListaNfse>" + string.Concat(lote.Notas.Select(n => "<CompNfse><Nfse versao=\"2.01\"><InfNfse Id=\"nfse" + n.Numero + "\">"
                + E("Numero", n.Numero) + E("CodigoVerificacao", n.CodigoVerificacao) + E("DataEmissao", n.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"))
                + "<ValoresNfse>" + E("BaseCalculo", Decimal(n.BaseCalculo)) + E("Aliquota", Decimal(n.Aliquota))
                + E("ValorIss", Decimal(n.ValorIss)) + E("ValorLiquidoNfse", Decimal(n.ValorLiquido)) + "</ValoresNfse>"
                + "<PrestadorServico><IdentificacaoPrestador><CpfCnpj>" + E("Cnpj", n.Cnpj) + "</CpfCnpj>" + E("InscricaoMunicipal", n.InscricaoMunicipal) + "</IdentificacaoPrestador>"
                + E("RazaoSocial", (string)n.Prestador.Element("RazaoSocial")) + n.Prestador.Element("Endereco").ToString(SaveOptions.DisableFormatting) + "</PrestadorServico>"
                + "<OrgaoGerador>" + E("CodigoMunicipio", (string)n.Prestador.Element("Endereco").Element("CodigoMunicipio")) + E("Uf", (string)n.Prestador.Element("Endereco").Element("Uf")) + "</OrgaoGerador>"
                + "<DeclaracaoPrestacaoServico>" + n.Declaracao + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>")) + "</ListaNfse>";
        }

        private string ConsultarNfsePorRps(XmlDocument pedido)
        {
            XmlElement rps = (XmlElement)pedido.GetElementsByTagName("IdentificacaoRps", "*")[0];
            string cnpj = Texto((XmlElement)pedido.GetElementsByTagName("Prestador", "*")[0], "CpfCnpj");
            string numero = Texto(rps, "Numero"), serie = Texto(rps, "Serie"), tipo = Texto(rps, "Tipo");
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.RpsNumero == numero && n.Serie == serie && n.Tipo == tipo);
            return nota == null ? Mensagem("E4", "Esse RPS não foi enviado para a nossa base de dados.", "Envie o lote com o RPS.") : Resumo(nota);
        }

        private string ConsultarNfseFaixa(XmlDocument pedido)
        {
            string cnpj = Texto((XmlElement)pedido.GetElementsByTagName("Prestador", "*")[0], "CpfCnpj");
            long inicial = NumeroSemLetra(Texto(pedido.DocumentElement, "NumeroNfseInicial"));
            string numeroFinal = Texto(pedido.DocumentElement, "NumeroNfseFinal");
            long final = numeroFinal == null ? inicial : NumeroSemLetra(numeroFinal);
            int pagina = Math.Max(1, int.Parse(Texto(pedido.DocumentElement, "Pagina") ?? "1"));
            List<Nota> achadas = notas.Where(n => n.Cnpj == cnpj && NumeroSemLetra(n.Numero) >= inicial && NumeroSemLetra(n.Numero) <= final)
                .Skip((pagina - 1) * NOTASPORPAGINA).Take(NOTASPORPAGINA).ToList();
            if (achadas.Count == 0)
            {
                return Mensagem("E180", "Nenhuma NFS-e encontrada na faixa informada.", "Verifique a faixa de números informada.");
            }
            return "<ListaNfse>" + string.Concat(achadas.Select(Resumo)) + "</ListaNfse>";
        }

        private string CancelarNfse(XmlDocument pedido)
        {
            XmlElement identificacao = (XmlElement)pedido.GetElementsByTagName("IdentificacaoNfse", "*")[0];
            long numero = NumeroSemLetra(Texto(identificacao, "Numero"));
            string cnpj = Texto(identificacao, "CpfCnpj"), inscricaoMunicipal = Texto(identificacao, "InscricaoMunicipal");
            Nota nota = notas.FirstOrDefault(n => NumeroSemLetra(n.Numero) == numero && n.Cnpj == cnpj && n.InscricaoMunicipal == inscricaoMunicipal);
            if (nota == null)
            {
                return Mensagem("E78", "NFS-e não encontrada para o prestador informado.", "Informe o número de uma NFS-e emitida pelo prestador.");
            }
            if (nota.Cancelada)
            {
                return Mensagem("E79", "Essa NFS-e já está cancelada.", "Não é preciso cancelá-la de novo.");
            }
            nota.Cancelada = true;
            return "<RetCancelamento><NfseCancelamento><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse>" + E("Numero", nota.Numero)
                + "<CpfCnpj>" + E("Cnpj", nota.Cnpj) + "</CpfCnpj>" + E("InscricaoMunicipal", nota.InscricaoMunicipal) + E("CodigoMunicipio", Texto(identificacao, "CodigoMunicipio"))
                + "</IdentificacaoNfse>" + E("CodigoCancelamento", Texto(pedido.DocumentElement, "CodigoCancelamento")) + "</InfPedidoCancelamento></Pedido>"
                + E("DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) + "</Confirmacao></NfseCancelamento></RetCancelamento>";
        }

        // The short form of an NFS-e that the queries by RPS and by range return.
        private static string Resumo(Nota nota)
        {
            return "<CompNfse><Nfse><InfNfse>" + E("Numero", nota.Numero) + E("CodigoControle", nota.CodigoVerificacao) + E("DataEmissao", nota.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"))
                + "<IdentificacaoRps>" + E("Numero", nota.RpsNumero) + E("Serie", nota.Serie) + E("Tipo", nota.Tipo) + "</IdentificacaoRps></InfNfse></Nfse></CompNfse>";
        }

        private XElement Prestador(XmlElement prestador)
        {
            return prestadores.Elements("Prestador").FirstOrDefault(p => (string)p.Element("Cnpj") == Texto(prestador, "CpfCnpj")
                && (string)p.Element("InscricaoMunicipal") == Texto(prestador, "InscricaoMunicipal")
                && (string)p.Element("FraseSecreta") == Texto(prestador, "FraseSecreta") && (string)p.Element("Senha") == Texto(prestador, "Senha"));
        }

        private static bool AssinaturasValidas(XmlDocument pedido)
        {
            foreach (XmlElement assinatura in pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(pedido);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                {
                    return false;
                }
            }
            return true;
        }

        // The element's copy with no namespace, for the replies' unprefixed children; the
        // provider's credentials are left out.
        private static string SemNamespace(XmlNode no)
        {
            if (!(no is XmlElement))
            {
                return SecurityElement.Escape(no.Value);
            }
            if (no.LocalName == "FraseSecreta" || no.LocalName == "Senha" || no.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
            {
                return "";
            }
            return "<" + no.LocalName + ">" + string.Concat(no.ChildNodes.Cast<XmlNode>().Select(SemNamespace)) + "</" + no.LocalName + ">";
        }

        private static string Texto(XmlElement elemento, string nome)
        {
            XmlNode no = elemento.SelectSingleNode(".//*[local-name()='" + nome + "']");
            return no?.InnerText.Trim();
        }

        private static decimal Valor(XmlElement elemento, string nome)
        {
            return decimal.Parse(Texto(elemento, nome) ?? "0", CultureInfo.InvariantCulture);
        }

        private static string Decimal(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static long NumeroSemLetra(string numero)
        {
            long valor;
            return long.TryParse(numero.TrimStart('T', 'P'), out valor) ? valor : -1;
        }

        private static string E(string nome, string valor)
        {
            return "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        private static string Mensagem(string codigo, string mensagem, string correcao)
        {
            return "<MensagemRetorno>" + E("Codigo", codigo) + E("Mensagem", mensagem) + E("Correcao", correcao) + "</MensagemRetorno>";
        }
    }
}
