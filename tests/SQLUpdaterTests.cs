/*
 * Runs SQLUpdater.exe end to end and checks what it leaves behind: tables in real PostgreSQL and
 * MariaDB databases, a Mono registry kept as XML files, moved folders and edited files, and IIS
 * configuration files. The constructor points MONO_REGISTRY_PATH into the per-test folder, so keys
 * written by RegistryKey and read back by RegistryValue are the same ones the program sees. Every
 * run gets the same environment dictionary, so a variable set before one run, such as
 * IIS_APPLICATIONHOST_CONFIG, is still set for every later run in that test. Database tests
 * compare the sorted table names that psql or mysql print with the names parsed from the SQL
 * scripts embedded in the program's resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs SQLUpdater.exe with /silent. The databases are those that .ci/run and the README set up: "backend" on
    /// PostgreSQL and MariaDB, for the user "backend" with the password "backend".
    /// </summary>
    public class SQLUpdaterTests
    {
        /// <summary>
        /// The password is left off the end so each caller appends it. For example, PostgreSQL +
        /// "wrong" gives the bad login used by the failure test.
        /// </summary>
        private const string PostgreSQL = "/provider PostgreSQL /server localhost /port 5432 /database backend /user backend /password ";
        private const string MySQL = "/provider MySQL /server localhost /port 3306 /database backend /user backend /password ";

        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh folder
        /// holding its own registry and files.
        /// </summary>
        private readonly string folder = ProgramRun.TemporaryFolder();
        /// <summary>
        /// Tests add entries to this dictionary between runs, and every later SQLUpdater call
        /// passes the changed dictionary along.
        /// </summary>
        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

        public SQLUpdaterTests()
        {
            environment["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
        }

        private ProgramRun SQLUpdater(string arguments)
        {
            // /silent always comes first, ahead of the caller's arguments.
            return ProgramRun.Start("SQLUpdater.exe", "/silent " + arguments, environment);
        }

        /// <summary>
        /// Writes a key of the local machine's registry in Mono's own format: values alternate names and values.
        /// </summary>
        private void RegistryKey(string key, params object[] values)
        {
            // Values come in name and value pairs, so an even count is expected.
            string path = RegistryFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XElement xml = new XElement("values");
            for (int i = 0; i < values.Length; i += 2)
            {
                // Only int values are typed "int"; everything else is written as "string". For
                // example, ("MajorVersion", 10) gives a value element with name MajorVersion, type
                // int and content 10.
                xml.Add(new XElement("value", new XAttribute("name", values[i]), new XAttribute("type", values[i + 1] is int ? "int" : "string"), values[i + 1]));
            }
            // Saving overwrites any existing values.xml, so each call replaces the whole key
            // instead of adding to it.
            xml.Save(path);
        }

        private string RegistryFile(string key)
        {
            // The key is lowercased and its backslashes become path separators. For example,
            // Software\NewCorpX\Scan Suite maps to registry/LocalMachine/software/newcorpx/scan
            // suite/values.xml.
            return Path.Combine(environment["MONO_REGISTRY_PATH"], "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        private string RegistryValue(string key, string name)
        {
            // Single throws when the name is missing or appears twice, which fails the calling
            // test.
            return XElement.Load(RegistryFile(key)).Elements("value").Single(value => (string)value.Attribute("name") == name).Value;
        }

        /// <summary>
        /// The tables that the resource's scripts create.
        /// </summary>
        private static IEnumerable<string> ScriptTables(string resource)
        {
            // Loads the program assembly from the test output folder only to read its resources;
            // the program itself is not run here.
            Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLUpdater.exe"));
            // The two true arguments create the resource set if it is not loaded yet and fall back
            // to parent cultures.
            ResourceSet scripts = new ResourceManager("SQLUpdater.Properties." + resource, program).GetResourceSet(CultureInfo.InvariantCulture, true, true);
            // Regex.Match returns only the first CREATE TABLE IF NOT EXISTS in each resource
            // entry, and entries without one are dropped. The result is lazy, so the regex runs
            // when callers enumerate it.
            return scripts.Cast<DictionaryEntry>().Select(entry => Regex.Match((string)entry.Value, @"CREATE TABLE IF NOT EXISTS (\w+)")).Where(match => match.Success).Select(match => match.Groups[1].Value);
        }

        private static string[] Lines(ProgramRun run)
        {
            // Checking the exit code first makes a failed query fail the test here, instead of
            // being parsed as an empty table list.
            Assert.Equal(0, run.ExitCode);
            // Sorting uses the same default OrderBy comparer as the expected arrays, so
            // Assert.Equal can compare the two arrays in order.
            return run.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(line => line).ToArray();
        }

        private static string[] PostgreSQLTables()
        {
            // -A and -t make psql print bare values with no headers or footers, so each output
            // line is one table name.
            return Lines(ProgramRun.Tool("psql", "-h localhost -U backend -d backend -Atc \"SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'\"", new Dictionary<string, string> { { "PGPASSWORD", "backend" } }));
        }

        private static string[] MySQLTables()
        {
            // -N drops the column header, leaving one table name per line.
            return Lines(ProgramRun.Tool("mysql", "-h 127.0.0.1 -u backend -pbackend -N -e \"SHOW TABLES\" backend"));
        }

        [Fact]
        public void CreatesThePostgreSQLTablesOnce()
        {
            // Resets the public schema so the program starts from an empty database. The exit code
            // of this reset is not checked.
            ProgramRun.Tool("psql", "-h localhost -U backend -d backend -c \"DROP SCHEMA public CASCADE; CREATE SCHEMA public\"", new Dictionary<string, string> { { "PGPASSWORD", "backend" } });

            Assert.Equal(0, SQLUpdater(PostgreSQL + "backend").ExitCode);
            // PostgreSQL is expected to end up with the tables from both the V1 and the V2_9
            // script sets.
            string[] expected = ScriptTables("ResourcePostgreSQL_V1").Concat(ScriptTables("ResourcePostgreSQL_V2_9")).OrderBy(table => table).ToArray();
            Assert.Equal(expected, PostgreSQLTables());

            // A second run against the now-populated schema must still exit 0 and leave exactly
            // the same tables.
            Assert.Equal(0, SQLUpdater(PostgreSQL + "backend").ExitCode);
            Assert.Equal(expected, PostgreSQLTables());
        }

        [Fact]
        public void CreatesTheMySQLTables()
        {
            // Recreates the database so it starts empty. This reset's exit code is not checked
            // either.
            ProgramRun.Tool("mysql", "-h 127.0.0.1 -u backend -pbackend -e \"DROP DATABASE backend; CREATE DATABASE backend\"");

            Assert.Equal(0, SQLUpdater(MySQL + "backend").ExitCode);
            // MySQL is expected to get only the V1 script tables.
            Assert.Equal(ScriptTables("ResourceMySQL_V1").OrderBy(table => table).ToArray(), MySQLTables());
        }

        [Fact]
        public void MovesTheInstallationToTheNewCompanyName()
        {
            // The random 8-character suffix keeps these company folders apart from other runs.
            // Some of the paths below are fixed absolute paths outside the per-test folder.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string oldCompany = "OldCorp" + id, newCompany = "NewCorp" + id, product = "Scan Suite";
            string installation = Path.Combine(folder, oldCompany, product);
            string programData = Path.Combine("/usr/share", oldCompany, product, "TempBatches");
            string startMenu = Path.Combine("/Programs", newCompany, product);
            Directory.CreateDirectory(installation);
            Directory.CreateDirectory(programData);
            Directory.CreateDirectory(startMenu);
            File.WriteAllText(Path.Combine(programData, "batch.config"), @"C:\ProgramData\" + oldCompany + @"\Scan Suite\batch");
            File.WriteAllLines(Path.Combine(startMenu, product + ".lnk"), new[] { "TargetPath=" + installation + "/scan.exe", "WorkingDirectory=" + installation, "IconLocation=scan.ico" });
            // The product key already sits under the new company name, while its value still
            // points at the old installation folder.
            RegistryKey(@"Software\" + newCompany + @"\" + product, "InstallationDirectory", installation);
            RegistryKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product, "DisplayIcon", installation + "/scan.ico", "InstallLocation", installation, "UninstallString", installation + "/uninstall.exe", "Publisher", oldCompany);
            // Service key named ExportEngine plus the product plus " 0". Its ImagePath is expected
            // to follow the moved folder.
            RegistryKey(@"SYSTEM\CurrentControlSet\Services\ExportEngine " + product + " 0", "ImagePath", installation + "/export.exe");

            try
            {
                // The product name contains a space, so it is quoted on the command line.
                Assert.Equal(0, SQLUpdater(string.Format("/oldcompany {0} /newcompany {1} /product \"{2}\"", oldCompany, newCompany, product)).ExitCode);

                string moved = Path.Combine(folder, newCompany, product);
                Assert.True(Directory.Exists(moved));
                Assert.False(Directory.Exists(Path.Combine(folder, oldCompany)));
                Assert.Equal(@"C:\ProgramData\" + newCompany + @"\Scan Suite\batch", File.ReadAllText(Path.Combine("/usr/share", newCompany, product, "TempBatches", "batch.config")));
                Assert.False(Directory.Exists(Path.Combine("/usr/share", oldCompany)));
                Assert.Contains("TargetPath=" + moved + "/scan.exe", File.ReadAllLines(Path.Combine(startMenu, product + ".lnk")));
                Assert.Equal(moved, RegistryValue(@"Software\" + newCompany + @"\" + product, "InstallationDirectory"));
                Assert.Equal(moved + "/uninstall.exe", RegistryValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product, "UninstallString"));
                Assert.Equal(newCompany, RegistryValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product, "Publisher"));
                Assert.Equal(moved + "/export.exe", RegistryValue(@"SYSTEM\CurrentControlSet\Services\ExportEngine " + product + " 0", "ImagePath"));
            }
            finally
            {
                // Removes the folders created under fixed absolute paths, whether or not the
                // assertions passed. The installation itself sits inside the per-test folder.
                foreach (string company in new[] { "/usr/share/" + oldCompany, "/usr/share/" + newCompany, "/Programs/" + newCompany })
                {
                    if (Directory.Exists(company))
                    {
                        Directory.Delete(company, true);
                    }
                }
            }
        }

        [Fact]
        public void MovesAnInstallationWithoutProgramDataOrShortcuts()
        {
            // Only the installation folder and its registry key are created; there is no program
            // data, shortcut, uninstall key or service key. The move must still succeed and update
            // the key.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string installation = Path.Combine(folder, "OldCorp" + id, "Scan Suite");
            Directory.CreateDirectory(installation);
            RegistryKey(@"Software\NewCorp" + id + @"\Scan Suite", "InstallationDirectory", installation);

            Assert.Equal(0, SQLUpdater(string.Format("/oldcompany OldCorp{0} /newcompany NewCorp{0} /product \"Scan Suite\"", id)).ExitCode);
            Assert.Equal(Path.Combine(folder, "NewCorp" + id, "Scan Suite"), RegistryValue(@"Software\NewCorp" + id + @"\Scan Suite", "InstallationDirectory"));
        }

        [Fact]
        public void SetsUpTheIISWebApplications()
        {
            // The InetStp key with an int MajorVersion must exist. FailuresEndInExitCodeOne shows
            // that without it the program asks for IIS to be installed.
            RegistryKey(@"Software\Microsoft\InetStp", "MajorVersion", 10);
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string applicationHost = Path.Combine(folder, "applicationHost.config");
            File.Copy(Path.Combine(data, "applicationHost.config"), applicationHost);
            // Set before the run so the program edits this copy rather than any other
            // applicationHost.config.
            environment["IIS_APPLICATIONHOST_CONFIG"] = applicationHost;
            foreach (string application in new[] { "CrosscapEnterpriseInterface", "CrosscapEnterpriseWebInterface" })
            {
                Directory.CreateDirectory(Path.Combine(folder, application));
                File.Copy(Path.Combine(data, application, "Web.config"), Path.Combine(folder, application, "Web.config"));
            }
            // The program receives a backslash-separated path, and the expected physicalPath
            // values below are built from the same string.
            string path = folder.Replace('/', '\\');

            Assert.Equal(0, SQLUpdater("/path \"" + path + "\" /server db.local /port 5433 /database ce /user ceuser /password secret").ExitCode);

            XElement configuration = XElement.Load(applicationHost);
            // The site's root application, with path "/", is skipped, so only the added
            // applications remain, in document order.
            XElement[] applications = configuration.Descendants("site").Single().Elements("application").Where(application => (string)application.Attribute("path") != "/").ToArray();
            Assert.Equal(new[] { "/CEI", "/CEWI" }, applications.Select(application => (string)application.Attribute("path")));
            Assert.Equal(new[] { path + @"\CrosscapEnterpriseInterface", path + @"\CrosscapEnterpriseWebInterface" }, applications.Select(application => (string)application.Element("virtualDirectory").Attribute("physicalPath")));
            Assert.All(applications, application => Assert.Equal("CrosscapEnterprise", (string)application.Attribute("applicationPool")));
            Assert.Single(configuration.Descendants("applicationPools").Elements("add"), pool => (string)pool.Attribute("name") == "CrosscapEnterprise");
            // Each added application needs its own location element for "Default Web Site/" plus
            // the application path, with anonymous authentication enabled.
            Assert.Equal(new[] { "true", "true" }, new[] { "CEI", "CEWI" }.Select(application => (string)configuration.Elements("location").Single(location => (string)location.Attribute("path") == "Default Web Site/" + application).Descendants("anonymousAuthentication").Single().Attribute("enabled")));

            XElement webConfig = XElement.Load(Path.Combine(folder, "CrosscapEnterpriseWebInterface", "Web.config"));
            Assert.Contains("Server=db.local;Port=5433;Database=ce;Uid=ceuser;Pwd=secret;", (string)webConfig.Element("connectionStrings").Element("add").Attribute("connectionString"));
            Assert.Equal("PostgreSQL", (string)webConfig.Element("appSettings").Element("add").Attribute("value"));
            // The first value element must hold a URL built from this machine's DNS host name,
            // port 8080 and /CEI/Enterprise.asmx.
            Assert.Equal(string.Format("http://{0}:8080/CEI/Enterprise.asmx", System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName), webConfig.Descendants("value").First().Value);
            // This Web.config declares the .NET configuration namespace, so its elements must be
            // looked up with qualified names.
            XNamespace ns = "http://schemas.microsoft.com/.NetConfiguration/v2.0";
            Assert.Contains("Pwd=secret;", (string)XElement.Load(Path.Combine(folder, "CrosscapEnterpriseInterface", "Web.config")).Element(ns + "connectionStrings").Element(ns + "add").Attribute("connectionString"));
        }

        [Fact]
        public void FailuresEndInExitCodeOne()
        {
            // The InetStp key does not exist yet at this point, so the run fails with the IIS
            // message.
            ProgramRun run = SQLUpdater("/path srv");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Please, install IIS on your system.", run.Output);

            // With IIS registered and a config file copied in, the remaining failure is the
            // missing folder, which the program reports as DirectoryNotFoundException.
            RegistryKey(@"Software\Microsoft\InetStp", "MajorVersion", 10);
            environment["IIS_APPLICATIONHOST_CONFIG"] = Path.Combine(folder, "applicationHost.config");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "applicationHost.config"), environment["IIS_APPLICATIONHOST_CONFIG"]);
            run = SQLUpdater("/path \"" + Path.Combine(folder, "missing").Replace('/', '\\') + "\"");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("DirectoryNotFoundException", run.Output);

            // A wrong password must give exit code 1 for both providers.
            Assert.Equal(1, SQLUpdater(PostgreSQL + "wrong").ExitCode);
            Assert.Equal(1, SQLUpdater(MySQL + "wrong").ExitCode);
        }
    }
}
