// The city's XML types (ABRASF 2.01 as Ribeirão das Neves takes it): the request roots that the
// plug-in serializes and nfse_supernova_ribeiraodasneves.xsd validates, and the replies it
// converts. Members are declared in the schema's element order.
using System;
using System.Xml.Serialization;

namespace nfse_supernova_ribeiraodasneves
{
    /// <summary>
    /// The member names must equal the element names in tcCpfCnpj, because the serializer maps each
    /// enum value to the element of the same name. IncludeInSchema = false keeps the enum out of
    /// any generated schema.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemsChoiceType3 { DataRecebimento, ListaMensagemRetorno, NumeroLote, Protocolo }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Item holds the number. ItemElementName decides whether it is written as Cnpj or Cpf, and
        /// on reading it records which element was present. An unset ItemElementName is Cnpj (the
        /// first member, 0), so a CPF written without setting it comes out under the Cnpj tag.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        /// <summary>
        /// Each value-type field paired with an ...Specified flag is written only when the flag is
        /// true, and reading sets the flag when the element is present. For example, CodigoPais = 0
        /// with CodigoPaisSpecified false produces no CodigoPais element. Value-type fields without
        /// a flag are written even when they hold 0.
        /// </summary>
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public int CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        /// <summary>
        /// sbyte fields such as Tipo have no Specified flag, so they are written in every instance
        /// and take values from -128 to 127.
        /// </summary>
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// FraseSecreta and Senha are written after InscricaoMunicipal whenever they are non-null;
        /// null strings are omitted. nfsetipos.tcIdentificacaoPrestador has neither field.
        /// </summary>
        public string FraseSecreta;
        public string Senha;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// Has no members: a non-null instance is written as an empty Intermediario element and a null
    /// one is omitted.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosIntermediario
    {
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos has no Specified flag, so it is written even when zero. Decimals are
        /// written with a dot as separator regardless of culture, keeping the scale the value
        /// carries.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido has no Specified flag and is written in every instance; ResponsavelRetencao is
        /// written only when ResponsavelRetencaoSpecified is set.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio, CodigoPais and ExigibilidadeISS have no Specified flags, so an unset
        /// value is sent as 0 rather than left out.
        /// </summary>
        public int CodigoMunicipio;
        public int CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps
    {
        /// <summary>
        /// Written as an attribute of InfRps and omitted when null.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType "date" writes only the date part in xs:date form, so any time of day on the
        /// DateTime is dropped on output.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// Null means no RpsSubstituido element is written.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true; OptanteSimplesNacional,
        /// IncentivoFiscal and Producao have no flag and are written in every instance.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
        /// <summary>
        /// Producao is written last and has no counterpart in
        /// nfsetipos.tcInfDeclaracaoPrestacaoServico. That type has ConstrucaoCivil instead, which
        /// this one lacks.
        /// </summary>
        public sbyte Producao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        /// <summary>
        /// versao is an attribute of LoteRps here; nfsetipos.tcLoteRps has no such attribute.
        /// </summary>
        [XmlAttribute]
        public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// A plain field, not derived from ListaRps. It is written as whatever value was set, even
        /// if that differs from the number of entries in ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps wrapper with one Rps child per entry. A null array omits the
        /// wrapper; an empty array writes an empty ListaRps.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    /// <summary>
    /// XmlRoot lets this class be serialized as a document root, named EnviarLoteRpsEnvio in the
    /// ABRASF namespace.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// XmlElement on the array writes the MensagemRetorno elements directly inside
        /// ListaMensagemRetorno, without an extra wrapper.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays: ItemsElementName[i] names the element
        /// that Items[i] came from, in document order. A reply of NumeroLote, DataRecebimento,
        /// Protocolo gives Items {string, DateTime, string} and names {NumeroLote, DataRecebimento,
        /// Protocolo}, so the protocol is Items at the index where the name is Protocolo. On output
        /// the two arrays must have the same length.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosPrestador
    {
        /// <summary>
        /// The provider's address is nested as PrestadorServico/Endereco here, whereas
        /// nfsetipos.tcInfNfse holds it directly as EnderecoPrestadorServico.
        /// </summary>
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfNfse
    {
        [XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// Unlike tcInfRps.DataEmissao, this has no date DataType, so it is read and written as
        /// xs:dateTime with its time of day.
        /// </summary>
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcDadosPrestador PrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Holds one element, which is either ListaMensagemRetorno or ListaNfse; on reading, the
        /// runtime type of Item tells which one came. This reply has no Situacao, unlike
        /// nfsetipos.ConsultarLoteRpsResposta.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Either a single CompNfse or a ListaMensagemRetorno; the serializer picks the element by
        /// Item's runtime type on output and sets that type on input.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// Page number kept as a string; a null value omits the Pagina element.
        /// </summary>
        public string Pagina;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// No Specified flag: CodigoMunicipio is written even when it is 0.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// Written only when CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// RetCancelamento maps to one tcCancelamentoNfse here, while
        /// nfsetipos.CancelarNfseResposta maps it to an array.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(tcCancelamentoNfse))]
        public object Item;
    }
}
