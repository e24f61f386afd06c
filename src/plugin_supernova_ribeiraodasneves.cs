/*
 * Adapts the host's nfsetipos request objects to the nfse_supernova_ribeiraodasneves schema
 * classes and back, and talks to one SOAP service through
 * proxy_supernova_ribeiraodasneves.IssDigitalControllerService. Each public Beltaro* operation
 * follows the same path: a Converte*Envio method maps the request, XmlSerializer turns it into an
 * XML string, lote and cancel requests are signed when a certificate is supplied, the document is
 * checked against nfse_supernova_ribeiraodasneves.xsd, and the text is passed to the matching
 * service call. The batch reply is deserialized and mapped back to host types. The query and
 * cancel replies are read with tag lookups and rebuilt as XML by string concatenation. Results go
 * back through the ref parameter resposta. The only shared state is the protocolo field and the
 * certificate callback that the constructor installs for the whole process.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using nfsecomum;


namespace plugins
{
    /// <summary>
    /// The host drives this plugin through the IPluginSolucao methods. The Beltaro* methods do not
    /// read the protocolo field, so they can be called in any order. Each construction also changes
    /// a process-wide networking setting, described at the constructor.
    /// </summary>
    public class plugin_supernova_ribeiraodasneves : nfsecomum.IPluginSolucao
    {

        /// <summary>
        /// Versao hands this value to the host. VERSAO below is only written into log lines, so
        /// changing one does not affect the other.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 12/09/2020";
        
        /// <summary>
        /// The validator receives this target namespace together with the schema file name each
        /// time a request is checked. The hand-built replies declare the same URI as their default
        /// namespace, so the two should stay in step.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private const string CABECALHO = "<cabecalho versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";

        /// <summary>
        /// ConverteEnviarLoteRpsResposta writes this field when it meets a Protocolo item, so after
        /// a batch reply has been mapped it holds that reply's protocol. It belongs to the instance
        /// and is overwritten by each later batch.
        /// </summary>
        private string protocolo;

        public plugin_supernova_ribeiraodasneves()
        {
            // ServicePointManager.ServerCertificateValidationCallback is static. Assigning it
            // affects every HTTPS connection made through that API in the whole process, not only
            // this plugin's proxy, and each new instance assigns it again.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
        }

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA; //versao = "3"
        }


		public void RetornaURLs(ref string producao, ref string homologacao)
		{

            // Production and homologation share one endpoint, so requests are told apart by the
            // Ambiente value inside them, such as the Producao flag set in
            // ConverteEnviarLoteRpsEnvio, not by the address. This address is plain http, so when
            // the host passes it back unchanged, the url.StartsWith("https") checks in the Beltaro
            // methods do not attach the client certificate.
            producao = "http://203.0.113.54:8093/nfe/snissdigitalsvc?wsdl";
            homologacao = producao;
        }

        /// <summary>
        /// Logs the name from the server certificate and then accepts it only when the platform
        /// reported SslPolicyErrors.None. Any name mismatch, chain problem or missing certificate
        /// makes the connection fail. The sender and chain arguments are not consulted.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Masks credential values before XML is logged. The pattern captures a tag named Senha or
        /// FraseSecreta with an optional prefix such as ns1:. The back-reference \1 requires the
        /// closing tag to carry the same name. Only the text between the tags is replaced, so
        /// &lt;ns1:Senha&gt;abc&lt;/ns1:Senha&gt; becomes &lt;ns1:Senha&gt;***&lt;/ns1:Senha&gt;.
        /// Content that contains a '&lt;' is not matched, and a null input is returned as null.
        /// </summary>
        private static string OcultaCredenciais(string xml)
        {
            if (xml == null)
            {
                return xml;
            }
            return Regex.Replace(xml, "<((?:\\w+:)?(?:Senha|FraseSecreta))>[^<]*</\\1>", "<$1>***</$1>");
        }

		/// <summary>
		/// Sends a batch of RPS and returns the reply mapped to nfsetipos.EnviarLoteRpsResposta,
		/// serialized as text. This method has no try/catch, so a failure in conversion, signing,
		/// validation, the service call or deserialization reaches the caller, and in that case
		/// resposta is never assigned.
		/// </summary>
		public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroEnviarLoteRps " + VERSAO);

            // Conversion comes first, so everything after it works on the service's schema types.
            // It also adds the credentials and the Producao flag that the host type does not
            // carry.
            nfse_supernova_ribeiraodasneves.EnviarLoteRpsEnvio envioOriginal = ConverteEnviarLoteRpsEnvio(envio);
			// 512000 is only the initial capacity. MemoryStream grows when the serialized batch is
			// larger, so the number is not a size limit.
			MemoryStream memoryStream = new MemoryStream(512000);
            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.EnviarLoteRpsEnvio));
            serializerEnvio.Serialize(memoryStream, envioOriginal);
			// Serialize leaves the position at the end of the stream. Without rewinding, Read
			// would copy nothing into the buffer, and the decoded string would be all zero
			// characters.
			memoryStream.Seek(0, SeekOrigin.Begin);
			Byte[] bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			// The UTF-8 decoded text is the form that is logged, loaded for signing and finally
			// sent.
			string eiRemessaXML = System.Text.Encoding.UTF8.GetString(bytes);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(eiRemessaXML));

			XmlDocument doc = new XmlDocument();
			// Signing and validation work on this DOM. AssinaXML receives doc by ref and writes
			// into it, which is why the outgoing text is taken from doc afterwards.
			doc.LoadXml(eiRemessaXML);
			// Without a certificate the batch is not signed, but it is still reserialized,
			// validated and sent.
			if(certificado != null)
			{
				Log.WriteLine("certificado versao:" + certificado.Version);
				Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Every Rps is signed first and the LoteRps second. The second call therefore
                // works on a document that already carries the changes made by the first, and
                // swapping the two calls would change what the lote signature covers.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
				nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
			}

			// The text is taken again from the DOM in both cases. With no certificate this is the
			// reserialized unsigned document rather than the original string.
			eiRemessaXML = doc.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(eiRemessaXML));

			// Validation comes after signing, so the schema check sees exactly the content that is
			// about to be sent.
			nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova_ribeiraodasneves.xsd", doc);

            // A new proxy is created on every call and pointed at the url argument, so the host
            // decides the endpoint each time.
            proxy_supernova_ribeiraodasneves.IssDigitalControllerService client = new proxy_supernova_ribeiraodasneves.IssDigitalControllerService();
            client.Url = url;
            // The client certificate is attached only when the address begins with the lowercase
            // text https. The comparison is case-sensitive, so an upper-case scheme skips the
            // certificate.
            if (url.StartsWith("https"))
			{
				client.ClientCertificates.Add(certificado);
			}
            // The signed XML is sent as a string argument, and the service answers with a string.
            string result = client.RecepcionarLoteRps(eiRemessaXML);

            // The reply root comes with prefixed namespace declarations. This replacement matches
            // the exact opening tag and rewrites it with the nfse.xsd URI as the default namespace
            // before the text is parsed and deserialized. Any difference in attribute order,
            // spacing or quotes leaves the text unchanged.
            result = result.Replace("<EnviarLoteRpsResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");

            Log.WriteLine("RESPOSTA\r\n" + result);

            // The request DOM is reused to parse the reply. Its signed request content is
            // discarded at this point.
            doc.LoadXml(result);
            // Passing "*" as the namespace matches by local name in any namespace, so both
            // prefixed and unprefixed elements are found anywhere in the reply.
            XmlNodeList nodes = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
            XmlNodeList protocoloValido = doc.GetElementsByTagName("Protocolo", "*");
            // When the city returns a Protocolo, the batch was accepted. Any ListaMensagemRetorno
            // sent alongside it is emptied and its empty tag removed, so the converted reply
            // carries only the protocol.
            if (protocoloValido != null && protocoloValido.Count > 0 && nodes.Count > 0) { 
                nodes[0].RemoveAll();
                result = doc.OuterXml;
                result = result.Replace("<ListaMensagemRetorno></ListaMensagemRetorno>", "");
            }

            // The reply text, possibly trimmed above, is written into a fresh stream for
            // Deserialize. It is then rewound, because Write leaves the position at the end.
            memoryStream = new MemoryStream(512000);
			bytes = Encoding.UTF8.GetBytes(result);
			memoryStream.Write(bytes, 0, bytes.Length);
			memoryStream.Seek(0, SeekOrigin.Begin);
            XmlSerializer serializerResposta = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.EnviarLoteRpsResposta));
            // Deserialize throws when the root element does not match the expected type, and
            // nothing in this method catches that exception.
            nfse_supernova_ribeiraodasneves.EnviarLoteRpsResposta resp = (nfse_supernova_ribeiraodasneves.EnviarLoteRpsResposta)serializerResposta.Deserialize(memoryStream);
            // The mapping also stores any Protocolo item in the protocolo field.
            nfsetipos.EnviarLoteRpsResposta respOriginal = ConverteEnviarLoteRpsResposta(resp);

            memoryStream = new MemoryStream(512000);
			// The serializer variable is reused for the host reply type. The bytes it writes are
			// decoded as UTF-8 into resposta, the only output of this method.
			serializerEnvio = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            serializerEnvio.Serialize(memoryStream, respOriginal);
            memoryStream.Seek(0, SeekOrigin.Begin);
            bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			resposta = System.Text.Encoding.UTF8.GetString(bytes);
		}
		
		/// <summary>
		/// Calls no service. resposta receives whatever nfsecomum.Rotinas.OperacaoNaoImplementada
		/// returns for the operation name it is given.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroEnviarLoteRpsSincrono " + VERSAO);
			resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }
		
		/// <summary>
		/// Queries a batch by protocol. The request is converted, validated and sent unsigned. The
		/// reply is not deserialized; it is read with tag lookups and rebuilt by concatenation into
		/// one of three shapes: Situacao 4 with one CompNfse, Situacao 3 with the returned
		/// messages, or Situacao 1 carrying an exception message.
		/// </summary>
		public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroConsultarLoteRps " + VERSAO);

            nfse_supernova_ribeiraodasneves.ConsultarLoteRpsEnvio envioOriginal = ConverteConsultarLoteRpsEnvio(envio);
			MemoryStream memoryStream = new MemoryStream(512000);
			XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.ConsultarLoteRpsEnvio));
			serializerEnvio.Serialize(memoryStream, envioOriginal);
			memoryStream.Seek(0, SeekOrigin.Begin);
			Byte[] bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			string eiRemessaXML = System.Text.Encoding.UTF8.GetString(bytes);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(eiRemessaXML));

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(eiRemessaXML);

			// This query is not signed, so validation runs on the converted document directly.
			// Failures up to and including the service call are not caught in this method.
			nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova_ribeiraodasneves.xsd", doc);
            proxy_supernova_ribeiraodasneves.IssDigitalControllerService client = new proxy_supernova_ribeiraodasneves.IssDigitalControllerService();
            client.Url = url;
            if (url.StartsWith("https"))
			{
				client.ClientCertificates.Add(certificado);
			}
			string result = client.ConsultarLoteRps(eiRemessaXML);
			Log.WriteLine("RESPOSTA\r\n" + result);

            // Everything after the service call is inside this try. A malformed reply, or an
            // element the code expects but cannot find, therefore produces the Situacao 1 reply
            // instead of an exception.
            try
            {
                XmlDocument xmlrep = new XmlDocument();

                xmlrep.LoadXml(result);

                // If any CompNfse element exists anywhere in the reply, the success shape is
                // built; otherwise the message shape is built.
                XmlNodeList nodes = xmlrep.GetElementsByTagName("CompNfse", "*");

                // Each list holds every element of that name in document order across the whole
                // reply. Index 0 is the first occurrence anywhere in the reply, not necessarily
                // the one inside a particular parent.
                XmlNodeList nodesNumero = xmlrep.GetElementsByTagName("Numero", "*");
                XmlNodeList nodesNumeroSerie = xmlrep.GetElementsByTagName("Serie", "*");
                XmlNodeList nodesNumeroTipo = xmlrep.GetElementsByTagName("Tipo", "*");
                XmlNodeList nodesVerificacao = xmlrep.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList nodesEmissao = xmlrep.GetElementsByTagName("DataEmissao", "*");

                if (nodes != null && nodes.Count > 0)
                {
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>";
                    // Ambiente "p" keeps the number as it is. Any other value drops the first
                    // character, so "X123" becomes "123". An empty number makes Substring(1)
                    // throw, and the catch then answers with Situacao 1.
                    if(envio.Ambiente == "p")
                    {
                        resposta += "<Numero>" + nodesNumero[0].InnerText + "</Numero>";
                    } else
                    {
                        resposta += "<Numero>" + nodesNumero[0].InnerText.Substring(1) + "</Numero>";
                    }

                    // The RPS number is the third Numero in document order (index 2), while Serie
                    // and Tipo come from the first occurrences of those names. The first
                    // DataEmissao fills both date fields and Competencia, and Status is fixed at
                    // 1. XmlNodeList returns null for an index past its end, so a reply with fewer
                    // than three Numero elements throws on InnerText and ends in the catch.
                    resposta = resposta + "<CodigoVerificacao>" + nodesVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + nodesEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nodesNumero[2].InnerText + "</Numero><Serie>" + nodesNumeroSerie[0].InnerText + "</Serie><Tipo>" + nodesNumeroTipo[0].InnerText + "</Tipo></IdentificacaoRps><DataEmissao>" + nodesEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + nodesEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                                
                }
                else
                {
                    // Each MensagemRetorno is rebuilt from its child nodes by position, not by
                    // name: child 0 is used as Codigo, child 1 as Mensagem and child 2 as
                    // Correcao. A fixed default takes the place of any child that is absent.
                    XmlNodeList nodesMens = xmlrep.GetElementsByTagName("MensagemRetorno", "*");

                    // result now collects the rebuilt message list. When the reply has no
                    // MensagemRetorno, the list stays empty, but the Situacao 3 shape is still
                    // returned.
                    result = "";
                    foreach (XmlNode anode in nodesMens)
                    {
                        // SecurityElement.Escape turns <, >, &, quote and apostrophe into
                        // entities, so text taken from the reply cannot break the XML being
                        // assembled.
                        var anodeCodigo = anode.ChildNodes.Item(0) != null ? System.Security.SecurityElement.Escape(anode.ChildNodes.Item(0).InnerText) : "E99";
                        var anodeMensagem = anode.ChildNodes.Item(1) != null ? System.Security.SecurityElement.Escape(anode.ChildNodes.Item(1).InnerText) : "Erro retornado pela Prefeitura de Ribeirão das Neves";
                        var anodeCorrecao = anode.ChildNodes.Item(2) != null ? System.Security.SecurityElement.Escape(anode.ChildNodes.Item(2).InnerText) : "Verificar erro retornado da Prefeitura";
                        result += "<MensagemRetorno>"
                             + "<Codigo>" + anodeCodigo + "</Codigo>"
                             + "<Mensagem>" + anodeMensagem + "</Mensagem>"
                             + "<Correcao>" + anodeCorrecao + "</Correcao>"
                             + "</MensagemRetorno>";
                    }

                    // The Situacao 3 reply always declares xsi, xsd and the default namespace. The
                    // success shape above declares only the default namespace and has no XML
                    // declaration.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }

            }

            catch (Exception ex)
            {
                //RETORNAR RESPOSTA COM MENSAGEM DE ERRO DE EXCEÇÃO
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);

                // The exception text is escaped inside Correcao, so the reply stays well-formed XML.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_supernova_ribeiraodasneves</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(ex.Message) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

            }

        }

		/// <summary>
		/// Queries one note by its RPS identification. Like BeltaroConsultarLoteRps it sends
		/// unsigned XML and rebuilds the reply by hand. Here, though, success depends only on
		/// whether any Numero element exists, and the result root is ConsultarNfseRpsResposta with
		/// no Situacao element.
		/// </summary>
		public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroConsultarNfseRps " + VERSAO);

		nfse_supernova_ribeiraodasneves.ConsultarNfseRpsEnvio envioOriginal = ConverteConsultarNfseRpsEnvio(envio);
			MemoryStream memoryStream = new MemoryStream(512000);
			XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.ConsultarNfseRpsEnvio));
			serializerEnvio.Serialize(memoryStream, envioOriginal);
			memoryStream.Seek(0, SeekOrigin.Begin);
			Byte[] bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			string eiRemessaXML = System.Text.Encoding.UTF8.GetString(bytes);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(eiRemessaXML));

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(eiRemessaXML);

			nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova_ribeiraodasneves.xsd", doc);
            proxy_supernova_ribeiraodasneves.IssDigitalControllerService client = new proxy_supernova_ribeiraodasneves.IssDigitalControllerService();
            client.Url = url;
            if (url.StartsWith("https"))
			{
				client.ClientCertificates.Add(certificado);
			}
			string result = client.ConsultarNfsePorRps(eiRemessaXML);

            // This is the same exact-text root rewrite as in BeltaroEnviarLoteRps, done before
            // logging so the log shows the rewritten root. The "*" lookups below would find the
            // elements either way.
            result = result.Replace("<ConsultarNfseRpsResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");

            Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {

                // The request DOM is reused for the reply. A parse error is caught below and
                // turned into a fixed E99 reply.
                doc.LoadXml(result);

                XmlNodeList nodesNumero = doc.GetElementsByTagName("Numero", "*");
                // CodigoControle in the reply supplies the value written as CodigoVerificacao in
                // the rebuilt reply.
                XmlNodeList nodesCodigoControle = doc.GetElementsByTagName("CodigoControle", "*");
                XmlNodeList nodesDataEmissao = doc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList nodesIdentificacaoRps = doc.GetElementsByTagName("IdentificacaoRps", "*");

                // Any Numero element, wherever it appears, selects the success shape, even if the
                // reply also carries messages.
                if (nodesNumero != null && nodesNumero.Count > 0)
                {
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse>";
                    if (envio.Ambiente == "p")
                    {
                        resposta += "<Numero>" + nodesNumero[0].InnerText + "</Numero>";
                    }
                    else
                    {
                        // Outside Ambiente "p" the first character is removed, exactly as in the
                        // lote query.
                        resposta += "<Numero>" + nodesNumero[0].InnerText.Substring(1) + "</Numero>";
                    }

                    // The RPS number is the second Numero in document order. Serie is written as
                    // "E" and Tipo as "1" whatever the reply holds, and the first DataEmissao also
                    // fills Competencia. With only one Numero element, nodesNumero[1] is null,
                    // InnerText throws, and the catch answers instead.
                    resposta = resposta + "<CodigoVerificacao>" + nodesCodigoControle[0].InnerText + "</CodigoVerificacao><DataEmissao>" + nodesDataEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nodesNumero[1].InnerText + "</Numero><Serie>E</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + nodesDataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + nodesDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";

                }
                else
                {
					//VERIFICAÇÃO DOS ERROS 
					if (nodesNumero == null || nodesNumero.Count == 0) {
						// When the reply has no MensagemRetornoLote, a fixed E999 entry saying the
						// reply came back empty goes first. Any Codigo and Mensagem pairs found
						// anywhere in the reply are then appended after it.
						XmlNodeList nodesRetornoLote = doc.GetElementsByTagName("MensagemRetornoLote", "*");
						result = "";
						if(nodesRetornoLote.Count == 0)
						{
							result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
						}
						XmlNodeList nodesCodigo = doc.GetElementsByTagName("Codigo", "*");
						XmlNodeList nodesMens = doc.GetElementsByTagName("Mensagem", "*");
						// Codigo and Mensagem are paired by index across the whole document, so
						// the loop needs at least as many Mensagem as Codigo elements; a shortfall
						// throws into the catch. Correcao is not written in these entries.
						for (int i = 0; i < nodesCodigo.Count; i++)
						{
							result += "<MensagemRetorno>"
								 + "<Codigo>" + System.Security.SecurityElement.Escape(nodesCodigo[i].InnerText) + "</Codigo>"
								 + "<Mensagem>" + System.Security.SecurityElement.Escape(nodesMens[i].InnerText) + "</Mensagem>"
								 + "</MensagemRetorno>";
							// The accumulated text is logged on every pass, so the last of these
							// log lines holds the complete list.
							Log.WriteLine("RESP " + result);
						}
					} else
					{
						result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
					}

					// This message reply has no Situacao and no XML declaration, matching the
					// success shape of this operation.
					resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                //RETORNAR RESPOSTA COM MENSAGEM DE ERRO DE EXCEÇÃO
                Log.WriteLine("Nota com erro 2: catch " + ex.Message);

                // The exception text is written only to the log above. The reply carries a fixed
                // message and correction rather than ex.Message.
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_supernova_ribeiraodasneves :</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

        }

		/// <summary>
		/// Queries a range of note numbers. The request is converted, validated and sent unsigned,
		/// and the reply is rebuilt by hand: one CompNfse inside ListaNfse when any Numero is
		/// present, otherwise a ListaMensagemRetorno. A failure while reading the reply gives a
		/// fixed E99 answer.
		/// </summary>
		public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroConsultarNfse " + VERSAO);

            nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvio envioOriginal = ConverteConsultarNfseEnvio(envio);
			MemoryStream memoryStream = new MemoryStream(512000);
			XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvio));
			serializerEnvio.Serialize(memoryStream, envioOriginal);
			memoryStream.Seek(0, SeekOrigin.Begin);
			Byte[] bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			string eiRemessaXML = System.Text.Encoding.UTF8.GetString(bytes);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(eiRemessaXML));

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(eiRemessaXML);

			nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova_ribeiraodasneves.xsd", doc);
            proxy_supernova_ribeiraodasneves.IssDigitalControllerService client = new proxy_supernova_ribeiraodasneves.IssDigitalControllerService();
            client.Url = url;
            if (url.StartsWith("https"))
			{
				client.ClientCertificates.Add(certificado);
			}
			string result = client.ConsultarNfseFaixa(eiRemessaXML);

            // Here the prefixed declarations are removed without adding a default namespace, so
            // the parsed root is in no namespace. The "*" lookups below still match it by local
            // name.
            result = result.Replace("<ConsultarNfseFaixaResposta xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseFaixaResposta>");

            Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                XmlDocument xmlrep = new XmlDocument();
                Log.WriteLine("RESPOSTA CONVERTIDA\r\n" + result);
                xmlrep.LoadXml(result);

                XmlNodeList nodesEmissao = xmlrep.GetElementsByTagName("DataEmissao", "*");

                XmlNodeList nodesNumero = xmlrep.GetElementsByTagName("Numero", "*");
                XmlNodeList nodesCodigoControle = xmlrep.GetElementsByTagName("CodigoControle", "*");

                // result is cleared so it can collect message entries. If the reply has no
                // MensagemRetorno, the ListaMensagemRetorno in the answer is empty.
                result = "";

                if (nodesNumero != null && nodesNumero.Count > 0)
                {
                    // Only one CompNfse is produced even if the range returned several notes. The
                    // first Numero is used for both the note number and the RPS number, the first
                    // CodigoControle becomes CodigoVerificacao, and the first DataEmissao fills
                    // all three date fields. Serie and Tipo are fixed, and unlike the per-RPS
                    // query, the number is not shortened outside Ambiente "p".
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nodesNumero[0].InnerText + "</Numero><CodigoVerificacao>" + nodesCodigoControle[0].InnerText + "</CodigoVerificacao><DataEmissao>" + nodesEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nodesNumero[0].InnerText + "</Numero><Serie>E</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + nodesEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + nodesEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";

                }
                else
                {
                    //VERIFICAÇÃO DOS ERROS 
                    if (nodesNumero == null || nodesNumero.Count == 0)
                    {
                        // Messages are collected only when at least one MensagemRetorno exists
                        // anywhere in the reply.
                        XmlNodeList nodesRetornoLote = xmlrep.GetElementsByTagName("MensagemRetorno", "*");
                        if(nodesRetornoLote.Count > 0)
                        {
                            // As in the per-RPS query, Codigo and Mensagem are paired by index
                            // over the whole document, so a reply with fewer Mensagem than Codigo
                            // elements throws into the catch.
                            XmlNodeList nodesCodigo = xmlrep.GetElementsByTagName("Codigo", "*");
                            XmlNodeList nodesMens = xmlrep.GetElementsByTagName("Mensagem", "*");
                            
                            for (int i = 0; i < nodesCodigo.Count; i++)
                            {
                                result += "<MensagemRetorno>"
                                     + "<Codigo>" + System.Security.SecurityElement.Escape(nodesCodigo[i].InnerText) + "</Codigo>"
                                     + "<Mensagem>" + System.Security.SecurityElement.Escape(nodesMens[i].InnerText) + "</Mensagem>"
                                     + "</MensagemRetorno>";
                                Log.WriteLine("RESP " + result);
                            }
                        }
                    }
                    else
                    {
                        result = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }
                    // The message shape is built for every reply without a Numero element,
                    // including one with no messages at all.
                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception ex)
            {
                //RETORNAR RESPOSTA COM MENSAGEM DE ERRO DE EXCEÇÃO
                Log.WriteLine("Nota com erro 2: catch " + ex.Message);

                // As in the per-RPS query, ex.Message goes only to the log, and the reply carries
                // fixed text.
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_supernova_ribeiraodasneves</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

        }

		/// <summary>
		/// Cancels a note. InfPedidoCancelamento is signed when a certificate is given, and the
		/// request is then validated and sent. A reply with a Numero and no MensagemRetorno is
		/// rebuilt as a confirmation; any other reply becomes a ListaMensagemRetorno. A failure
		/// while reading the reply becomes an E99 message that carries the escaped exception text.
		/// </summary>
		public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_ribeiraodasneves BeltaroCancelarNfse " + VERSAO);

            nfse_supernova_ribeiraodasneves.CancelarNfseEnvio envioOriginal = ConverteCancelarNfseEnvio(envio);
			MemoryStream memoryStream = new MemoryStream(512000);
			XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfse_supernova_ribeiraodasneves.CancelarNfseEnvio));
			serializerEnvio.Serialize(memoryStream, envioOriginal);
			memoryStream.Seek(0, SeekOrigin.Begin);
			Byte[] bytes = new Byte[memoryStream.Length];
			memoryStream.Read(bytes, 0, (int)memoryStream.Length);
			string eiRemessaXML = System.Text.Encoding.UTF8.GetString(bytes);
			Log.WriteLine("ENVIO convertido\r\n" + eiRemessaXML);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(eiRemessaXML);
			if(certificado != null)
			{
				// Only InfPedidoCancelamento is signed. The outgoing text is refreshed only inside
				// this branch, so without a certificate the text sent is the one produced by the
				// serializer.
				nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
				eiRemessaXML = doc.OuterXml;
			}
			Log.WriteLine("ENVIO assinado\r\n" + eiRemessaXML);

            // Validation runs on the DOM after signing, so it checks the same content that is
            // sent.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova_ribeiraodasneves.xsd", doc);
            proxy_supernova_ribeiraodasneves.IssDigitalControllerService client = new proxy_supernova_ribeiraodasneves.IssDigitalControllerService();
            client.Url = url;
            if (url.StartsWith("https"))
			{
				client.ClientCertificates.Add(certificado);
			}
			string result = client.CancelarNfse(eiRemessaXML);
			Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {

                // The request DOM is reused for the reply. A parse error goes to the catch, which
                // answers with E99 and the exception text.
                doc.LoadXml(result);

                XmlNodeList nodesNumero = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList nodesCnpj = doc.GetElementsByTagName("Cnpj", "*");
                XmlNodeList nodesInscricaoMunicipal = doc.GetElementsByTagName("InscricaoMunicipal", "*");
                // The one-argument GetElementsByTagName matches the qualified name, so these three
                // lookups find only elements written without a prefix. The "*" lookups above match
                // by local name in any namespace.
                XmlNodeList nodesCodigoMunicipio = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList nodesCodigoCancelamento = doc.GetElementsByTagName("CodigoCancelamento");
                XmlNodeList nodesDataHora = doc.GetElementsByTagName("DataHora");

                XmlNodeList nodesRetMensagens = doc.GetElementsByTagName("MensagemRetorno", "*");

                // Success needs a Numero and no MensagemRetorno. A reply containing both is
                // treated as an error.
                if (nodesNumero.Count > 0 && nodesRetMensagens.Count == 0)
                {
                    // The confirmation is built from the first occurrence of each element, with
                    // versao "2.00" written as fixed text. If any of the six lookups is empty, its
                    // [0] is null, InnerText throws, and the catch answers instead.
                    resposta = "<?xml version=\"1.0\" ?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + nodesNumero[0].InnerText + "</Numero><CpfCnpj><Cnpj>" + nodesCnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + nodesInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + nodesCodigoMunicipio[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + nodesCodigoCancelamento[0].InnerText + "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + nodesDataHora[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                }

                else
                {
                    //VERIFICAÇÃO DE ERROS NO RETORNO
                    result = "";
                    // With no MensagemRetorno, and therefore also no Numero, result stays empty.
                    if (nodesRetMensagens.Count > 0)
                    {
                        XmlNodeList nodesCodigo = doc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList nodesMens = doc.GetElementsByTagName("Mensagem", "*");

                        // Codigo and Mensagem are paired by index over the whole reply, as in the
                        // query methods. Correcao is not copied.
                        for (int i = 0; i < nodesCodigo.Count; i++)
                        {
                            result += "<MensagemRetorno>"
                                 + "<Codigo>" + System.Security.SecurityElement.Escape(nodesCodigo[i].InnerText) + "</Codigo>"
                                 + "<Mensagem>" + System.Security.SecurityElement.Escape(nodesMens[i].InnerText) + "</Mensagem>"
                                 + "</MensagemRetorno>";
                            Log.WriteLine("RESP " + result);
                        }
                    }

                    // This error shape has no XML declaration and declares only the default
                    // namespace, unlike the success shape above.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + result + "</ListaMensagemRetorno></CancelarNfseResposta>";

                }

            }
            catch (Exception ex)
            {
                //RETORNAR RESPOSTA COM MENSAGEM DE ERRO DE EXCEÇÃO
                Log.WriteLine("Nota com erro 2: catch: " + ex.Message);

                // The exception message is escaped inside Correcao, as in BeltaroConsultarLoteRps.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_supernova_ribeiraodasneves</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(ex.Message) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                
            }

        }
		
		
		// LOTE
		private nfse_supernova_ribeiraodasneves.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
		{
            // Builds the service's EnviarLoteRpsEnvio by copying the host request field by field.
            // It also adds what the host request body does not carry: versao "2.01" on LoteRps
            // and, on every RPS, the credentials and a Producao flag derived from Ambiente.
            nfse_supernova_ribeiraodasneves.EnviarLoteRpsEnvio destino = new nfse_supernova_ribeiraodasneves.EnviarLoteRpsEnvio();

            destino.LoteRps = new nfse_supernova_ribeiraodasneves.tcLoteRps();
            destino.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
			destino.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                    //Aplicação da VERSAO
                    destino.LoteRps.versao = "2.01";

            destino.LoteRps.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
            // Cnpj stays Cnpj; every other choice value is sent as Cpf.
            destino.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
            destino.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            destino.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            destino.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array size comes from QuantidadeRps, not from the length of the source ListaRps.
            // The source must hold at least that many entries or the loop throws, and any extra
            // source entries are ignored.
            destino.LoteRps.ListaRps = new nfse_supernova_ribeiraodasneves.tcDeclaracaoPrestacaoServico[destino.LoteRps.QuantidadeRps];
            for (int i = 0; i < destino.LoteRps.QuantidadeRps; i++)
            {
                destino.LoteRps.ListaRps[i] = new nfse_supernova_ribeiraodasneves.tcDeclaracaoPrestacaoServico();
                destino.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_supernova_ribeiraodasneves.tcInfDeclaracaoPrestacaoServico();
                nfse_supernova_ribeiraodasneves.tcInfDeclaracaoPrestacaoServico destinoInfDPS = destino.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origemInfDPS = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destinoInfDPS.Rps = new nfse_supernova_ribeiraodasneves.tcInfRps();
                nfse_supernova_ribeiraodasneves.tcInfRps destinoInfRps = destinoInfDPS.Rps;
                nfsetipos.tcInfRps origemInfRps = origemInfDPS.Rps;

                destinoInfDPS.Competencia = origemInfDPS.Competencia;

                destinoInfDPS.Servico = new nfse_supernova_ribeiraodasneves.tcDadosServico();
                nfse_supernova_ribeiraodasneves.tcDadosServico destinoServico = destinoInfDPS.Servico;
                nfsetipos.tcDadosServico origemServico = origemInfDPS.Servico;

                destinoInfRps.Id = origemInfRps.Id;
                destinoInfRps.IdentificacaoRps = new nfse_supernova_ribeiraodasneves.tcIdentificacaoRps();

                // Int32.Parse drops leading zeros and throws on text that is not a whole number.
                // The loop below then pads on the left to five characters, so "42" and "0042" both
                // become "00042", while "123456" stays as it is.
                int rpsNumero = Int32.Parse(origemInfRps.IdentificacaoRps.Numero);

                destinoInfRps.IdentificacaoRps.Numero = rpsNumero.ToString();
                while (destinoInfRps.IdentificacaoRps.Numero.Length < 5)
                {
                    destinoInfRps.IdentificacaoRps.Numero = "0" + destinoInfRps.IdentificacaoRps.Numero;
                }

                destinoInfRps.IdentificacaoRps.Serie = origemInfRps.IdentificacaoRps.Serie;
                destinoInfRps.IdentificacaoRps.Tipo = origemInfRps.IdentificacaoRps.Tipo;

                destinoInfRps.DataEmissao = origemInfRps.DataEmissao;
                destinoInfRps.Status = origemInfRps.Status;
                // RpsSubstituido is cleared and rebuilt only when the source has one. Its number
                // is copied as given, without the parsing and padding applied to the main number.
                destinoInfRps.RpsSubstituido = null;
                if (origemInfRps.RpsSubstituido != null)
                {
                    destinoInfRps.RpsSubstituido = new nfse_supernova_ribeiraodasneves.tcIdentificacaoRps();
                    destinoInfRps.RpsSubstituido.Numero = origemInfRps.RpsSubstituido.Numero;
                    destinoInfRps.RpsSubstituido.Serie = origemInfRps.RpsSubstituido.Serie;
                    destinoInfRps.RpsSubstituido.Tipo = origemInfRps.RpsSubstituido.Tipo;
                }

                // Each *Specified flag is copied together with its value. XmlSerializer writes an
                // optional value-type element only when its matching Specified flag is true, so
                // losing a flag would silently drop that element from the request.
                destinoInfDPS.RegimeEspecialTributacaoSpecified = origemInfDPS.RegimeEspecialTributacaoSpecified;
                destinoInfDPS.RegimeEspecialTributacao = origemInfDPS.RegimeEspecialTributacao;
                destinoInfDPS.OptanteSimplesNacional = origemInfDPS.OptanteSimplesNacional;
                destinoInfDPS.IncentivoFiscal = origemInfDPS.IncentivoFiscal;

                destinoServico.Valores = new nfse_supernova_ribeiraodasneves.tcValoresDeclaracaoServico();
                nfse_supernova_ribeiraodasneves.tcValoresDeclaracaoServico destinoValores = destinoServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origemValores = origemServico.Valores;

                destinoValores.ValorServicos = origemValores.ValorServicos;
                destinoValores.ValorDeducoes = origemValores.ValorDeducoes;
                destinoValores.ValorDeducoesSpecified = origemValores.ValorDeducoesSpecified;
                destinoValores.ValorPis = origemValores.ValorPis;
                destinoValores.ValorPisSpecified = origemValores.ValorPisSpecified;
                destinoValores.ValorCofins = origemValores.ValorCofins;
                destinoValores.ValorCofinsSpecified = origemValores.ValorCofinsSpecified;
                destinoValores.ValorInss = origemValores.ValorInss;
                destinoValores.ValorInssSpecified = origemValores.ValorInssSpecified;
                destinoValores.ValorIr = origemValores.ValorIr;
                destinoValores.ValorIrSpecified = origemValores.ValorIrSpecified;
                destinoValores.ValorCsll = origemValores.ValorCsll;
                destinoValores.ValorCsllSpecified = origemValores.ValorCsllSpecified;
                destinoValores.OutrasRetencoes = origemValores.OutrasRetencoes;
                destinoValores.OutrasRetencoesSpecified = origemValores.OutrasRetencoesSpecified;
                destinoValores.ValorIss = origemValores.ValorIss;
                destinoValores.ValorIssSpecified = origemValores.ValorIssSpecified;
                destinoValores.Aliquota = origemValores.Aliquota;
                destinoValores.AliquotaSpecified = origemValores.AliquotaSpecified;
                destinoValores.DescontoIncondicionado = origemValores.DescontoIncondicionado;
                destinoValores.DescontoIncondicionadoSpecified = origemValores.DescontoIncondicionadoSpecified;
                destinoValores.DescontoCondicionado = origemValores.DescontoCondicionado;
                destinoValores.DescontoCondicionadoSpecified = origemValores.DescontoCondicionadoSpecified;

                destinoServico.IssRetido = origemServico.IssRetido;
                destinoServico.ResponsavelRetencao = origemServico.ResponsavelRetencao;
                destinoServico.ResponsavelRetencaoSpecified = origemServico.ResponsavelRetencaoSpecified;
                destinoServico.ItemListaServico = origemServico.ItemListaServico;
                destinoServico.CodigoCnaeSpecified = origemServico.CodigoCnaeSpecified;
                destinoServico.CodigoCnae = origemServico.CodigoCnae;
                while (destinoServico.CodigoCnae < 7)
                {
                    destinoServico.CodigoCnae = '0' + destinoServico.CodigoCnae;
                }

                destinoServico.CodigoTributacaoMunicipio = origemServico.CodigoTributacaoMunicipio;
                destinoServico.Discriminacao = origemServico.Discriminacao;
                destinoServico.CodigoMunicipio = origemServico.CodigoMunicipio;
                destinoServico.CodigoPais = origemServico.CodigoPais;
                destinoServico.ExigibilidadeISS = origemServico.ExigibilidadeISS;
                destinoServico.MunicipioIncidencia = origemServico.MunicipioIncidencia;
                destinoServico.MunicipioIncidenciaSpecified = origemServico.MunicipioIncidenciaSpecified;
                destinoServico.NumeroProcesso = origemServico.NumeroProcesso;

                destinoInfDPS.Prestador = new nfse_supernova_ribeiraodasneves.tcIdentificacaoPrestador();
                destinoInfDPS.Prestador.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
                // The provider's CpfCnpj uses the same rule as the batch: Cnpj stays Cnpj, and any
                // other kind is sent as Cpf.
                destinoInfDPS.Prestador.CpfCnpj.ItemElementName = origemInfDPS.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
                destinoInfDPS.Prestador.CpfCnpj.Item = origemInfDPS.Prestador.CpfCnpj.Item;
                destinoInfDPS.Prestador.InscricaoMunicipal = origemInfDPS.Prestador.InscricaoMunicipal;

                // Tomador and each of its parts (identification, CpfCnpj, address, contact) are
                // optional. A part missing in the source stays missing in the target instead of
                // being created empty.
                if (origemInfDPS.Tomador != null)
                {
                    destinoInfDPS.Tomador = new nfse_supernova_ribeiraodasneves.tcDadosTomador();
                    nfse_supernova_ribeiraodasneves.tcDadosTomador destinoTomador = destinoInfDPS.Tomador;
                    nfsetipos.tcDadosTomador origemTomador = origemInfDPS.Tomador;
                    if (origemTomador.IdentificacaoTomador != null)
                    {
                        destinoTomador.IdentificacaoTomador = new nfse_supernova_ribeiraodasneves.tcIdentificacaoTomador();

                        if (origemTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destinoTomador.IdentificacaoTomador.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
                            destinoTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origemTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
                            destinoTomador.IdentificacaoTomador.CpfCnpj.Item = origemTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destinoTomador.IdentificacaoTomador.InscricaoMunicipal = origemTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destinoTomador.RazaoSocial = origemTomador.RazaoSocial;
                    if (origemTomador.Endereco != null)
                    {
                        destinoTomador.Endereco = new nfse_supernova_ribeiraodasneves.tcEndereco();
                        destinoTomador.Endereco.Endereco = origemTomador.Endereco.Endereco;
                        destinoTomador.Endereco.Numero = origemTomador.Endereco.Numero;
                        destinoTomador.Endereco.Complemento = origemTomador.Endereco.Complemento;
                        destinoTomador.Endereco.Bairro = origemTomador.Endereco.Bairro;
                        destinoTomador.Endereco.CodigoMunicipioSpecified = origemTomador.Endereco.CodigoMunicipioSpecified;
                        destinoTomador.Endereco.CodigoMunicipio = origemTomador.Endereco.CodigoMunicipio;
                        destinoTomador.Endereco.Uf = origemTomador.Endereco.Uf;
                        // CodigoPaisSpecified is set to true whenever an address exists, so
                        // CodigoPais is always written for it. The source address's own country
                        // flag is not consulted.
                        destinoTomador.Endereco.CodigoPaisSpecified = true;
                        // 1058 is the default country code when none can be read. The country
                        // always comes from the first ComplementoServicos entry, even for later
                        // RPS. If CodigoPais is present but not numeric, the default is kept.
                        int pais = 1058;
                        if (orig.ComplementoServicos[0].Servico.CodigoPais != null
                            && int.TryParse(orig.ComplementoServicos[0].Servico.CodigoPais, out int paisLido))
                        {
                            pais = paisLido;
                        }
                        destinoTomador.Endereco.CodigoPais = pais;
                        destinoTomador.Endereco.Cep = origemTomador.Endereco.Cep;
                    }
                    if (origemTomador.Contato != null)
                    {
                        destinoTomador.Contato = new nfse_supernova_ribeiraodasneves.tcContato();
                        destinoTomador.Contato.Telefone = origemTomador.Contato.Telefone;
                        destinoTomador.Contato.Email = origemTomador.Contato.Email;
                    }
                }
                destinoInfDPS.Intermediario = null;
                // The host's Usuario goes into FraseSecreta and Senha into Senha, on the Prestador
                // of every RPS. OcultaCredenciais masks both tags before the serialized request is
                // logged.
                destinoInfDPS.Prestador.FraseSecreta = orig.Credenciais.Usuario;
                destinoInfDPS.Prestador.Senha = orig.Credenciais.Senha;
                // Ambiente "p" maps to 1. Any other value, including "P" in upper case, maps to 2,
                // and a null Ambiente throws on Equals.
                destinoInfDPS.Producao = orig.Ambiente.Equals("p") ? (sbyte)1 : (sbyte)2;
            }

            return destino;
		}

		private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_supernova_ribeiraodasneves.EnviarLoteRpsResposta orig)
		{
			// Items and ItemsElementName are parallel arrays: the name at index i tells which
			// element the object at index i holds. The target keeps the same length and positions.
			// A name other than the four handled leaves that slot's item null and its name at the
			// enum default.
			nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
			dest.Items = new object[orig.Items.Length];
			dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
			for(int i=0; i<orig.Items.Length; i++)
			{
				if(orig.ItemsElementName[i] == nfse_supernova_ribeiraodasneves.ItemsChoiceType3.NumeroLote)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
					dest.Items[i] = orig.Items[i];
				}
				else if(orig.ItemsElementName[i] == nfse_supernova_ribeiraodasneves.ItemsChoiceType3.DataRecebimento)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
					dest.Items[i] = orig.Items[i];
				}
				else if(orig.ItemsElementName[i] == nfse_supernova_ribeiraodasneves.ItemsChoiceType3.Protocolo)
				{
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // Besides being copied, the protocol string is stored in the protocolo field.
                    protocolo = (string)orig.Items[i];
                }
                else if(orig.ItemsElementName[i] == nfse_supernova_ribeiraodasneves.ItemsChoiceType3.ListaMensagemRetorno)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
					dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
					// A message list is copied into a new host object through
					// ConverteListaMensagemRetorno rather than assigned, because the source and
					// target are different types.
					ConverteListaMensagemRetorno((nfse_supernova_ribeiraodasneves.ListaMensagemRetorno) orig.Items[i], (nfsetipos.ListaMensagemRetorno) dest.Items[i]);
				}
			}
			return dest;
		}

		
		// CONSULTA DO LOTE
		public nfse_supernova_ribeiraodasneves.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
		{
            // Maps the query-by-protocol request. The credentials are placed in Prestador the same
            // way as in the batch send, so OcultaCredenciais masks them in the log.
            nfse_supernova_ribeiraodasneves.ConsultarLoteRpsEnvio destino = new nfse_supernova_ribeiraodasneves.ConsultarLoteRpsEnvio();
            destino.Prestador = new nfse_supernova_ribeiraodasneves.tcIdentificacaoPrestador();
            destino.Prestador.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
            destino.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
            destino.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            destino.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            destino.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            destino.Prestador.FraseSecreta = orig.Credenciais.Usuario;
            destino.Prestador.Senha = orig.Credenciais.Senha;

            return destino;
		}

		public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_supernova_ribeiraodasneves.ConsultarLoteRpsResposta orig)
		{
			nfsetipos.ConsultarLoteRpsResposta  dest = new nfsetipos.ConsultarLoteRpsResposta();
			// Chooses the mapping by the runtime type of Item. A message list sets Situacao 3, and
			// a ListaNfse sets Situacao 4 with only its first CompNfse converted. Any other type
			// leaves Item unset, and a null Item throws on GetType.
			if(orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ListaMensagemRetorno))
			{
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_supernova_ribeiraodasneves.ListaMensagemRetorno) orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if(orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ConsultarLoteRpsRespostaListaNfse))
			{
				dest.Situacao = 4;
				dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
				nfsetipos.tcCompNfse[] cpnfse = new nfsetipos.tcCompNfse[1];
				cpnfse[0] = new nfsetipos.tcCompNfse();

				nfse_supernova_ribeiraodasneves.ConsultarLoteRpsRespostaListaNfse acpnfse = (nfse_supernova_ribeiraodasneves.ConsultarLoteRpsRespostaListaNfse) orig.Item;
				cpnfse[0].Nfse = new nfsetipos.tcNfse();
				// versao "2.00" is written as fixed text; it is not taken from the service reply.
				cpnfse[0].Nfse.versao = "2.00";
				cpnfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(acpnfse.CompNfse[0].Nfse.InfNfse, cpnfse[0].Nfse.InfNfse);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse) dest.Item).CompNfse = cpnfse;
			}
			return dest;
		}


		// CONSULTA DE NOTAS ESPECÍFICAS (POR RPS)
		public nfse_supernova_ribeiraodasneves.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
		{
            // Maps the query-by-RPS request. The credentials go into Prestador as in the other
            // requests, and the RPS number is normalised below to the five-character form used
            // when the batch was sent.
            nfse_supernova_ribeiraodasneves.ConsultarNfseRpsEnvio destino = new nfse_supernova_ribeiraodasneves.ConsultarNfseRpsEnvio();
            destino.Prestador = new nfse_supernova_ribeiraodasneves.tcIdentificacaoPrestador();
            destino.Prestador.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
            destino.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
            destino.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;

            destino.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            destino.IdentificacaoRps = new nfse_supernova_ribeiraodasneves.tcIdentificacaoRps();

            // Drops the leading zeros and pads to five characters, as the number is sent with the
            // batch. Longer numbers are left as they are.
            destino.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.TrimStart('0').PadLeft(5, '0');

            // A number made only of zeros trims to an empty string and comes out as "00000", the
            // same result the batch send gives for "0".
            destino.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			destino.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
			destino.Prestador.FraseSecreta = orig.Credenciais.Usuario;
			destino.Prestador.Senha = orig.Credenciais.Senha;
			return destino;
		}

		public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_supernova_ribeiraodasneves.ConsultarNfseRpsResposta orig)
		{
			nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
			// This uses the same type switch as the lote query, but there is no Situacao. A
			// tcCompNfse is converted through ConverteNfse, and any other type leaves Item unset.
			if (orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ListaMensagemRetorno))
			{
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_supernova_ribeiraodasneves.ListaMensagemRetorno) orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}

            if (orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.tcCompNfse))
			{
				nfsetipos.tcCompNfse result = new nfsetipos.tcCompNfse();
				result.Nfse = new nfsetipos.tcNfse();
				result.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(((nfse_supernova_ribeiraodasneves.tcCompNfse)orig.Item).Nfse.InfNfse, result.Nfse.InfNfse);

                dest.Item = result;
			}
			return dest;
		}

		/// <summary>
		/// Copies Codigo, Mensagem and Correcao for each message into a new array of the same
		/// length. When the source list is null or empty, dest.MensagemRetorno is left as it was.
		/// </summary>
		private void ConverteListaMensagemRetorno(nfse_supernova_ribeiraodasneves.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
		{
			if(orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
			{
				dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
				for(int i=0; i<orig.MensagemRetorno.Length; i++)
				{
					dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
					dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
					dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
					dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
				}
			}
		}

		/// <summary>
		/// Works like ConverteListaMensagemRetorno for the per-RPS message type, copying
		/// IdentificacaoRps, Codigo and Mensagem. Each source message must carry an
		/// IdentificacaoRps or the copy throws.
		/// </summary>
		private void ConverteListaMensagemRetornoLote(nfse_supernova_ribeiraodasneves.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
		{
			if(orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
			{
				dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
				for(int i=0; i<orig.MensagemRetorno.Length; i++)
				{
					dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
					dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
					dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
					dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
					dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
					dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
					dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
				}
			}
		}

        /// <summary>
        /// Fills a host tcInfNfse from the service's version. The caller creates nfseDest. Every T
        /// and P in Id and Numero is replaced with 0, so "T12P" becomes "0120".
        /// </summary>
        private void ConverteNfse(nfse_supernova_ribeiraodasneves.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            //CONVERSÃO NO CAMPO ID
            nfseDest.Id = nfseOrig.Id.Replace("T", "0");
            nfseDest.Id = nfseDest.Id.Replace("P", "0");

            //CONVERSÃO 
            nfseDest.Numero = nfseOrig.Numero.Replace("T", "0");
            nfseDest.Numero = nfseDest.Numero.Replace("P", "0");

            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // Substituted-note data and extra information are never carried over; both are
            // cleared.
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            nfsetipos.tcInfDeclaracaoPrestacaoServico destInfDpsn;
            nfse_supernova_ribeiraodasneves.tcInfDeclaracaoPrestacaoServico orgInfDps;
            nfse_supernova_ribeiraodasneves.tcDadosServico orgDadosServ;
            nfsetipos.tcDadosServico destDadosServ;
            nfse_supernova_ribeiraodasneves.tcValoresDeclaracaoServico orgValoresDeclServ;
            nfsetipos.tcValoresDeclaracaoServico destValoresDeclServ;

            // ValoresNfse is optional. When it is absent, the host values stay unset.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            // PrestadorServico itself must be present, because its Endereco is read without a null
            // check. Only the address is optional.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                // Complemento is copied only when it is neither missing nor empty.
                if (!string.IsNullOrEmpty(nfseOrig.PrestadorServico.Endereco.Complemento))
                {
                    nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                }
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.PrestadorServico.Endereco.CodigoPais;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.PrestadorServico.Endereco.CodigoPaisSpecified;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Without a DeclaracaoPrestacaoServico, the RPS, service, parties and tax options
            // below are all left unset.
            if (nfseOrig.DeclaracaoPrestacaoServico != null)
            {
                nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
                nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
                destInfDpsn = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
                orgInfDps = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

                //IDENTIFICAÇÃO DO RPS
                destInfDpsn.Rps = new nfsetipos.tcInfRps();
                destInfDpsn.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                destInfDpsn.Rps.IdentificacaoRps.Numero = orgInfDps.Rps.IdentificacaoRps.Numero;
                destInfDpsn.Rps.IdentificacaoRps.Serie = orgInfDps.Rps.IdentificacaoRps.Serie;
                destInfDpsn.Rps.IdentificacaoRps.Tipo = orgInfDps.Rps.IdentificacaoRps.Tipo;
                destInfDpsn.Rps.DataEmissao = orgInfDps.Rps.DataEmissao;
                // Status is set to 1 whatever the source holds, and RpsSubstituido is dropped.
                destInfDpsn.Rps.Status = 1;
                destInfDpsn.Rps.RpsSubstituido = null;

                destInfDpsn.Competencia = orgInfDps.Competencia;

                if (orgInfDps.Servico != null)
                {
                    destInfDpsn.Servico = new nfsetipos.tcDadosServico();
                    orgDadosServ = orgInfDps.Servico;
                    destDadosServ = destInfDpsn.Servico;

                    if (orgDadosServ.Valores != null)
                    {
                        destInfDpsn.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                        orgValoresDeclServ = orgDadosServ.Valores;
                        destValoresDeclServ = destDadosServ.Valores;
                        destValoresDeclServ.ValorServicos = orgValoresDeclServ.ValorServicos;

                        destValoresDeclServ.ValorDeducoesSpecified = orgValoresDeclServ.ValorDeducoesSpecified;
                        destValoresDeclServ.ValorDeducoes = orgValoresDeclServ.ValorDeducoes;
                        destValoresDeclServ.ValorPisSpecified = orgValoresDeclServ.ValorPisSpecified;
                        destValoresDeclServ.ValorPis = orgValoresDeclServ.ValorPis;
                        destValoresDeclServ.ValorCofinsSpecified = orgValoresDeclServ.ValorCofinsSpecified;
                        destValoresDeclServ.ValorCofins = orgValoresDeclServ.ValorCofins;
                        destValoresDeclServ.ValorInssSpecified = orgValoresDeclServ.ValorInssSpecified;
                        destValoresDeclServ.ValorInss = orgValoresDeclServ.ValorInss;
                        destValoresDeclServ.ValorIrSpecified = orgValoresDeclServ.ValorIrSpecified;
                        destValoresDeclServ.ValorIr = orgValoresDeclServ.ValorIr;
                        destValoresDeclServ.ValorCsllSpecified = orgValoresDeclServ.ValorCsllSpecified;
                        destValoresDeclServ.ValorCsll = orgValoresDeclServ.ValorCsll;
                        destValoresDeclServ.OutrasRetencoesSpecified = orgValoresDeclServ.OutrasRetencoesSpecified;
                        destValoresDeclServ.OutrasRetencoes = orgValoresDeclServ.OutrasRetencoes;
                        destValoresDeclServ.ValorIssSpecified = orgValoresDeclServ.ValorIssSpecified;
                        destValoresDeclServ.ValorIss = orgValoresDeclServ.ValorIss;
                        destValoresDeclServ.AliquotaSpecified = orgValoresDeclServ.AliquotaSpecified;
                        destValoresDeclServ.Aliquota = orgValoresDeclServ.Aliquota;
                        destValoresDeclServ.DescontoIncondicionadoSpecified = orgValoresDeclServ.DescontoIncondicionadoSpecified;
                        destValoresDeclServ.DescontoIncondicionado = orgValoresDeclServ.DescontoIncondicionado;
                        destValoresDeclServ.DescontoCondicionadoSpecified = orgValoresDeclServ.DescontoCondicionadoSpecified;
                        destValoresDeclServ.DescontoCondicionado = orgValoresDeclServ.DescontoCondicionado;
                    }

                    destDadosServ.IssRetido = orgDadosServ.IssRetido;
                    destDadosServ.ResponsavelRetencaoSpecified = orgDadosServ.ResponsavelRetencaoSpecified;
                    destDadosServ.ResponsavelRetencao = orgDadosServ.ResponsavelRetencao;
                    destDadosServ.ItemListaServico = orgDadosServ.ItemListaServico;
                    destDadosServ.CodigoCnaeSpecified = orgDadosServ.CodigoCnaeSpecified;
                    // Convert.ToInt32 adapts the service's CodigoCnae to the host field's int
                    // type.
                    destDadosServ.CodigoCnae = Convert.ToInt32(orgDadosServ.CodigoCnae);
                    destDadosServ.CodigoTributacaoMunicipio = orgDadosServ.CodigoTributacaoMunicipio;
                    destDadosServ.Discriminacao = orgDadosServ.Discriminacao;
                    destDadosServ.CodigoMunicipio = orgDadosServ.CodigoMunicipio;
                    destDadosServ.CodigoPais = orgDadosServ.CodigoPais;
                    destDadosServ.ExigibilidadeISS = orgDadosServ.ExigibilidadeISS;
                    destDadosServ.MunicipioIncidenciaSpecified = orgDadosServ.MunicipioIncidenciaSpecified;
                    destDadosServ.MunicipioIncidencia = orgDadosServ.MunicipioIncidencia;
                    destDadosServ.NumeroProcesso = orgDadosServ.NumeroProcesso;
                }

                if (orgInfDps.Prestador != null)
                {
                    destInfDpsn.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                    destInfDpsn.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The provider's CpfCnpj is always labelled Cnpj, whatever kind it had in the
                    // source, while the Tomador below keeps the kind it had in the source.
                    destInfDpsn.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    destInfDpsn.Prestador.CpfCnpj.Item = orgInfDps.Prestador.CpfCnpj.Item;
                    destInfDpsn.Prestador.InscricaoMunicipal = orgInfDps.Prestador.InscricaoMunicipal;
                }

                if (orgInfDps.Tomador != null)
                {
                    destInfDpsn.Tomador = new nfsetipos.tcDadosTomador();
                    destInfDpsn.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    destInfDpsn.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The Tomador block expects IdentificacaoTomador and its CpfCnpj to be
                    // present; a missing one throws. Cnpj stays Cnpj and anything else becomes Cpf.
                    destInfDpsn.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orgInfDps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                    destInfDpsn.Tomador.IdentificacaoTomador.CpfCnpj.Item = orgInfDps.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    destInfDpsn.Tomador.IdentificacaoTomador.InscricaoMunicipal = orgInfDps.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    destInfDpsn.Tomador.RazaoSocial = orgInfDps.Tomador.RazaoSocial;

                    if (orgInfDps.Tomador.Endereco != null)
                    {
                        destInfDpsn.Tomador.Endereco = new nfsetipos.tcEndereco();
                        destInfDpsn.Tomador.Endereco.Endereco = orgInfDps.Tomador.Endereco.Endereco;
                        destInfDpsn.Tomador.Endereco.Numero = orgInfDps.Tomador.Endereco.Numero;
                        destInfDpsn.Tomador.Endereco.Complemento = orgInfDps.Tomador.Endereco.Complemento;
                        destInfDpsn.Tomador.Endereco.Bairro = orgInfDps.Tomador.Endereco.Bairro;
                        destInfDpsn.Tomador.Endereco.CodigoMunicipioSpecified = orgInfDps.Tomador.Endereco.CodigoMunicipioSpecified;
                        destInfDpsn.Tomador.Endereco.CodigoMunicipio = orgInfDps.Tomador.Endereco.CodigoMunicipio;
                        destInfDpsn.Tomador.Endereco.Uf = orgInfDps.Tomador.Endereco.Uf;
                        destInfDpsn.Tomador.Endereco.CodigoPaisSpecified = orgInfDps.Tomador.Endereco.CodigoPaisSpecified;
                        destInfDpsn.Tomador.Endereco.CodigoPais = orgInfDps.Tomador.Endereco.CodigoPais;
                        destInfDpsn.Tomador.Endereco.Cep = orgInfDps.Tomador.Endereco.Cep;
                    }

                    if (orgInfDps.Tomador.Contato != null)
                    {
                        destInfDpsn.Tomador.Contato = new nfsetipos.tcContato();
                        destInfDpsn.Tomador.Contato.Email = orgInfDps.Tomador.Contato.Email;
                        destInfDpsn.Tomador.Contato.Telefone = orgInfDps.Tomador.Contato.Telefone;
                    }
                }

                // Intermediario and ConstrucaoCivil are never carried over, even when the source
                // has them.
                destInfDpsn.Intermediario = null;
                destInfDpsn.ConstrucaoCivil = null;
                destInfDpsn.RegimeEspecialTributacaoSpecified = orgInfDps.RegimeEspecialTributacaoSpecified;
                destInfDpsn.RegimeEspecialTributacao = orgInfDps.RegimeEspecialTributacao;
                destInfDpsn.OptanteSimplesNacional = orgInfDps.OptanteSimplesNacional;
                destInfDpsn.IncentivoFiscal = orgInfDps.IncentivoFiscal;
            }
        }

        // CONSULTA DE NOTAS POR FAIXA
        public nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            // Maps the range query. Both range bounds are cut as described below, and the
            // credentials go into Prestador as in the other requests.
            nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvio destino = new nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvio();
            destino.Prestador = new nfse_supernova_ribeiraodasneves.tcIdentificacaoPrestador();
            destino.Prestador.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
            destino.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
            destino.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            destino.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            destino.Faixa = new nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaEnvioFaixa();

            //CORREÇÃO NO ESPAÇO QUE VAI ENTRE NFSE E O NUMERO DA NOTA QUE PRECISA SER REMOVIDO
            destino.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(7);
            destino.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(7);

            destino.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            destino.Prestador.FraseSecreta = orig.Credenciais.Usuario;
            destino.Prestador.Senha = orig.Credenciais.Senha;
            return destino;
        }

        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_supernova_ribeiraodasneves.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            // Uses the same type switch as the lote query but without Situacao. A message list is
            // copied, a faixa ListaNfse yields a single converted CompNfse, and any other Item
            // type leaves dest.Item unset.
            if (orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_supernova_ribeiraodasneves.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] cpnfse = new nfsetipos.tcCompNfse[1];
                cpnfse[0] = new nfsetipos.tcCompNfse();

                nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaRespostaListaNfse acpnfse = (nfse_supernova_ribeiraodasneves.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                cpnfse[0].Nfse = new nfsetipos.tcNfse();
                cpnfse[0].Nfse.versao = "2.00";
                cpnfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(acpnfse.CompNfse[0].Nfse.InfNfse, cpnfse[0].Nfse.InfNfse);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = cpnfse;
            }

            return dest;
        }


        // CANCELAMENTO
        public nfse_supernova_ribeiraodasneves.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            // Maps the cancel request. No credentials are added here, unlike the query requests.
            nfse_supernova_ribeiraodasneves.CancelarNfseEnvio destino = new nfse_supernova_ribeiraodasneves.CancelarNfseEnvio();
            destino.Pedido = new nfse_supernova_ribeiraodasneves.tcPedidoCancelamento();
            destino.Pedido.InfPedidoCancelamento = new nfse_supernova_ribeiraodasneves.tcInfPedidoCancelamento();
            destino.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_supernova_ribeiraodasneves.tcIdentificacaoNfse();
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_supernova_ribeiraodasneves.tcCpfCnpj();
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_supernova_ribeiraodasneves.ItemChoiceType.Cnpj : nfse_supernova_ribeiraodasneves.ItemChoiceType.Cpf;
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The note number loses its first seven characters, as in the range query. A shorter
            // value throws before signing or sending.
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(7);
            destino.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            destino.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // CodigoCancelamentoSpecified is set to true without checking, so the cancel code is
            // always serialized, even when it holds its default value.
            destino.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return destino;
        }

		public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_supernova_ribeiraodasneves.CancelarNfseResposta orig)
		{
			nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            // A message list is copied. A tcCancelamentoNfse becomes a one-element confirmation
            // array with versao "2.00", the CpfCnpj labelled Cnpj and CodigoCancelamentoSpecified
            // set to true.
            if(orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_supernova_ribeiraodasneves.ListaMensagemRetorno) orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if(orig.Item.GetType() == typeof(nfse_supernova_ribeiraodasneves.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] cpNf = new nfsetipos.tcCancelamentoNfse[1];
				cpNf[0] = new nfsetipos.tcCancelamentoNfse();
				cpNf[0].versao = "2.00";
				nfsetipos.tcConfirmacaoCancelamento ccf = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_supernova_ribeiraodasneves.tcConfirmacaoCancelamento acf = ((nfse_supernova_ribeiraodasneves.tcCancelamentoNfse) orig.Item).Confirmacao;
				ccf.Pedido = new nfsetipos.tcPedidoCancelamento();
				ccf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
				ccf.Pedido.InfPedidoCancelamento.Id = acf.Pedido.InfPedidoCancelamento.Id;
				ccf.Pedido.InfPedidoCancelamento.CodigoCancelamento = acf.Pedido.InfPedidoCancelamento.CodigoCancelamento;
				ccf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = acf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = acf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = acf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

				// The number is copied back as the service wrote it. The seven characters removed
				// from the request are not restored.
				ccf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = acf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
				ccf.DataHora = acf.DataHora;
				cpNf[0].Confirmacao = ccf;
				dest.Item = cpNf;
			}
			return dest;
		}

    }
}
