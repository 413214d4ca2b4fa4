using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using GALVANOR.Classlib.Helper;

namespace GALVANOR.Applications.Interfaces
{
    /// <summary>
    /// Recognises the text of images with Tesseract; ImageMagick's convert cleans up a copy of the image
    /// first where Deskew, Despeckle or Invert ask for it.
    /// </summary>
    public class OCREngineClient : IDisposable
    {
        private readonly bool useABBYY;

        private readonly List<string> temporaryFiles = new List<string>();

        public OCREngineClient(bool useABBYY)
        {
            this.useABBYY = useABBYY;
        }

        /// <summary>
        /// Has Tesseract detect the page's orientation.
        /// </summary>
        public bool AutoRotate { get; set; }

        public bool Deskew { get; set; }

        public bool Despeckle { get; set; }

        public bool Invert { get; set; }

        /// <summary>
        /// Its three-letter ISO language name names Tesseract's language, e.g. en-US gives eng.
        /// </summary>
        public CultureInfo RecognitionCulture { get; set; }

        public string ID { get; set; }

        /// <summary>
        /// Writes the text recognised in source to target.
        /// </summary>
        public void Recognize(string source, string target)
        {
            if (useABBYY)
            {
                throw new NotSupportedException("The ABBYY engine is a licensed product that is not part of this build.");
            }

            string image = source;
            if (Deskew || Despeckle || Invert)
            {
                image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                temporaryFiles.Add(image);
                List<string> convertArguments = new List<string> { source };
                if (Deskew)
                {
                    convertArguments.Add("-deskew");
                    convertArguments.Add("40%");
                }
                if (Despeckle)
                {
                    convertArguments.Add("-despeckle");
                }
                if (Invert)
                {
                    convertArguments.Add("-negate");
                }
                convertArguments.Add(image);
                Run("convert", convertArguments.ToArray());
            }

            string text = Run("tesseract", image, "stdout", "-l", RecognitionCulture.ThreeLetterISOLanguageName, "--psm", AutoRotate ? "1" : "3");
            File.WriteAllText(target, text);
        }

        /// <summary>
        /// The queued form: reads input file paths from standard input, one a line, until the input ends,
        /// and gives each its text beside it with the .txt extension, an older result deleted first.
        /// </summary>
        public void Recognize()
        {
            string source;
            while ((source = Console.In.ReadLine()) != null)
            {
                if (source.Trim().Length == 0)
                {
                    continue;
                }
                string target = Path.ChangeExtension(source, "txt");
                if (File.Exists(target))
                {
                    FileHelper.DeleteFile(target);
                }
                Recognize(source, target);
            }
        }

        public void Dispose()
        {
            foreach (string file in temporaryFiles)
            {
                if (File.Exists(file))
                {
                    FileHelper.DeleteFile(file);
                }
            }
            temporaryFiles.Clear();
        }

        /// <summary>
        /// Runs a tool and returns what it wrote to standard output; a tool that fails raises an exception
        /// with what it printed.
        /// </summary>
        private static string Run(string tool, params string[] arguments)
        {
            StringBuilder commandLine = new StringBuilder();
            foreach (string argument in arguments)
            {
                commandLine.Append(commandLine.Length == 0 ? "\"" : " \"").Append(argument.Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(tool, commandLine.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(startInfo))
            {
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException(string.Format("{0} failed with exit code {1}: {2}{3}", tool, process.ExitCode, error.Result, output));
                }
                return output;
            }
        }
    }
}
