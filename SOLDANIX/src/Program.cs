/*
 * Signs every PDF under a source folder in one console run, then exits. Main quits at once if
 * another process already holds the named mutex. Settings come from a per-machine file named after
 * the device ID if that file exists; otherwise they are read from app.config and passed to
 * PdfSignerProc.save. After checking the folders and loading the certificate, each PDF goes
 * through three reduction steps, is signed into the mirrored destination path and, when a process
 * folder exists, is moved into a timestamped run folder. That folder also holds the log file.
 */
using System;
using System.Configuration;
using System.IO;
using PdfUtils;
using System.Linq;
using System.Threading;
using PdfSignerApi;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Reflection;
using DeviceId;

namespace SOLDANIX
{
    class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced for the life of the process,
        /// and the name stays claimed while this instance runs.
        /// </summary>
        private static System.Threading.Mutex _mutex = null;
        /// <summary>
        /// Set once when the type initializes, so the start-time log line and both run-folder name
        /// computations in Main use the same instant and resolve to the same folder.
        /// </summary>
        private static DateTime processDate= DateTime.Now;
        /// <summary>
        /// Stays null until Main creates the run folder inside ProcessFolder, so earlier log calls
        /// reach only the console.
        /// </summary>
        private static DALREVIO.Logger logger;
        /// <summary>
        /// Filled by GetDeviceID and used as the settings file name, which makes the saved settings
        /// specific to each machine.
        /// </summary>
        private static string HARDWARE_ID;


        /// <summary>
        /// Verifica si la aplicación ya fue ejecutada
        /// </summary>
        /// <returns></returns>
        static bool CheckPreviousApplicationOpen()
        {

            // A second instance asking for this same name gets applicationOpen false, because the
            // mutex already exists.
            string mutexName = "SOLDANIX";

            // flag que reibe si la aplicación ta se ejecuto o no
            bool applicationOpen = false;
            // define the mutex
            try
            {
                // The out flag is true only when this call created the mutex. If the constructor
                // throws, the flag keeps its false value, so the method reports an instance
                // already open and Main exits.
                _mutex = new System.Threading.Mutex(true, mutexName, out applicationOpen);

            }
            catch
            {
                
            }

            // Retorna lo contrario ya si aplicación no se ha ejecutado el flag debe reibir un 0
            return !(applicationOpen);
        }

        /// <summary>
        /// ontiene el tamano de un arcchivo
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        static long GetFileSize(string filePath)
        {
            // FileInfo.Length throws when the file no longer exists; in Main that exception
            // reaches the per-file catch and the file is logged as an error.
            FileInfo fileInfo = new FileInfo(filePath);
            return fileInfo.Length;
        }

        /// <summary>
        /// Returns true only when the service reports Running. Any other status, such as Stopped or
        /// StartPending, gives false.
        /// </summary>
        static bool CheckSSDPServiceStatus()
        {
            ServiceController service = new ServiceController("SSDPSRV");
            try
            {
                ServiceControllerStatus status = service.Status;
                Console.WriteLine(string.Format("SSDP Discovery Service status: {0}", status));
                
                if (status == ServiceControllerStatus.Running)
                { 
                    
                    return true;
                }
                else 
                {
                    
                    return false;
                }
            }
            catch (InvalidOperationException)
            {
                // ServiceController raises InvalidOperationException when the service cannot be
                // found or queried, so that case is reported as not running instead of
                // propagating.
                Console.WriteLine("SSDP Discovery Service is not installed or cannot be accessed.");
                return false;
            }
        }

