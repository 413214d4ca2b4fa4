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
            // Only warnings and above go to the Windows event log; the other trace outputs are
            // turned off.
            Logger.Root.BinaryFileTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.ConsoleTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.DebugTraceLevel = TracerX.TraceLevel.Off;
            Logger.Root.EventLogTraceLevel = TracerX.TraceLevel.Warn;
            Logger.EventLogging.EventLog = new EventLog("Advisor", ".", Application.ProductName);
            InterfaceManager.TRResiScan = false;

            // Used only on failure paths. It stays 1 unless the engine check sets 2. A normal
            // return from Main ends the process with 0.
            int exitCode = 1;

            try
            {
                // Eight arguments: file path, four booleans for rotate, deskew, despeckle and
                // invert, culture name, engine flag and ID. bool.Parse and CultureInfo throw on
                // malformed values, which ends in the catch below.
                if (args.Length == 8)
                {
                    string vsFolder = args[0];

                    try
                    {
                        if (File.Exists(vsFolder))
                        {

                            string target;

                            // The result is written next to the input with a .txt extension, e.g.
                            // scan.tif gives scan.txt. Any older result is deleted first, so a
                            // leftover file is not taken for new output.
                            target = Path.ChangeExtension(vsFolder, "txt");
                            if (File.Exists(target))
                            {
                                FileHelper.DeleteFile(target);
                            }

                            // A "1" in the seventh argument selects the ABBYY engine; if it is not
                            // enabled the run stops with exit code 2 before any client is created.
                            if (args[6].ToString() == "1" && !InterfaceManager.GetABBYYEnabled())
                            {
                                exitCode = 2;
                                throw new ApplicationException("File does not exist");
                            }

                            using (OCREngineClient aoc = new OCREngineClient(args[6].ToString() == "1"))
                            {
                                aoc.AutoRotate = bool.Parse(args[1]);
                                aoc.Deskew = bool.Parse(args[2]);
                                aoc.Despeckle = bool.Parse(args[3]);
                                aoc.Invert = bool.Parse(args[4]);
                                aoc.RecognitionCulture = new System.Globalization.CultureInfo(args[5]);
                                aoc.ID = args[7].ToString();
                                aoc.Recognize(vsFolder, target);
                            }
                        }
                        else
                        {
                            Logger.GetLogger("Advisor").Fatal(string.Format("Preview invalid. {0} Does not exist. Close Application and contact Support. Close Application and contact Support. ", vsFolder));
                            Environment.Exit(exitCode);
                        }
                    }
                    catch (Exception ert)
                    {
                        Logger.GetLogger("Advisor").Fatal(ert.ToString());

                        // CreateNew throws if a .dat file already exists beside the input; that
                        // exception reaches the outer handler, which logs it and exits with the
                        // same code.
                        using (FileStream fs = new FileStream(Path.ChangeExtension(vsFolder, "dat"), FileMode.CreateNew))
                        {
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            BinaryWriter wr = new BinaryWriter(fs);
                            formatter.Serialize(fs, ert);
                            wr.Close();
                        }

                        Environment.Exit(exitCode);
                    }
                }
                else if (args.Length == 7)
                {
                    // In the queued form the engine flag is the sixth argument, because no file
                    // path precedes the settings.
                    if (args[5].ToString() == "1" && !InterfaceManager.GetABBYYEnabled())
                    {
                        exitCode = 2;
                        throw new ApplicationException("File does not exist");
                    }

                    using (OCREngineClient aoc = new OCREngineClient(args[5].ToString() == "1"))
                    {
                        aoc.AutoRotate = bool.Parse(args[0]);
                        aoc.Deskew = bool.Parse(args[1]);
                        aoc.Despeckle = bool.Parse(args[2]);
                        aoc.Invert = bool.Parse(args[3]);
                        aoc.RecognitionCulture = new System.Globalization.CultureInfo(args[4]);
                        aoc.ID = args[6].ToString();
                        aoc.Recognize();
                    }
                }
                else
                {
                    Logger.GetLogger("Advisor").Fatal("OCREngine input failed");
                    Environment.Exit(exitCode);
                }

            }
            catch (Exception ert)
            {
                Logger.GetLogger("Advisor").Fatal(ert.ToString());
                Environment.Exit(exitCode);
            }


        }
    }
}
