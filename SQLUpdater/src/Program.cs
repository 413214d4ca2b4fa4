/*
 * Runs installation steps chosen by command-line options and returns 0 on success or 1 on any
 * exception, which also skips every later step. Main gets its options from CommandLineOptions,
 * which splits Environment.CommandLine itself and fills a shared dictionary on the first query.
 * The steps run in a fixed order: CompanyUpdater, then table scripts over one open MySQL or
 * PostgreSQL connection, then IIS setup. Each database script is a resource string run as a single
 * command.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Text.RegularExpressions;

namespace GALVANOR.Applications.SQLUpdater
{
    using System.Data.Common;
    using System.Windows.Forms;
    using MySqlConnector;
    using Npgsql;
    using global::SQLUpdater;
    using global::SQLUpdater.Properties;

    public static class Program
    {
        /// <summary>
        /// Set once at the start of Main from the presence of /silent; it chooses whether an error
        /// goes to a message box or to the console.
        /// </summary>
        public static bool silentInstall;

        /// <summary>
        /// Runs the steps whose options are given: the company name, the database tables, then the IIS web
        /// applications. An error is shown in a message box, or on the console with /silent, and gives 1.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            silentInstall = CommandLineOptions.GetOption("silent");
            try
            {
                string oldCompany, newCompany, product;
                if (CommandLineOptions.GetOption("oldcompany", out oldCompany) && CommandLineOptions.GetOption("newcompany", out newCompany) && CommandLineOptions.GetOption("product", out product))
                {
                    CompanyUpdater.Update(oldCompany, newCompany, product);
                }

                // An option that is absent leaves its variable null, so a later step that parses
                // it, such as the port in UpdateDatabase, throws into the catch below.
                string provider, server, port, database, user, password, path;
                CommandLineOptions.GetOption("server", out server);
                CommandLineOptions.GetOption("port", out port);
                CommandLineOptions.GetOption("database", out database);
                CommandLineOptions.GetOption("user", out user);
                CommandLineOptions.GetOption("password", out password);
                if (CommandLineOptions.GetOption("provider", out provider))
                {
                    UpdateDatabase(provider, server, port, database, user, password);
                }

                if (CommandLineOptions.GetOption("path", out path))
                {
                    // IIS7Updater is tried first, and IIS6Updater is used only when it reports IIS
                    // as not installed. The calls after that run in this order on whichever
                    // updater was chosen.
                    IISUpdater updater = new IIS7Updater();
                    if (!updater.IISInstalled)
                    {
                        updater = new IIS6Updater();
                    }
                    updater.CreateWebApplications(path);
                    updater.CreateApplicationPool();
                    updater.SetAuthenticationMode(IIS6Updater.websiteCEI);
                    updater.SetAuthenticationMode(IIS6Updater.websiteCEWI);
                    updater.ConfigureWebsites(user, password, server, port, database, path, updater.CeiPort);
                    updater.RestartApplicationPool();
                }
            }
            catch (Exception e)
            {
                if (!silentInstall)
                {
                    MessageBox.Show(e.ToString());
                }
                else
                {
                    Console.Write(e.ToString());
                }
                return 1;
            }
            return 0;
        }

        private static void UpdateDatabase(string provider, string server, string port, string database, string user, string password)
        {
            // Provider names compare without regard to case, so "mysql" and "PostgreSQL" both
            // match.
            if (string.Equals(provider, "MySQL", StringComparison.OrdinalIgnoreCase))
            {
                // uint.Parse throws on a port that is missing or not a number, e.g. "33o6"; that
                // ends the run with 1.
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder { Server = server, Port = uint.Parse(port), Database = database, UserID = user, Password = password };
                using (DbConnection connection = new MySqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    RunScripts(connection, ResourceMySQL_V1.ResourceManager);
                }
            }
            else if (string.Equals(provider, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder { Host = server, Port = int.Parse(port), Database = database, Username = user, Password = password };
                using (DbConnection connection = new NpgsqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    // Both PostgreSQL script sets run on the same connection, V1 before V2_9, so
                    // the second set can rely on the tables of the first.
                    RunScripts(connection, ResourcePostgreSQL_V1.ResourceManager);
                    RunScripts(connection, ResourcePostgreSQL_V2_9.ResourceManager);
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Unknown database provider '{0}'.", provider));
            }
        }

        /// <summary>
        /// Runs the resource's MySql1 where it has one, then CreateTable1, CreateTable2, ... in number order.
        /// </summary>
        private static void RunScripts(DbConnection connection, ResourceManager scripts)
        {
            // ResourceManager.GetString returns null for a name the resource lacks, and Execute
            // skips null, so MySql1 is optional.
            Execute(connection, scripts.GetString("MySql1"));
            string script;
            // The loop stops at the first missing number. With CreateTable1 and CreateTable2
            // present and CreateTable3 absent, a CreateTable4 is never run.
            for (int number = 1; (script = scripts.GetString("CreateTable" + number)) != null; number++)
            {
                Execute(connection, script);
            }
        }

        private static void Execute(DbConnection connection, string script)
        {
            if (script != null)
            {
                // Each script runs as one command with no transaction, so an error leaves the
                // effects of earlier scripts in place.
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = script;
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    public static class CommandLineOptions
    {
        /// <summary>
        /// Null until the first query; Count and both GetOption overloads then call ParseArguments
        /// once. Keys compare case-sensitively, so /Silent does not satisfy GetOption("silent").
        /// </summary>
        private static Dictionary<string, string> _cmdOptions;

        public static int Count
        {
            get
            {
                if (CommandLineOptions._cmdOptions == null)
                {
                    CommandLineOptions.ParseArguments();
                }
                return CommandLineOptions._cmdOptions.Count;
            }
        }

        public static void ParseArguments()
        {
            string[] args = CommandLineOptions.GetCommandLineArguments();
            for (int i = 0; i < args.Length; i++)
            {
                // Removes one leading and one trailing quote that the tokenizer kept as a literal
                // character.
                if (args[i].StartsWith("\""))
                {
                    args[i] = args[i].Substring(1, args[i].Length - 1);
                }
                if (args[i].EndsWith("\""))
                {
                    args[i] = args[i].Substring(0, args[i].Length - 1);
                }
            }
            if (CommandLineOptions._cmdOptions == null)
            {
                CommandLineOptions._cmdOptions = new Dictionary<string, string>();
            }
            bool expectValue = false;
            string currentKey = string.Empty;
            // An option is an argument that starts with / or -, followed by a word character. Its
            // key is the rest of the text, so "/server" gives "server".
            Regex optionPattern = new Regex("^[/-]{1}\\w{1}.*$", RegexOptions.IgnoreCase);
            foreach (string arg in args)
            {
                // The program path, which comes first in Environment.CommandLine, is skipped
                // because no option precedes it.
                if (optionPattern.IsMatch(arg))
                {
                    expectValue = true;
                    currentKey = arg.Substring(1);
                    // An option starts with an empty value, so a flag such as /silent, or an
                    // option followed directly by another option, keeps "". A repeated key takes
                    // its last value.
                    CommandLineOptions._cmdOptions[currentKey] = string.Empty;
                }
                else if (expectValue)
                {
                    // Only the first plain argument after an option becomes its value. In "/port
                    // 3306 extra", extra is ignored.
                    CommandLineOptions._cmdOptions[currentKey] = arg;
                    expectValue = false;
                }
            }
        }

        private static string[] GetCommandLineArguments()
        {
            List<string> arguments = new List<string>();
            string commandLine = Environment.CommandLine;
            string current = string.Empty;
            bool inQuotes = false;
            for (int i = 0; i < commandLine.Length; i++)
            {
                string character = commandLine.Substring(i, 1);
                // A space outside quotes ends the current token. Runs of spaces give no empty
                // tokens, because an empty current is never added.
                if (character == " " && !inQuotes && current.Length > 0)
                {
                    arguments.Add(current);
                    current = string.Empty;
                }
                if (character == "\"")
                {
                    // A quote inside a quoted token that is followed by a space closes the quotes,
                    // and so does any quote that is the last character. For example, /path
                    // "C:\Program Files\App" yields the token C:\Program Files\App.
                    if ((inQuotes && i + 1 < commandLine.Length && commandLine.Substring(i + 1, 1) == " ") || i + 1 == commandLine.Length)
                    {
                        inQuotes = !inQuotes;
                    }
                    else if (!inQuotes && current.Length == 0)
                    {
                        // A quote that starts a token opens quoting. Any other quote, such as the
                        // middle one in a"b, is kept as a literal character.
                        inQuotes = !inQuotes;
                    }
                    else
                    {
                        current += character;
                    }
                }
                else
                {
                    if (!(character == " ") || inQuotes)
                    {
                        current += character;
                    }
                }
            }
            if (current.Length > 0)
            {
                arguments.Add(current);
            }
            return arguments.ToArray();
        }

        public static bool GetOption(string key, out string value)
        {
            if (CommandLineOptions._cmdOptions == null)
            {
                CommandLineOptions.ParseArguments();
            }
            return CommandLineOptions._cmdOptions.TryGetValue(key, out value);
        }

        /// <summary>
        /// Reports only whether the key was given; the value is ignored, so "/silent" returns true.
        /// </summary>
        public static bool GetOption(string key)
        {
            if (CommandLineOptions._cmdOptions == null)
            {
                CommandLineOptions.ParseArguments();
            }
            string value;
            return CommandLineOptions._cmdOptions.TryGetValue(key, out value);
        }
    }
}
