// Starts the replacement of the city's web service on the loopback URL given as the first
// argument, e.g. http://127.0.0.1:8093/nfe/snissdigitalsvc/
using System;
using System.Threading;

namespace servidor_supernova_ribeiraodasneves
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8093/nfe/snissdigitalsvc/";
            new Servidor(url).Inicia();
            Console.WriteLine("Servidor de NFS-e de Ribeirão das Neves (substituto) ouvindo em " + url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
