/*
 * Runs OCREngine.exe under Mono against PNG images drawn with ImageMagick's convert. Each test
 * checks the exit code, the .txt result written beside each image, and the error entries that the
 * event log keeps inside the test's own folder. The cases are one image named as the first
 * argument, paths queued on standard input, the refusal of engine 1 with exit code 2, and failures
 * that end in exit code 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class OCREngineTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own empty folder, and
        /// nothing here deletes it afterwards.
        /// </summary>
        private readonly string folder = ProgramRun.TemporaryFolder();

        private string Image(string name, string firstLine, string secondLine)
        {
            string path = Path.Combine(folder, name);
            // Draws both lines in black 48-point DejaVu Sans on a white 900 by 260 canvas, at 90
            // and 190 pixels down. The text sits inside double quotes, so it must contain none.
            ProgramRun run = ProgramRun.Tool("convert", string.Format("-size 900x260 xc:white -font DejaVu-Sans -pointsize 48 -fill black -annotate +30+90 \"{0}\" -annotate +30+190 \"{1}\" \"{2}\"", firstLine, secondLine, path));
            Assert.Equal(0, run.ExitCode);
            return path;
        }

        private ProgramRun OCREngine(string arguments, string input = null)
        {
            // With local: and a folder, Mono's EventLog keeps its entries as files below that
            // folder, where FatalEntries reads them.
            return ProgramRun.Start("OCREngine.exe", arguments, new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "events") } }, input);
        }

        /// <summary>
        /// The error entries that Fatal wrote to the "Advisor" event log.
        /// </summary>
        private string[] FatalEntries()
        {
            string log = Path.Combine(folder, "events", "Advisor");
            // EventLogEntryType.Error is 1. Before any entry is written the folder is missing, and
            // the result is empty.
            return Directory.Exists(log) ? Directory.GetFiles(log).Select(File.ReadAllText).Where(entry => entry.Contains("EntryType: 1")).ToArray() : new string[0];
        }

        [Fact]
        public void RecognisesOneImageAndReplacesAnOlderResult()
        {
            string image = Image("scan.png", "Quick brown foxes", "jump over fences");
            string target = Path.ChangeExtension(image, "txt");
            File.WriteAllText(target, "older result");

            // The result goes to the image path with a .txt extension and replaces what that file
            // held.
            Assert.Equal(0, OCREngine(string.Format("\"{0}\" False False False False en-US 0 7", image)).ExitCode);
            string text = File.ReadAllText(target);
            Assert.Contains("Quick brown foxes", text);
            Assert.Contains("jump over fences", text);
            Assert.DoesNotContain("older result", text);

            File.Delete(target);
            Assert.Equal(0, OCREngine(string.Format("\"{0}\" True True True True en-US 0 7", image)).ExitCode);
            Assert.Contains("jump over fences", File.ReadAllText(target));
        }

        [Fact]
        public void RecognisesEachQueuedImage()
        {
            string first = Image("first.png", "Queued letters", "first page");
            string second = Image("second.png", "Zweite Seite", "mit Umlauten gr\u00fc\u00dfen");

            // No image path comes first here, so the paths come from standard input, one per line.
            ProgramRun run = OCREngine("False False False False de-DE 0 7", first + "\n" + second + "\n");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("first page", File.ReadAllText(Path.ChangeExtension(first, "txt")));
            Assert.Contains("Umlauten gr\u00fc\u00dfen", File.ReadAllText(Path.ChangeExtension(second, "txt")));
        }

        [Fact]
        public void TheLicenceCheckRefusesTheABBYYEngine()
        {
            string image = Image("scan.png", "Licensed engine", "stays off");

            Assert.Equal(2, OCREngine(string.Format("\"{0}\" False False False False en-US 1 7", image)).ExitCode);
            // A refused run leaves a .dat file beside the image but writes no .txt.
            Assert.True(File.Exists(Path.ChangeExtension(image, "dat")));
            Assert.False(File.Exists(Path.ChangeExtension(image, "txt")));

            Assert.Equal(2, OCREngine("False False False False en-US 1 7", image + "\n").ExitCode);
            Assert.False(File.Exists(Path.ChangeExtension(image, "txt")));
        }

        [Fact]
        public void FailuresEndInExitCodeOneAndAFatalEntry()
        {
            string missing = Path.Combine(folder, "missing.png");
            Assert.Equal(1, OCREngine(string.Format("\"{0}\" False False False False en-US 0 7", missing)).ExitCode);
            Assert.Contains(FatalEntries(), entry => entry.Contains(missing + " Does not exist"));

            Assert.Equal(1, OCREngine("False False").ExitCode);
            Assert.Contains(FatalEntries(), entry => entry.Contains("OCREngine input failed"));

            string image = Image("scan.png", "Malformed", "boolean");
            Assert.Equal(1, OCREngine(string.Format("\"{0}\" maybe False False False en-US 0 7", image)).ExitCode);
            Assert.Contains(FatalEntries(), entry => entry.Contains("FormatException"));
            // The .dat file exists even when a malformed flag ends the run.
            Assert.True(File.Exists(Path.ChangeExtension(image, "dat")));
        }
    }
}
