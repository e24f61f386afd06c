// Stand-in for the NFS-e integrator's common library (nfsecomum), which the host program
// hands to its plug-ins. It holds only the members that the plug-in calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        private static readonly object trava = new object();

        // Appends the line, with its time, to nfsecomum.log beside the running program.
        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfsecomum.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + linha + Environment.NewLine);
            }
        }
    }

    public static class ValidadorXml
    {
        // Validates the document against the schema file beside the running program and throws
        // on the first error.
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Validate((sender, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    throw new XmlSchemaValidationException("XML inválido: " + e.Message, e.Exception);
                }
            });
        }
    }

    public static class AssinadorXml
    {
        // Signs every element named tag that carries the attribute atributoId (enveloped
        // XML-DSig, C14N, the certificate in KeyInfo). The Signature goes right after the
        // enclosing tagIrma element, or right after the signed element when tagIrma is null.
        public static void AssinaXML(X509Certificate2 cert, string tag, string atributoId, string tagIrma, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                string id = elemento.GetAttribute(atributoId);
                if (id == "")
                {
                    continue;
                }
                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = cert.GetRSAPrivateKey();
                assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + id);
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(cert));
                assinatura.ComputeSignature();

                XmlNode irma = elemento;
                while (tagIrma != null && irma != null && irma.LocalName != tagIrma)
                {
                    irma = irma.ParentNode;
                }
                irma = irma ?? elemento;
                irma.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), irma);
            }
        }
    }

    public static class Rotinas
    {
        // The standard reply for an operation that the city does not offer.
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem>"
                + "<Correcao>Utilize outra operação oferecida pelo município.</Correcao>"
                + "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
