/*
 * Runs one OCR job from command-line arguments: it silences every log output except the Windows
 * event log, then passes recognition options to an OCREngineClient. With eight arguments the first
 * is an image path whose text goes to a sibling .txt file; with seven there is no path. A normal
 * finish returns exit code 0. Failures log a fatal entry and exit with 1, or with 2 when the
 * engine flag is "1" but GetABBYYEnabled is false.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using GALVANOR.Applications.Interfaces;
using GALVANOR.Applications.Interfaces.Global;
using GALVANOR.Classlib.Helper;
using System.IO;
using TracerX;

namespace OCREngine
{
    internal class Program
    {
        static void Main(string[] args)
        {
            GALVANOR.Classlib.Helper.GlobalHelper.EnableAllSslTypes();
            // Only Warn and above reach the event log, so the Fatal calls below go to the local
            // "Advisor" log with the product name as source.
            Logger.Root.BinaryFileTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.ConsoleTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.DebugTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.EventLogTraceLevel = TracerX.TraceLevel.Warn;
            Logger.EventLogging.EventLog = new EventLog("Advisor", ".", Application.ProductName);
            InterfaceManager.TRResiScan = false;

            // Every failure path exits with this value; it becomes 2 only when the gated engine is
            // requested but unavailable.
            int exitCode = 1;

            try
            {
                // Eight arguments are the source path, four booleans (rotate, deskew, despeckle,
                // invert), a culture name, the engine flag and an ID; a value that bool.Parse
                // rejects throws and is caught below.
                if (args.Length == 8)
                {
                    string source = args[0];

                    try
                    {
                        if (File.Exists(source))
                        {

                            string target;

                            // For example, C:\scan\page.tif gives C:\scan\page.txt; an existing
                            // file there is deleted first so that output from an earlier run does
                            // not remain.
                            target = Path.ChangeExtension(source, "txt");
                            if (File.Exists(target))
                            {
                                FileHelper.DeleteFile(target);
                            }

                            // The inner handler catches this, so a .dat file is still written and
                            // the exit code is 2.
                            if (args[6] == "1" && !InterfaceManager.GetABBYYEnabled())
                            {
                                exitCode = 2;
                                throw new ApplicationException("File does not exist");
                            }

                            using (OCREngineClient client = new OCREngineClient(args[6] == "1"))
                            {
                                client.AutoRotate = bool.Parse(args[1]);
                                client.Deskew = bool.Parse(args[2]);
                                client.Despeckle = bool.Parse(args[3]);
                                client.Invert = bool.Parse(args[4]);
                                client.RecognitionCulture = new System.Globalization.CultureInfo(args[5]);
                                client.ID = args[7];
                                client.Recognize(source, target);
                            }
                        }
                        else
                        {
                            Logger.GetLogger("Advisor").Fatal(string.Format("Preview invalid. {0} Does not exist. Close Application and contact Support. Close Application and contact Support. ", source));
                            Environment.Exit(exitCode);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger("Advisor").Fatal(e.ToString());

                        // The exception is serialized beside the source, for example page.dat; if
                        // that file already exists, CreateNew throws and the outer handler exits
                        // with the same code.
                        using (FileStream fs = new FileStream(Path.ChangeExtension(source, "dat"), FileMode.CreateNew))
                        {
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            formatter.Serialize(fs, e);
                        }

                        Environment.Exit(exitCode);
                    }
                }
                else if (args.Length == 7)
                {
                    if (args[5] == "1" && !InterfaceManager.GetABBYYEnabled())
                    {
                        exitCode = 2;
                        throw new ApplicationException("File does not exist");
                    }

                    using (OCREngineClient client = new OCREngineClient(args[5] == "1"))
                    {
                        client.AutoRotate = bool.Parse(args[0]);
                        client.Deskew = bool.Parse(args[1]);
                        client.Despeckle = bool.Parse(args[2]);
                        client.Invert = bool.Parse(args[3]);
                        client.RecognitionCulture = new System.Globalization.CultureInfo(args[4]);
                        client.ID = args[6];
                        client.Recognize();
                    }
                }
                else
                {
                    Logger.GetLogger("Advisor").Fatal("OCREngine input failed");
                    Environment.Exit(exitCode);
                }

            }
            catch (Exception e)
            {
                Logger.GetLogger("Advisor").Fatal(e.ToString());
                Environment.Exit(exitCode);
            }


        }
    }
}