        private static bool CheckDotNetVersion(string versionTocheck)
        {
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

            // Opens the 32-bit registry view of HKLM, so the keys read are the ones that view
            // exposes on a 64-bit system.
            using (RegistryKey keyRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey ndpKey = keyRoot.OpenSubKey(subkey))
                {
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // Only subkeys whose names start with "v" are examined, so other entries
                        // under NDP are skipped.
                        if (!string.IsNullOrEmpty(versionKeyName) && versionKeyName.StartsWith("v"))
                        {
                            using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                            if (versionKey != null && versionKey.GetValue("Version") != null)
                            {
                                string name = versionKey.GetValue("Version").ToString();
                                if (string.IsNullOrEmpty(name) || !name.StartsWith(versionTocheck))
                                {
                                    continue;
                                }
                                return true;
                            }
                            else
                            {
                                // Fallback for version keys without a Version value: a key named
                                // "v4" matches "v" + "4" by its name alone.
                                if (versionKeyName.StartsWith("v" + versionTocheck))
                                    return true;
                            }
                        }
                    }
                }
            }
            // Reached only when no subkey matched. Main prints a message in that case but does not
            // stop.
            return false;
        }

        /// <summary>
        /// Every message goes to the console, and also to the file logger once it exists. Any
        /// exception from either writer is swallowed, so logging never stops the run.
        /// </summary>
        private static void log(string lg)
        {
            try
            {
                Console.WriteLine(lg);
                if (logger != null)
                {
                    logger.Log(lg);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the identifier from the Windows machine GUID alone, so it stays the same across
        /// runs on one machine. That is what lets a later run find the settings file the first run
        /// saved.
        /// </summary>
        private static void GetDeviceID()
        {
            HARDWARE_ID = new DeviceIdBuilder()
                .OnWindows(windows => windows.AddMachineGuid())
                .ToString();
            Console.WriteLine("Device ID: {0}", HARDWARE_ID);
        }

        static void writeBaseDirectoryOnRegistry(String appDirectory)
        {
            // Hands the key path, value name and directory to RegistryManager.WriteValue on every
            // start, before any configuration is read.
            DALREVIO.RegistryManager.WriteValue("HKEY_CURRENT_USER\\Software\\SOLDANIX", "BaseDirectory", appDirectory);
        }
        static string readBaseDirectoryOnRegistry()
        {
            return DALREVIO.RegistryManager.ReadValue("HKEY_CURRENT_USER\\Software\\SOLDANIX", "BaseDirectory");
        }



        /// <summary>
        /// Punto de entrada del programa
        /// </summary>
        /// <param name="args">No usados en está version</param>
        static void Main(string[] args)
        {
            // Exits silently, with no log line, when another instance owns the mutex.
            if (CheckPreviousApplicationOpen())
            {
                return;
            }

            try
            {
                //***Obtenemos la version del programa***//
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // The window title shows Major.Minor, the build number and the start time.
                Console.Title = "Firmar PdF ver " + v.Major + "." + v.Minor + " (build " + v.Build + ") " + string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
                //***Generamos un log con un Timestamp para el debug facil ***//
                log( "Hora de inicio : " + string.Format("{0:yyyy-MM-dd HH:mm:ss}", processDate));
                log("Usuario : " + Environment.UserName);
                log("Computador : " + Environment.MachineName);

                if (CheckDotNetVersion("4") == false)
                {
                    Console.WriteLine(".NET Framework 4 is no instalado.");
                }

                //***Definimos contenido certificados y archivo a firmar y otros datos***//

                var BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The base directory is recorded before the settings file path, which is built
                // from the same directory, is used.
                writeBaseDirectoryOnRegistry(BaseDirectory);
                log("Directorio actual:" + BaseDirectory);

                log("Cargando Configuracion");
                GetDeviceID();
                PdfSigner objPdfsigner = null;
                PdfSignerProc objPdfSignerProc = new PdfSignerProc();
                // The settings file sits in the executable's directory and is named by the device
                // ID plus ".dat".
                objPdfSignerProc.path = BaseDirectory + HARDWARE_ID + ".dat";
                // The key must be set before load or save is called on this object.
                objPdfSignerProc.aesKey = "<AES_KEY>";
                // Once this file exists, all settings come from it and the app.config getters
                // below are not consulted for them. Changing those config keys has no effect until
                // the file is removed.
                if (File.Exists(objPdfSignerProc.path))
                {
                    objPdfsigner = objPdfSignerProc.load();
                }
                else
                {
                    // First-run path: each property is read from app.config through the getters at
                    // the end of the class, using their defaults for missing keys.
                    objPdfsigner = new PdfSigner()
                    {
                        CertificateFile = getCertificateFile(),
                        CertificatePassword = getCertificatePassword(),
                        SourceFolder = getSourceFolder(),
                        ReasonToSign = getReasonToSign(),
                        Location = getLocation(),
                        DestinationFolder = getDestinationFolder(),
                        ProcessFolder = getProcessFolder(),
                        GreyScale = getGreyScale(),
                        ImageMaxWidth = getImageMaxWidth(),
                        stampLeft = getstampLeft(),
                        stampTop = getstampTop(),
                        stampRight = getstampRight(),
                        stampBottom = getstampBottom(),
                        CompressImages = getCompressImages(),
                        SignModel =   getSignModel()

                    };
                    // A failed save only logs and pauses. The run still continues with the
                    // settings just built, and the next run will read app.config again because no
                    // file exists.
                    if (objPdfSignerProc.save(objPdfsigner))
                    {
                        log("Datos de configuracion Guardados");
                    }
                    else
                    {
                        log("No se pudo guardar la clave cifrada");
                        Thread.Sleep(5000);
                        
                    }
                    Thread.Sleep(3000);
                }

                

                string SourceFolder = objPdfsigner.SourceFolder;
                log("Directorio Fuente:" + SourceFolder);

                string DestinationFolder = objPdfsigner.DestinationFolder;
                log("Directorio Destino:" + DestinationFolder);

                // Read from app.config on every run, not from the settings object, so this folder
                // follows config changes even after the settings file exists.
                string ProcessFolder = getProcessFolder();
                log("Directorio Proceso:" + ProcessFolder);

                // An empty source folder ends the run after a 10-second pause; the same pattern
                // follows for the destination folder and the other fatal checks below.
                if (string.IsNullOrEmpty(SourceFolder))
                {
                    log("Directorio Fuente no puede ser vacio ");
                    log("El programa finalizara");
                    Thread.Sleep(10000);
                    return;
                }
                if (string.IsNullOrEmpty(DestinationFolder))
                {
                    log("Directorio Destino no puede ser vacio ");
                    log("El programa finalizara");
                    Thread.Sleep(10000);
                    return;
                }
                // Plain string comparison. An empty ProcessFolder passes here as long as the
                // destination is set.
                if (ProcessFolder == DestinationFolder)
                {
                    log("Directorio Proceso y destino No pueden ser iguales:" + ProcessFolder);
                    log("El programa finalizara");
                    Thread.Sleep(10000);
                    return;
                }
                // ProcessFolder is optional. When it is empty or does not exist, no run folder or
                // log file is created, and originals stay in the source folder.
                if ((ProcessFolder.Length > 0) && Directory.Exists(ProcessFolder))
                {
                    // The folder name is processDate formatted to milliseconds with a trailing
                    // backslash. It is appended to ProcessFolder by plain concatenation, so
                    // ProcessFolder needs its own trailing separator for the folder to land inside
                    // it.
                    string RunFolder = string.Format("{0:yyyy-MM-dd-HH-mm-ss-fff}\\", processDate);
                    if (!Directory.Exists(ProcessFolder + RunFolder))
                    {
                        Directory.CreateDirectory(ProcessFolder + RunFolder);
                    }
                    // From here on, every log call is also written to logfile.txt in this run's
                    // folder.
                    logger = new DALREVIO.Logger(ProcessFolder+ RunFolder+"logfile.txt");
                }

                string CertificateFile = objPdfsigner.CertificateFile;
                log("Validando Certificado:" + CertificateFile);

                string CertificatePassword = objPdfsigner.CertificatePassword;
                // An empty certificate path is allowed and means the certificate store is used.
                // Only a non-empty path that does not exist ends the run.
                if (CertificateFile.Length > 0 && !File.Exists(CertificateFile))
                {
                    log("Archivo de firma electronica no existe ");
                    log("El programa finalizara");
                    Thread.Sleep(10000);
                    return;
                }

                // The destination root is created before any file is processed. The mirrored
                // subfolders are created per file in the loop.
                if (!Directory.Exists(DestinationFolder))
                {
                    Directory.CreateDirectory(DestinationFolder);
                }

                // Obtiene un arreglo de todos los archivos PDF en la carpeta y subcarpetas
                string[] files = Directory.GetFiles(SourceFolder, "*.pdf", SearchOption.AllDirectories);
                // Only a non-zero count is logged. With no PDFs, the loop below does nothing, and
                // the summary still runs.
                if (null != files)
                {
                    if (files.Length > 0)
                    {
                        log("Se procesaran " + files.Length.ToString() + " Archivos ");
                    }
                }

                // Verifica si la carpeta de destino existe
                if (!Directory.Exists(DestinationFolder))
                {
                    // Si no existe, la crea
                    Directory.CreateDirectory(DestinationFolder);
                    // Logged only when this second check has to create the folder.
                    log("Carpeta de destino creada exitosamente.");
                }
                

                // Coordenadas sello visible
                int stampLeft = objPdfsigner.stampLeft;
                // These four stamp coordinates come from the settings object and are passed to the
                // signing call for every file.
                int stampTop = objPdfsigner.stampTop;
                int stampRight = objPdfsigner.stampRight;
                int stampBottom = objPdfsigner.stampBottom;
                // Indice del certificado a usar
                int certificateIndex = -1;

                // Cargamos el certificado
                bool loaded = false;
                // One signature object is loaded once and reused for every file.
                PdfDigitalSignature signature = new PdfDigitalSignature();

                // Cargamos y verificamos en carpeta
                try
                {
                    if (CertificateFile.Length > 0)
                    {
                        // Throws on failure, for example a wrong password. The catch below logs
                        // the error, and loaded stays false.
                        loaded = signature.loadFromFile(CertificateFile, CertificatePassword);
                    }
                    else
                    {
                        // Cargamos y verificamos el certificado de la Store
                        loaded = signature.loadFromStore();
                    }
                    
                }
                catch (Exception ex)
                {
                    // The message is always logged. The suggestion list below is printed only when
                    // the message contains this exact English password text.
                    log("Excepcion al cargar el certificado:" + ex.Message);
                    // After the suggestions, the program waits for Enter, then still exits through
                    // the !loaded check.
                    if (ex.Message.Contains("The specified network password is not correct"))
                    {
                        Console.WriteLine("Soluciones Sugeridas:");
                        Console.WriteLine("1.- Verifica la Contraseña: Asegúrate de que la contraseña que estás proporcionando sea la correcta para el certificado. Es posible que haya un error tipográfico o que la contraseña sea diferente a la que se utilizó al crear o instalar el certificado.");
                        Console.WriteLine("2.- Verifica si el Certificado tiene Contraseña: No todos los certificados están protegidos con contraseña. Si el certificado no tiene contraseña, no debes dejar en blanco");
                        Console.WriteLine("3.- Manejo de Contraseñas Especiales: Si la contraseña contiene caracteres especiales, asegúrate de que estén siendo digitados correctamente en tu código.Puedes probar con una contraseña que solo contenga caracteres alfanuméricos para descartar problemas de formato");
                        Console.WriteLine("4.- Cambiar la Contraseña: Si tienes acceso al certificado y su contraseña, puedes intentar cambiar la contraseña utilizando una herramienta confiable de administración de certificados. Luego, intenta cargar el certificado con la nueva contraseña.");
                        Console.WriteLine("5.- Problemas con el Almacén de Certificados: Si el certificado está almacenado en el almacén de certificados de Windows, puede haber problemas con el almacén mismo. Asegúrate de que el certificado se encuentre en el almacén correcto y tenga los permisos adecuados");
                        Console.WriteLine("6.- Certificado Dañado: Si el certificado en sí está dañado, podría causar problemas al intentar cargarlo. Puedes intentar exportar el certificado desde la máquina original y luego importarlo nuevamente en la máquina en la que estás experimentando el problema.");
                        Console.WriteLine("7.- Problemas de Sistema: Si estás utilizando una versión específica de Windows o.NET Framework, puede haber problemas conocidos que causen este error.Asegúrate de tener todas las actualizaciones y parches instalados");
                        Console.WriteLine("8.- Usar Almacén de Certificados: Si estás utilizando el certificado en archivo prueba dejar en blanco la ruta del certificado para que el programa te solicite escogerlo desde el almacen, previamente el certificado debe haber sido instalado en el computador en dicho almacen");
                        
                        Console.WriteLine("Digite una tecla para continuar ...");
                        // ReadLine blocks until Enter is pressed, so an unattended run stops here
                        // until someone responds.
                        Console.ReadLine();
                    }
                }

                // Covers both a false return and any exception during loading.
                if (!loaded)
                {
                    log("certificado no pudo ser cargado, el programa termina ....");
                    Thread.Sleep(10000);
                    log("Adios");
                    return;
                }
                
                // Ciclo para procesar cada archivo
                foreach (string file in files)
                {
                    try
                    {
                        // Zero-length files are logged and skipped. They stay in the source folder
                        // and are not moved.
                        if (GetFileSize(file)>0)
                        {
                            log("Leyendo archivo: " + file);
                            //***Definimos la ruta del documento a partir de su archivo***//
                            string src = file;
                            // Mirrors the source tree into the destination. With SourceFolder
                            // "C:\in\" and DestinationFolder "D:\out\", the file "C:\in\a\x.pdf"
                            // becomes "D:\out\a\x.pdf".
                            string dest = src.Replace(SourceFolder, DestinationFolder);
                            
                            // Obtiene la carpeta del archivo destino
                            string folder = Path.GetDirectoryName(dest);

                            // Verifica si la carpeta existe
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                                Console.WriteLine("Carpeta " + folder + " creada exitosamente.");
                            }
                            // An earlier signed copy at the same path is deleted so the signing
                            // step can write a fresh one.
                            if (File.Exists(dest))
                            {
                                File.Delete(dest);
                            }
                            // The three intermediate files are named from dest, for example
                            // "D:\out\a\x.pdf.1.reduced.pdf", so they sit next to the final
                            // output. Each step reads the previous step's file.
                            string reducedFilename = dest + ".1.reduced.pdf";
                            PdfDigitalSignature.reduce(src, reducedFilename);

                            string reducedFilename2 = dest + ".2.reduced.pdf";
                            // Width and grey scale come from app.config here, not from the
                            // settings object. A non-numeric ImageMaxWidth makes Convert throw, so
                            // that file fails and stays in the source folder.
                            PdfDigitalSignature.Compression(reducedFilename, reducedFilename2, getImageMaxWidth(), getGreyScale(), ReduceImageLogFolder());

                            string reducedFilename3 = dest + ".3.reduced.pdf";
                            PdfDigitalSignature.CompressDecompressSinglePDF(reducedFilename2, reducedFilename3, "", false, 25, false, false);

                            // SignModel 0 selects SignPDF. Any other value, including negatives,
                            // selects SignPDF2. Both write the signed result to dest.
                            if (objPdfsigner.SignModel==0)
                            {
                                signature.SignPDF(reducedFilename3, dest, certificateIndex, stampLeft, stampTop, stampRight, stampBottom, objPdfsigner.ReasonToSign, objPdfsigner.Location, false, false);
                            }
                            else
                            {
                                signature.SignPDF2(reducedFilename3, dest, certificateIndex, stampLeft, stampTop, stampRight, stampBottom, objPdfsigner.ReasonToSign, objPdfsigner.Location, false, false);

                            }
                            
                            // Intermediates are deleted only after signing succeeds. If any
                            // earlier step throws, the catch skips these deletions, so the
                            // temporary files stay in the destination tree and the original stays
                            // in the source folder.
                            if (File.Exists(reducedFilename))
                            {
                                File.Delete(reducedFilename);
                            }
                            if (File.Exists(reducedFilename2))
                            {
                                File.Delete(reducedFilename2);
                            }
                            if (File.Exists(reducedFilename3))
                            {
                                File.Delete(reducedFilename3);
                            }
                            if ((ProcessFolder.Length > 0) && Directory.Exists(ProcessFolder))
                            {
                                // The trailing backslash lets the directory be compared with
                                // SourceFolder. For "C:\in\a\x.pdf" with SourceFolder "C:\in\",
                                // baseDir is "C:\in\a\" and subFolder is "a\", which keeps the
                                // relative layout in the run folder.
                                string baseDir = Path.GetDirectoryName(file) + "\\";
                                string subFolder = "";
                                if (baseDir.Length > SourceFolder.Length)
                                {
                                    subFolder = baseDir.Substring(SourceFolder.Length);
                                }
                                // Recomputed from the same processDate, so it names the same
                                // folder created before the loop.
                                string RunFolder = string.Format("{0:yyyy-MM-dd-HH-mm-ss-fff}\\", processDate);
                                if (!Directory.Exists(ProcessFolder + RunFolder + subFolder))
                                {
                                    Directory.CreateDirectory(ProcessFolder + RunFolder + subFolder);
                                }
                                // The current time with milliseconds is added to the file name. A
                                // later file with the same name moved into the same subfolder
                                // therefore gets a different name, as long as the times differ.
                                string arqMove = ProcessFolder + RunFolder + subFolder + Path.GetFileNameWithoutExtension(file) + string.Format(".{0:yyyy-MM-dd-HH-mm-ss-fff}.pdf",DateTime.Now);
                                File.Move(file, arqMove);

                                // Removes the file's own folder once it is empty, but never the
                                // source root. That check is a string comparison, so it relies on
                                // SourceFolder matching baseDir exactly, including its trailing
                                // backslash.
                                if (!Directory.EnumerateFileSystemEntries(baseDir).Any() && SourceFolder != baseDir)
                                {
                                    Directory.Delete(baseDir);
                                }
                            }
                        }
                        else
                        {
                            log("Tamano de archivo: " + file + " es 0 no se procesara");
                        }
                    }
                    catch (Exception e)
                    {
                        // One file's error is logged and the loop goes on with the next file.
                        log("Error procesando: " + file + ":" + e.Message + " ");

                    }

                }

                log("------------------------------------------");
                // Reports files.Length, which counts every PDF found, including skipped
                // zero-length files and files whose processing failed.
                log("# " + files.Length.ToString() + " Archivo(s) Firmados Con Exito.");
                log("------------------------------------------");

                log("Revisando carpeta vacias en el origen");
                // Removes nested empty folders that remain in the source tree after the originals
                // were moved.
                EliminarCarpetasVacias(SourceFolder);
                Thread.Sleep(10000);
                log("Adios");
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the per-file loop, such as a missing source
                // folder in GetFiles, and ends the run after a pause.
                log("------------------------------------------");
                log("Excepcion General :" + e.Message);
                log("------------------------------------------");
                Thread.Sleep(10000);
                log("Adios");
            }
        }
        /// <summary>
        /// Walks the tree depth-first, deleting children before testing the parent, so a chain of
        /// empty folders is removed in a single pass. The folder passed in is never deleted itself.
        /// </summary>
        static void EliminarCarpetasVacias(string rutaDirectorio)
        {
            try
            {
                // Obtiene todas las carpetas dentro del directorio
                string[] carpetas = Directory.GetDirectories(rutaDirectorio);

                // Itera sobre cada carpeta y verifica si está vacía
                foreach (string carpeta in carpetas)
                {
                    // Recursivamente verifica y elimina carpetas vacías dentro de las subcarpetas
                    EliminarCarpetasVacias(carpeta);

                    // Verifica si la carpeta está vacía y la elimina
                    if (Directory.GetFiles(carpeta).Length == 0 && Directory.GetDirectories(carpeta).Length == 0)
                    {
                        // Directory.Delete without recursion only succeeds on an empty folder,
                        // which the check above has just confirmed.
                        Directory.Delete(carpeta);
                        Console.WriteLine("Carpeta vacía eliminada: " + carpeta);
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Each recursive call has its own catch. An error stops only the remaining
                // siblings at that level, and the caller's loop continues.
                Console.WriteLine("Error al eliminar carpetas vacías: " + e.Message);
            }
        }
        #region Manejo de la configuracion
        /// <summary>
        /// Obtiene el path de la carpeta que contiene los archivos a procesar
        /// </summary>
        /// <returns></returns>
        public static string getSourceFolder()
        {
            return getSetting("SourceFolder", "");
        }
        public static bool getGreyScale()
        {
            // Only the exact string "1" yields true; "true", "yes" or a missing key yield false.
            return getSetting("GreyScale","0")==("1");
        }
        /// <summary>
        /// Obtiene la razon de la firma
        /// </summary>
        /// <returns></returns>
        public static string getReasonToSign()
        {
            return getSetting("ReasonToSign", "");
        }
        /// <summary>
        /// Obtiene la ubicacion de la firma
        /// </summary>
        /// <returns></returns>
        public static string getLocation()
        {
            return getSetting("Location", "");
        }

        /// <summary>
        /// Obtiene el path de la carpeta en donde se guardaran los archivos firmados (Si no existen los crea)
        /// </summary>
        /// <returns></returns>
        public static string getDestinationFolder()
        {
            return getSetting("DestinationFolder", "");
        }

        /// <summary>
        /// Obtiene el path de la carpeta a donde se moveran los archivos originales procesados
        /// </summary>
        /// <returns></returns>
        public static string getProcessFolder()
        {
            return getSetting("ProcessFolder", "");
        }

        public static string ReduceImageLogFolder() 
        {
            return getSetting("ReduceImageLogFolder", "");
        }
        public static int getImageMaxWidth()
        {
            // A missing key gives the default "0", so 0. A present but non-numeric value is not
            // caught here, so Convert's FormatException reaches the caller.
            return Convert.ToInt32(getSetting("ImageMaxWidth", "0"));
        }
        /// <summary>
        /// Obtiene el path del archivo de certificado (pfx)
        /// </summary>
        /// <returns></returns>
        public static string getCertificateFile()
        {
            return getSetting("CertificateFile", "");
        }


        public static int getstampLeft()
        {
            // Missing or non-numeric values fall back to 0 through getSettingInt.
            return getSettingInt("stampLeft", 0);
        }
        public static int getstampTop()
        {
            return getSettingInt("stampTop", 0);
        }
        public static int getstampRight()
        {
            return getSettingInt("stampRight", 0);
        }
        public static int getstampBottom()
        {
            return getSettingInt("stampBottom", 0);

        }
        /// <summary>
        /// Obtiene la contraseña del certificado
        /// </summary>
        /// <returns></returns>
        public static string getCertificatePassword()
        {
            return getSetting("CertificatePassword", "");
        }

        public static bool getCompressImages()
        {
            // Same rule as getGreyScale: only the exact string "1" is true, and the empty default
            // gives false.
            return getSetting("CompressImages", "")== ("1");
        }

        public static int getSignModel()
        {
            // A missing or invalid value gives 0, which selects SignPDF in Main.
            return getSettingInt("SignModel", 0);
        }

        /// <summary>
        /// Realiza lo que su nombre lo indica, obtener una variable del config de la aplic(modfica o retorna el string por defecto en caso de excepcion)
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string getSetting(string key, string defaultValue = "")
        {
            try
            {
                // AppSettings returns null for a missing key, and ToString on null throws. That is
                // how a missing key reaches the catch and returns defaultValue, while a key
                // present with an empty value returns "".
                return ConfigurationManager.AppSettings[key].ToString();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        public static int getSettingInt(string key, int defaultValue = 0)
        {
            try
            {
                // A missing key, an empty value or text like "abc" all throw inside the try, so
                // each of them returns defaultValue instead of failing the caller.
                return Convert.ToInt32( ConfigurationManager.AppSettings[key].ToString());
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        #endregion
    }
}
