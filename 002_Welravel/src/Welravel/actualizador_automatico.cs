/*
 * Fetches an update archive over the web, stores it in a local folder, unpacks it into a target
 * folder, puts a desktop shortcut to it and launches it. Each step is a separate static method
 * that swallows every exception and reports only true or false. Download progress goes out through
 * the static bytesDownloaded event. The archive must already be on disk before
 * Descomprimir_archivos can extract it.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using Ionic.Zip;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Welravel
{
    class actualizador_automatico
    {
        public delegate void BytesDownloadedEventHandler(ByteArgs e);
        /// <summary>
        /// The event is static, so every subscriber hears every download. One ByteArgs instance is
        /// reused and changed between raises, so a handler that keeps it sees later values.
        /// </summary>
        public static event BytesDownloadedEventHandler bytesDownloaded;
        //CLASE PARA AVISAR DEL PROGRESO DE DESCARGA
        public class ByteArgs : EventArgs
        {
            private int _downloaded;
            private int _total;

            /// <summary>
            /// The number of bytes downloaded.
            /// </summary>
            public int downloaded
            {
                get { return _downloaded; }
                set { _downloaded = value; }
            }

            /// <summary>
            /// The total number of bytes that need to be downloaded.
            /// </summary>
            public int total
            {
                get { return _total; }
                set { _total = value; }
            }
        }
        //CONECTAR Y DESCARGAR EL ARCHIVO DE LA ACTUALIZACION
        public static bool Conectar_descargar (string url_descarga, string archivo_descargar, string carpeta_local)
        {
	        try
	        {
                // The URL and, later, the local file path are plain string concatenations, so
                // url_descarga and carpeta_local must already end with their separators.
                WebRequest myWebRequest = WebRequest.Create(url_descarga + archivo_descargar);

                using WebResponse myWebResponse = myWebRequest.GetResponse();

                using Stream myStream = myWebResponse.GetResponseStream();

                byte[] myBuffer = new byte[1024];

                // ContentLength is a long and is cast to int here. The result becomes the total
                // reported on every progress event.
                int TotalContentLength = (int)myWebResponse.ContentLength;

                ByteArgs args = new ByteArgs();
                args.downloaded = 0;
                args.total = TotalContentLength;

                // An event with 0 downloaded is raised before any byte is read.
                if (bytesDownloaded != null)
                    bytesDownloaded(args);

                using MemoryStream outStream = new MemoryStream();
                while (true)
                {
                    // Read may return fewer than 1024 bytes, so the loop stops only when it
                    // returns 0.
                    int bytesRead = myStream.Read(myBuffer, 0, myBuffer.Length);

                    if (bytesRead == 0)
                    {
                        // A final event repeats the full length. For a 2500-byte file, handlers
                        // see 0, 1024, 2048, 2500 and then 2500 again.
                        args.downloaded = TotalContentLength;
                        args.total = TotalContentLength;
                        if (bytesDownloaded != null)
                            bytesDownloaded(args);
                        break;
                    }

                    outStream.Write(myBuffer, 0, bytesRead);

                    args.downloaded += bytesRead;
                    args.total = TotalContentLength;

                    if (bytesDownloaded != null)
                        bytesDownloaded(args);
                }
                // The whole file is held in memory and written only after the stream ends, so a
                // failed download leaves any existing local file untouched.
                byte[] myDataBuffer = outStream.ToArray();
                myStream.Close();
                outStream.Close();

                using FileStream myFile = new FileStream(carpeta_local + archivo_descargar,
                FileMode.Create);
                myFile.Write(myDataBuffer, 0, myDataBuffer.Length);
                myFile.Close();

	            return true;
	        }
	        catch (Exception)
	        {
	            // Any network or disk error ends up here as a plain false with no detail.
	            return false;
	        }
        }
        //DESCARGAR ARCHIVOS DE LA ACTUALIZACION
        public static bool Descargar_archivos(string url_descarga, string archivo_descargar, string carpeta_local) 
        {
	        try
	        {
                if (!Directory.Exists(carpeta_local))
                {
                    // CreateDirectory also creates missing parent folders.
                    Directory.CreateDirectory(carpeta_local);
                }

                // Failures during download are already caught inside Conectar_descargar, so this
                // catch handles only directory errors.
                return Conectar_descargar(url_descarga, archivo_descargar, carpeta_local);
	        }
	        catch (Exception)
	        {
	            return false;
	        }
        }
        //DESCOMPRIMIR ARCHIVOS .ZIP
        public static bool Descomprimir_archivos(string ruta_archivo_comprimido, string ruta_descomprimir) 
        {
            try
            {
                // The archive is opened before the destination is deleted, so an unreadable
                // archive leaves the old folder in place.
                using (ZipFile zip = ZipFile.Read(ruta_archivo_comprimido))
                {
                    // The existing destination is removed recursively, so after extraction the
                    // folder holds only the archive's contents.
                    if (Directory.Exists(ruta_descomprimir)) //validar que la carpeta exista
                        Directory.Delete(ruta_descomprimir, true); //eliminar la carpeta y subcarpetas

                    zip.ExtractAll(ruta_descomprimir);
                }
            }
	        catch (Exception)
	        {
	            return false;
	        }
	      return true;
        }
        //CREAR ACCESO DIRECTO EN EL ESCRITORIO
        public static bool Crear_acceso_directo(string nombreLink, string direccion_archivo, string direccion_icono)
        {
            try
            {
                // The COM class is looked up by CLSID. If it is missing, CreateInstance throws and
                // the method returns false.
                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));

                string desktopPath = Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                // The shortcut goes on the current user's desktop as nombreLink plus ".lnk".
                string rutaLink = desktopPath + @"\" + nombreLink + ".lnk";

                dynamic windowsShell = Activator.CreateInstance(t);

                // Create the Shortcut
                var shortcut = windowsShell.CreateShortcut(rutaLink);

                shortcut.TargetPath = direccion_archivo;
                shortcut.IconLocation = direccion_icono;
                shortcut.Save();

                // Both COM objects are released only after Save, and only on the success path.
                Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(windowsShell);

                return true;
            }
	        catch (Exception)
	        {
	            return false;
	        }
        }
        //ABRIR NUEVO SISTEMA
        public static bool Abrir_nuevo_sistema(string nombre_archivo_exe, string carpeta_exe)
        {
            try
            {
                ProcessStartInfo nuevo_sistema = new ProcessStartInfo();
                // With shell execute on, WorkingDirectory is also where the executable named in
                // FileName is looked for.
                nuevo_sistema.UseShellExecute = true;
                nuevo_sistema.FileName = nombre_archivo_exe;
                nuevo_sistema.WorkingDirectory = carpeta_exe;

                Process.Start(nuevo_sistema);

                // True means only that the start was requested; the method does not wait for the
                // new process.
                return true;
            }
	        catch (Exception)
	        {
	            return false;
	        }
        }
    }
}
