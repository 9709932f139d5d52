/*
 * Launches the ServidorAPI executable under mono on port 8085 with a fresh temporary folder, then
 * blocks until the port accepts connections. Tests read the XML files it saves under that folder's
 * recibidos subfolder, and Dispose stops the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace EnvioWebService.Tests
{
    /// <summary>
    /// Starts stubs/ServidorAPI on the port of the program's settings, with a scratch folder.
    /// </summary>
    public sealed class ServidorAPI : IDisposable
    {
        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "servidor_api_" + Guid.NewGuid().ToString("N"));
        private readonly Process proceso;

        public ServidorAPI()
        {
            Directory.CreateDirectory(Carpeta);
            string programa = Path.Combine(PuntoVenta.Raiz, "stubs", "ServidorAPI", "bin", "Debug", "net48", "ServidorAPI.exe");
            proceso = Process.Start(new ProcessStartInfo("mono", "\"" + programa + "\" 8085 \"" + Carpeta + "\"") { UseShellExecute = false });
            // Retries every 100 ms. After attempt 100 the filter is false, so the SocketException
            // leaves the constructor after roughly ten seconds of waiting.
            for (int intento = 0; ; intento++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8085))
                        return;
                }
                catch (SocketException) when (intento < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The document the stand-in kept under that key, or null.
        /// </summary>
        public XElement Documento(string clave)
        {
            string archivo = Path.Combine(Carpeta, "recibidos", clave + ".xml");
            return File.Exists(archivo) ? XDocument.Load(archivo).Root : null;
        }

        /// <summary>
        /// Gives the local names of the direct child elements in document order, without
        /// namespaces.
        /// </summary>
        public string[] Hijos(XElement elemento)
        {
            return elemento.Elements().Select(e => e.Name.LocalName).ToArray();
        }

        public void Dispose()
        {
            proceso.Kill();
            proceso.WaitForExit();
            // Runs only after WaitForExit, so the folder is deleted once the server has exited.
            Directory.Delete(Carpeta, true);
        }
    }
}
