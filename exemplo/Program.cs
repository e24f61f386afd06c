// The host's part: loads the plug-in as the NFS-e integrator does (the type that implements
// nfsecomum.IPluginSolucao), reads a request file (an nfsetipos envelope as XML), calls the
// operation named on the command line and prints the reply.
//   exemplo OPERACAO [ARQUIVO URL [CERTIFICADO.pfx SENHA]]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 for missing arguments or an unknown operation and 0 after printing a reply;
        /// nothing is caught, so an error in loading the DLL, opening the certificate, reading the
        /// request or inside the plug-in call ends the program with an exception.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: exemplo Versao | RetornaURLs | OPERACAO ARQUIVO.xml URL [CERTIFICADO.pfx SENHA]");
                return 2;
            }
            // The DLL is looked up in the executable's own folder, not the working directory, so
            // it must be copied next to the program whatever folder it is started from.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_supernova_ribeiraodasneves.dll"));
            // Takes the first type in the DLL that implements IPluginSolucao. First throws
            // InvalidOperationException when there is none, GetTypes can throw
            // ReflectionTypeLoadException when a dependency of the DLL is missing, and
            // CreateInstance needs a public parameterless constructor.
            IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(assembly.GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t)));
            // A certificate is opened only when both the PFX path (args[3]) and its password
            // (args[4]) are given; with three or four arguments the plug-in receives null. A wrong
            // password makes the constructor throw.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            string resposta = null;
            // Only the operation cases read args[1] (request file) and args[2] (URL), so Versao
            // and RetornaURLs work with one argument, while an operation given fewer than three
            // arguments fails with IndexOutOfRangeException.
            switch (args[0])
            {
                case "Versao":
                    plugin.Versao(ref resposta);
                    break;
                case "RetornaURLs":
                    string homologacao = null;
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    // Puts the two URLs the plug-in returned on two labelled lines.
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // Passes 3 and 5 as the tentativas and intervalo arguments of the synchronous
                    // send.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 3, 5, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("operação desconhecida: " + args[0]);
                    return 2;
            }
            // If the plug-in leaves resposta null, Console.WriteLine prints an empty line.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T. The file's root element must match T's XmlRoot name
        /// and the ABRASF namespace, or Deserialize throws InvalidOperationException. StreamReader
        /// uses a byte-order mark when there is one and reads UTF-8 otherwise.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
