// SOAP client of the city's NFS-e web service. Each operation sends the request XML as one
// string parameter and returns the reply XML string.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace proxy_supernova_ribeiraodasneves
{
    /// <summary>
    /// Sets no Url itself, so the endpoint comes from the Url property the caller assigns on this
    /// SoapHttpClientProtocol before any call.
    /// </summary>
    [WebServiceBinding(Name = "IssDigitalControllerServiceSoapBinding", Namespace = IssDigitalControllerService.NAMESPACE)]
    public class IssDigitalControllerService : SoapHttpClientProtocol
    {
        public const string NAMESPACE = "http://nfse.ribeiraodasneves.mg.gov.br/";

        /// <summary>
        /// An empty SOAPAction is sent. With wrapped literal style the body is an element named
        /// after the operation in NAMESPACE, holding one unqualified xml child. The request
        /// document travels as escaped text content, not as nested elements, and the reply is read
        /// from the unqualified return element.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            // Invoke uses the name to find this method's SOAP metadata, so it must match the
            // method name. It returns the reply's output values, where index 0 is the return
            // string. A SOAP fault is raised as SoapException.
            return (string)Invoke("RecepcionarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            // The operation sent on the wire is ConsultarNfsePorRps.
            return (string)Invoke("ConsultarNfsePorRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfseFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("ConsultarNfseFaixa", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("CancelarNfse", new object[] { xml })[0];
        }
    }
}
