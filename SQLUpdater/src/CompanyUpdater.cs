/*
 * Moves an installed product from the old company name to the new one, assuming the product's
 * registry key already sits under the new company. Update reads the install path from that key and
 * derives the target path by swapping the company name. If the two paths differ, it moves the
 * program folder, then the program data, rewrites start menu shortcuts, then registry values and
 * service image paths. Only the folder move decides which directory goes back into the registry.
 * Each step checks what already exists, so a second run changes little.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SQLUpdater
{
    static class CompanyUpdater
    {
        /// <summary>
        /// Always returns 0, whether work was done or not. Example: currentpath "C:\Program
        /// Files\OldCo\Prod" with "OldCo"→"NewCo" gives newpath "C:\Program Files\NewCo\Prod" and
        /// newcompanypath "C:\Program Files\NewCo".
        /// </summary>
        public static int Update(string oldCompany, string newCompany, string productName)
		{
            var currentpath = GetInstallationDirectory(newCompany, productName);
            // No InstallationDirectory value under the new company key means there is nothing to
            // relocate.
            if(String.IsNullOrEmpty(currentpath))
	        {
                return 0;
	        }
            var currentcompanypath = Path.GetDirectoryName(currentpath);
            var newpath = ReplaceCompany(currentpath, oldCompany, newCompany);
            var newcompanypath = Path.GetDirectoryName(newpath);
            var installationDirectory = currentpath;

			// chek if any update is needed
	        if(currentpath == newpath)
	        {
                return 0;
	        }

            // Runs before UpdateRegistry so the registry receives newPath only when the folder was
            // really moved; otherwise the current path is kept.
            installationDirectory = MoveProgramFolder(currentpath, currentcompanypath, newpath, newcompanypath, installationDirectory);
            MoveProgramData(oldCompany, newCompany, productName);
            MoveMenuEntries(oldCompany, newCompany, productName);
            UpdateRegistry(oldCompany, newCompany, productName, installationDirectory);
            UpdateServiceConfiguration(oldCompany, newCompany, productName);
            return 0;
        }

        private static void MoveMenuEntries(string oldCompany, string newCompany, string productName)
        {
            // update menu
            var commonStartMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            // The menu folder is looked up under the new company, so the shortcut files are
            // expected to be there already; only their targets still point at the old company.
            var programsFolder = commonStartMenuFolder + "\\Programs\\" + newCompany + "\\" + productName;
            if (Directory.Exists(programsFolder) == false)
            {
                return;
            }
            var shell = new IWshRuntimeLibrary.WshShell();
            var files = Directory.EnumerateFileSystemEntries(programsFolder);
            foreach (var file in files)
            {
                // Only entries whose name contains the product name are touched, and names
                // containing the product name followed by "+" are skipped.
                if (Path.GetFileNameWithoutExtension(file).Contains(productName) == true && Path.GetFileNameWithoutExtension(file).Contains(productName + "+") == false)
                {
                    var link = (IWshRuntimeLibrary.IWshShortcut)(shell.CreateShortcut(file));
                    Trace.TraceInformation(link.TargetPath);
                    Trace.TraceInformation(link.WorkingDirectory);
                    Trace.TraceInformation(link.IconLocation);
                    // Shortcuts are rewritten only when the target or working directory mentions
                    // the old company (case-insensitive), so already-updated links are not saved
                    // again.
                    if (link.TargetPath.ToLower().Contains(oldCompany.ToLower()) == true || link.WorkingDirectory.ToLower().Contains(oldCompany.ToLower()) == true)
                    {
                        link.TargetPath = ReplaceCompany(link.TargetPath, oldCompany, newCompany);
                        link.WorkingDirectory = ReplaceCompany(link.WorkingDirectory, oldCompany, newCompany);
                        // All three fields go through ReplaceCompany, which matches anywhere in
                        // the string, not just the folder segment.
                        link.IconLocation = ReplaceCompany(link.IconLocation, oldCompany, newCompany);
                        link.Save();
                    }
                }
            }
        }

        private static void MoveProgramData(string oldCompany, string newCompany, string productName)
        {
            // Programdaten umbenennen
            var oldFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + oldCompany + "\\" + productName;
            var currentcompanypath = Path.GetDirectoryName(oldFolder);
            var newFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + newCompany + "\\" + productName;
            var newcompanypath = Path.GetDirectoryName(newFolder);
			
            // Moves only when the old folder exists and the new one does not, so existing data
            // under the new company is never overwritten.
            if (Directory.Exists(oldFolder) == true && Directory.Exists(newFolder) == false)
            {
                if (Directory.Exists(newcompanypath) == false)
                {
                    Directory.CreateDirectory(newcompanypath);
                }
                Directory.Move(oldFolder, newFolder);

                // Tesseract im Programdaten löschen
                oldFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + oldCompany + "\\Tesseract";
                if (Directory.Exists(oldFolder) == true)
                {
                    Directory.Delete(oldFolder, true);
                }

                //Alten Firmenordner löschen falls leer
                if (IsDirectoryEmpty(currentcompanypath) == true)
                {
                    Directory.Delete(currentcompanypath);
                }
            }
            // Runs whether or not a move just happened, so config files are corrected on later
            // runs too.
            if (Directory.Exists(newFolder) == true)
            {
                MoveTempBatches(oldCompany, newCompany, newFolder);
            }
        }

        private static void MoveTempBatches(string oldCompany, string newCompany, string newPath)
		{
            // correct all paths in the temp batch configs
            foreach (var fileName in Directory.EnumerateFiles(newPath, "*.config", SearchOption.AllDirectories).Where(x => x.ToLower().Contains("tempbatches") == true))
            {
                var data = File.ReadAllText(fileName);
                // Unlike ReplaceCompany, this only replaces the name as a whole path segment
                // between backslashes: "C:\ProgramData\OldCo\Prod" becomes
                // "C:\ProgramData\NewCo\Prod", while "\OldCoX\" is left alone.
                File.WriteAllText(fileName, Regex.Replace(data, @"\\" + Regex.Escape(oldCompany) + @"\\", @"\" + newCompany + @"\", RegexOptions.IgnoreCase));
            }
        }

		/// <summary>
		/// Returns newPath after a successful move, otherwise the installationDirectory it was
		/// given unchanged.
		/// </summary>
		private static string MoveProgramFolder(string oldPath, string oldFolder, string newPath, string newFolder, string installationDirectory)
		{
            // Skips the move if the source is gone or the target already exists, mirroring
            // MoveProgramData.
            if (Directory.Exists(oldPath) == true && Directory.Exists(newPath) == false)
            {
                if (Directory.Exists(newFolder) == false)
                {
                    Directory.CreateDirectory(newFolder);
                }
                Directory.Move(oldPath, newPath);

                //Alten Firmenordner löschen falls leer
                if (IsDirectoryEmpty(oldFolder) == true)
                {
                    Directory.Delete(oldFolder);
                }
                installationDirectory = newPath;
            }
			return installationDirectory;
		}

		private static void UpdateServiceConfiguration(string oldCompany, string newCompany, string productName)
		{
			// Exportengine Dienstpfad anpassen
			for (var nEE = 0; nEE < 8; nEE++)
			{
				// Probes service keys numbered 0 to 7 for this product; absent numbers are skipped
				// and the key is opened writable.
				var registryKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\Services\ExportEngine {0} {1}", productName, nEE), true);
                if (registryKey != null)
                {
					// Each service key found is expected to carry an ImagePath value.
					var val = ReplaceCompany(registryKey.GetValue("ImagePath").ToString(), oldCompany, newCompany);
						registryKey.SetValue("ImagePath", val);
                }
			}
		}

		private static void UpdateRegistry(string oldCompany, string newCompany, string productName, string installationDirectory)
		{
			RegistryKey registryKey;
			// Registry anpassen
			registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\" + newCompany + "\\" + productName, true);
			if (registryKey == null)
			{
				registryKey = Registry.LocalMachine.OpenSubKey(@"Software\" + newCompany + "\\" + productName, true);
			}
            if (registryKey != null)
            {
                registryKey.SetValue("InstallationDirectory", installationDirectory);
            }

            // The uninstall entry is keyed by product name alone, so it is found without knowing
            // either company.
            registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + productName, true);
			if(registryKey == null)
			{
				registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productName, true);
			}
            if (registryKey != null)
            {
                // DisplayIcon, InstallLocation and UninstallString are all expected to exist on
                // the uninstall key.
                string val = ReplaceCompany(registryKey.GetValue("DisplayIcon").ToString(), oldCompany, newCompany);
                registryKey.SetValue("DisplayIcon", val);

                val = ReplaceCompany(registryKey.GetValue("InstallLocation").ToString(), oldCompany, newCompany);
                registryKey.SetValue("InstallLocation", val);

                val = ReplaceCompany(registryKey.GetValue("UninstallString").ToString(), oldCompany, newCompany);
                registryKey.SetValue("UninstallString", val);

                // Publisher is overwritten outright rather than edited.
                registryKey.SetValue("Publisher", newCompany);
            }
        }

        private static string GetInstallationDirectory(string newCompany, string productName)
        {
            RegistryKey registryKey;
            // Installationsverzeichnis aus Registry lesen
            registryKey = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\" + newCompany + "\\" + productName, true);
            if (registryKey == null)
            {
                registryKey = Registry.LocalMachine.OpenSubKey(@"Software\" + newCompany + "\\" + productName, true);
            }
            if (registryKey != null)
            {
                // A key without the value yields an empty string, which Update treats like a
                // missing key.
                return registryKey.GetValue("InstallationDirectory", string.Empty).ToString();
            }
            return string.Empty;
        }

        private static bool IsDirectoryEmpty(string path)
        {
            // Any stops at the first entry found, so large folders are not fully listed.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Replaces the old company name anywhere in value, without regard to case; the name is matched literally.
        /// </summary>
        private static string ReplaceCompany(string value, string oldCompany, string newCompany)
        {
            // Example: value "C:\oldco\x", oldCompany "OldCo", newCompany "NewCo" gives
            // "C:\NewCo\x".
            return Regex.Replace(value, Regex.Escape(oldCompany), newCompany, RegexOptions.IgnoreCase);
        }
    }
}
