/*
 * Prepares the local IIS for two web applications, named by websiteCEI and websiteCEWI, and points
 * their Web.config files at a PostgreSQL database. IIS6Updater reads the IIS major version from
 * the registry, works on the IIS 6 metabase through DirectoryServices, and rewrites each
 * Web.config with XmlDocument. IIS7Updater inherits it, keeps the Web.config rewriting, and
 * replaces the site, pool and authentication steps with ServerManager calls. IISInstalled tells
 * which of the two fits the machine. On IIS 7 the applications must exist before
 * CreateApplicationPool runs, because SetApplicationPoolName throws when it finds none.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml;

namespace SQLUpdater
{
    /// <summary>
    /// The steps that Program runs on the IIS that is installed: IIS7Updater for IIS 7 and up, IIS6Updater before.
    /// </summary>
    interface IISUpdater
    {
        /// <summary>
        /// True when this implementation's IIS version range contains the installed major version;
        /// reading it throws if IIS is absent.
        /// </summary>
        bool IISInstalled { get; }

        /// <summary>
        /// Port of the site that holds the CEI application, or an empty string when the site or a
        /// parseable binding is not found.
        /// </summary>
        string CeiPort { get; }

        /// <summary>
        /// Adds the two applications under the given install folder; the IIS 6 implementation does
        /// nothing here.
        /// </summary>
        void CreateWebApplications(string path);

        /// <summary>
        /// Creates or reuses the shared application pool and moves both applications into it.
        /// </summary>
        void CreateApplicationPool();

        /// <summary>
        /// Turns on anonymous authentication for the named application; does nothing if the
        /// application is not found.
        /// </summary>
        void SetAuthenticationMode(string application);

        /// <summary>
        /// Rewrites both applications' Web.config files under path with the database settings and
        /// the service port.
        /// </summary>
        void ConfigureWebsites(string user, string password, string server, string port, string database, string path, string httpPort);

        /// <summary>
        /// Stops the shared pool if it is running, then starts it.
        /// </summary>
        void RestartApplicationPool();
    }

    class IIS6Updater : IISUpdater
    {
        /// <summary>
        /// Name of the application pool on IIS 7; the IIS 6 code writes the same text as a literal.
        /// </summary>
        public static string solution = "CrosscapEnterprise";

        /// <summary>
        /// Virtual directory names (CEI, CEWI) and the folder names below the install path that
        /// hold each application's files.
        /// </summary>
        public static string websiteCEI = "CEI";
        public static string websiteCEWI = "CEWI";
        public static string websiteCEIPath = "CrosscapEnterpriseInterface";
        public static string websiteCEWIPath = "CrosscapEnterpriseWebInterface";

        /// <summary>
        /// Major version read from the InetStp registry key; throws ApplicationException when the
        /// key is missing, so IISInstalled throws rather than returning false when IIS is not
        /// there.
        /// </summary>
        protected static int IISVersion
        {
            get
            {
                Microsoft.Win32.RegistryKey iis = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp", false);
                try
                {
                    if (iis == null)
                    {
                        throw new System.ApplicationException("Please, install IIS on your system.");
                    }
                    return (int)iis.GetValue("MajorVersion");
                }
                finally
                {
                    // The key is closed on both the return and the throw path.
                    if (iis != null)
                    {
                        iis.Close();
                    }
                }
            }
        }
    
        public virtual bool IISInstalled
        {
            get
            {
                // Version 6 or lower selects this class; IIS7Updater covers 7 and up, so exactly
                // one of the two reports true.
                return IISVersion <= 6;
            }
        }

        public virtual void CreateWebApplications(string path)
        {
        }

        public virtual string CeiPort
        {
            get
            {
                // With the default server flag, the lookup returns the web server entry that
                // contains the CEI virtual directory, so its bindings are read.
                System.DirectoryServices.DirectoryEntry entry = IIS6Updater.GetWebApplication(websiteCEI);
                if (entry != null)
                {
                    foreach (object value in entry.Properties["Serverbindings"])
                    {
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@".*:(?<Port>\d*):.*");
                        if (regEx.IsMatch((string)value))
                        {
                            return regEx.Match((string)value).Groups["Port"].Value;
                        }
                    }
                }
                return string.Empty;
            }
        }
        public virtual void SetAuthenticationMode(string application)
        {
            
            try
            {
                // Passing false returns the virtual directory itself, whose authentication
                // settings are edited.
                System.DirectoryServices.DirectoryEntry entry = IIS6Updater.GetWebApplication(application, false);
                if (entry != null)
                {
                    // Clears the anonymous account and its password and enables anonymous access,
                    // then commits once. Any exception ends the method with the metabase unchanged
                    // or partly changed, and the caller is not told.
                    entry.Properties["AnonymousUserName"][0] = "";
                    entry.Properties["AnonymousUserPass"].Clear();
                    entry.Properties["AuthAnonymous"][0] = true;
                    entry.CommitChanges();
                }


            }
            catch (Exception e) {

            }
        }

        /// <summary>
        /// With path C:\App, the files edited are C:\App\CrosscapEnterpriseWebInterface\Web.config
        /// and C:\App\CrosscapEnterpriseInterface\Web.config, and C:\App\Temp is created.
        /// CreateDirectory does nothing if the folder exists.
        /// </summary>
        public virtual void ConfigureWebsites(string user, string password, string server, string port, string database, string path, string httpPort)
        {
            string cewiWebConfig = string.Format(@"{0}\{1}\Web.config", path, IIS6Updater.websiteCEWIPath);
            string ceiWebConfig = string.Format(@"{0}\{1}\Web.config", path, IIS6Updater.websiteCEIPath);
            string temp = path + @"\Temp";
            Directory.CreateDirectory(temp);
            // The web interface file gets every section (allValues true) and is treated as
            // unqualified. The interface file gets only the shared sections and uses the .NET
            // configuration namespace.
            ConfigureWebConfig(user, password, server, port, database, cewiWebConfig, temp, httpPort, true, false);
            ConfigureWebConfig(user, password, server, port, database, ceiWebConfig, temp, httpPort, false, true);
        }

        #region Private Methods

        /// <summary>
        /// Loads the file, edits it in memory and overwrites it in place. SetNamespace must run
        /// first because every later XPath query uses the ns prefix it binds. Each Set method
        /// expects its target section to exist; SelectSingleNode returns null otherwise and the
        /// method fails before Save, so the file on disk is left untouched.
        /// </summary>
        private void ConfigureWebConfig(string user, string password, string server, string port, string database, string webConfig, string tempDir, string httpPort, bool allValues, bool useNamespace)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(webConfig);

            XmlNamespaceManager ns;
            string namespaceUri;
            SetNamespace(useNamespace, xDoc, out ns, out namespaceUri);
            SetSessionState(xDoc, ns, namespaceUri);
            SetConnectionStrings(xDoc, ns, namespaceUri, server, port, database, user, password);
            SetAppSettings(xDoc, ns, namespaceUri, tempDir);
            SetRuntimeSettings(xDoc, ns, namespaceUri);

            if (allValues)
            {
                SetProfileProvider(xDoc, ns, namespaceUri);
                SetMemberShipProvider(xDoc, ns, namespaceUri);
                SetRoleProvider(xDoc, ns, namespaceUri);
                SetEnterpriseUri(xDoc, ns, namespaceUri,httpPort);
            }

            xDoc.Normalize();
            xDoc.Save(webConfig);

        }

        /// <summary>
        /// Replaces all binding redirects with four fixed ones. ns1 is bound to the assembly
        /// binding namespace on the same manager, because assemblyBinding lives in that namespace
        /// even inside a qualified configuration file. The parameter is reassigned here only, so
        /// the caller's namespaceUri is not affected.
        /// </summary>
        private static void SetRuntimeSettings(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri)
        {
            namespaceUri = "urn:schemas-microsoft-com:asm.v1";
            ns.AddNamespace("ns1", namespaceUri);
            XmlNode nodeAssemblyBinding = doc.SelectSingleNode("/ns:configuration/ns:runtime/ns1:assemblyBinding", ns);
            // RemoveAll drops the old children and attributes, so repeated runs do not stack
            // duplicate entries.
            nodeAssemblyBinding.RemoveAll();

            XmlNode dependentAssembly;
            dependentAssembly = doc.CreateNode(XmlNodeType.Element, "dependentAssembly", namespaceUri);
            dependentAssembly.AppendChild(GetAssemblyIdentity(doc, namespaceUri, "System.Data.SQLite", "DB937BC2D44FF139", "neutral"));
            dependentAssembly.AppendChild(GetBindingRedirect(doc, namespaceUri, "0.0.0.0-1.0.112.1", "1.0.112.1"));
            nodeAssemblyBinding.AppendChild(dependentAssembly);

            dependentAssembly = doc.CreateNode(XmlNodeType.Element, "dependentAssembly", namespaceUri);
            dependentAssembly.AppendChild(GetAssemblyIdentity(doc, namespaceUri, "PostSharp", "B13FD38B8F9C99D7", "neutral"));
            dependentAssembly.AppendChild(GetBindingRedirect(doc, namespaceUri, "0.0.0.0-6.6.15.0", "6.6.15.0"));
            nodeAssemblyBinding.AppendChild(dependentAssembly);

            dependentAssembly = doc.CreateNode(XmlNodeType.Element, "dependentAssembly", namespaceUri);
            dependentAssembly.AppendChild(GetAssemblyIdentity(doc, namespaceUri, "Atalasoft.Shared", "2B02B46F7326F73B", "neutral"));
            dependentAssembly.AppendChild(GetBindingRedirect(doc, namespaceUri, "0.0.0.0-10.6.1.5402", "10.6.1.5402"));
            nodeAssemblyBinding.AppendChild(dependentAssembly);
            dependentAssembly = doc.CreateNode(XmlNodeType.Element, "dependentAssembly", namespaceUri);
            dependentAssembly.AppendChild(GetAssemblyIdentity(doc, namespaceUri, "Atalasoft.dotImage", "2B02B46F7326F73B", "neutral"));
            dependentAssembly.AppendChild(GetBindingRedirect(doc, namespaceUri, "0.0.0.0-10.6.1.5402", "10.6.1.5402"));
            nodeAssemblyBinding.AppendChild(dependentAssembly);
        }

        /// <summary>
        /// Builds an assemblyIdentity element in the binding namespace with name, token and culture
        /// attributes; the caller attaches it.
        /// </summary>
        private static XmlNode GetAssemblyIdentity(XmlDocument doc, string namespaceUri, string name, string publicKeyToken, string culture)
        {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, "assemblyIdentity", namespaceUri);
            AddAttribute(doc, node, "name", name);
            AddAttribute(doc, node, "publicKeyToken", publicKeyToken);
            AddAttribute(doc, node, "culture", culture);
            return node;
        }

        /// <summary>
        /// Builds a bindingRedirect element mapping the oldVersion range to newVersion.
        /// </summary>
        private static XmlNode GetBindingRedirect(XmlDocument doc, string namespaceUri, string oldVersion, string newVersion)
        {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, "bindingRedirect", namespaceUri);
            AddAttribute(doc, node, "oldVersion", oldVersion);
            AddAttribute(doc, node, "newVersion", newVersion);
            return node;
        }

        /// <summary>
        /// Rewrites the first setting value under the web interface's settings section so it points
        /// at the CEI service on this host. The scheme already in that value chooses the branch: a
        /// value containing https, in any letter case, keeps https and port 443; any other value
        /// gets http and httpPort.
        /// </summary>
        private static void SetEnterpriseUri(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri, string httpPort)
        {
            XmlNode node = doc.SelectSingleNode("/ns:configuration/ns:applicationSettings/ns:CrosscapEnterpriseWebInterface.Properties.Settings/ns:setting/ns:value", ns);
            string uri;
            if (node.InnerText.ToLower().Contains("https://"))
            {
                // The fully qualified host name comes from DNS. For host web01 and httpPort 8080,
                // the http branch gives web01:8080 followed by /CEI/Enterprise.asmx.
                uri = string.Format("https://{0}:{1}/{2}/Enterprise.asmx", System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName, 443, IIS6Updater.websiteCEI);
            }
            else
            {
                uri = string.Format("http://{0}:{1}/{2}/Enterprise.asmx", System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName, httpPort, IIS6Updater.websiteCEI);
            }
            node.InnerText = uri;

            node = doc.SelectSingleNode("/ns:configuration/ns:applicationSettings/ns:CrosscapEnterpriseWebInterface.Properties.Settings", ns);
            // Adds the uploader setting, set to False, only when the section holds exactly one
            // child node. A second run therefore does not add it again, but any extra child,
            // including an XML comment, also stops it.
            if (node.ChildNodes.Count == 1)
            {
                XmlNode setting = doc.CreateNode(XmlNodeType.Element, "setting", namespaceUri);
                AddAttribute(doc, setting, "name", "CrosscapEnterpriseWebInterface_CEI_UploaderVisible");
                AddAttribute(doc, setting, "serializeAs", "String");
                XmlNode value = doc.CreateNode(XmlNodeType.Element, "value", namespaceUri);
                value.InnerText = "False";
                setting.AppendChild(value);
                node.AppendChild(setting);
            }
        }

        /// <summary>
        /// Resets the profile element to a single PostgreSQL provider and a fixed list of 21 string
        /// properties, removing whatever attributes, providers and properties were there before.
        /// </summary>
        private static void SetProfileProvider(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri)
        {
            XmlNode node = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:profile", ns);
            node.Attributes.RemoveAll();
            AddAttribute(doc, node, "defaultProvider", "PgProfileProvider");
            AddAttribute(doc, node, "automaticSaveEnabled", "true");

            XmlNode nodeProviders = doc.SelectSingleNode("/ns:configuration//ns:system.web/ns:profile/ns:providers", ns);
            nodeProviders.RemoveAll();
            // The clear element comes first so providers inherited from higher configuration
            // levels are dropped before the single add.
            nodeProviders.AppendChild(doc.CreateNode(XmlNodeType.Element, "clear", namespaceUri));
            XmlNode nodeProviderPGProfile = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            nodeProviders.AppendChild(nodeProviderPGProfile);
            AddAttribute(doc, nodeProviderPGProfile, "name", "PgProfileProvider");
            AddAttribute(doc, nodeProviderPGProfile, "type", "NauckIT.PostgreSQLProvider.PgProfileProvider");
            AddAttribute(doc, nodeProviderPGProfile, "applicationName", "CrosscapEnterprise");
            AddAttribute(doc, nodeProviderPGProfile, "description", "");
            AddAttribute(doc, nodeProviderPGProfile, "connectionStringName", "PostgreSQLDatabaseConnection");
            AddAttribute(doc, nodeProviderPGProfile, "writeExceptionsToEventLog", "True");
            AddAttribute(doc, nodeProviderPGProfile, "autogenerateschema", "True");

            // Properties are rebuilt from scratch, so a property added to the file by hand is lost
            // on the next run.
            XmlNode nodeProperties = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:profile/ns:properties", ns);
            nodeProperties.RemoveAll();
            AddProperty(doc, nodeProperties, "PreferredCulture", "de-DE", namespaceUri);
            AddProperty(doc, nodeProperties, "SearchStatus", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "SearchTemplate", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "SearchBatchname", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "SearchOlderThan", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "SearchYoungerThan", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "SortExpressionClientStates", "ClientID", namespaceUri);
            AddProperty(doc, nodeProperties, "SortDirectionClientStates", "Ascending", namespaceUri);
            AddProperty(doc, nodeProperties, "TemplateName", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "BatchName", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "UserName", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "Workstation", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "From", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "To", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "TemplateNameBatchLog", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "MessageTypeBatchLog", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "FilterName", "Active", namespaceUri);
            AddProperty(doc, nodeProperties, "UploaderSearchStatus", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "UploaderSearchBatchname", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "UploaderSearchOlderThan", string.Empty, namespaceUri);
            AddProperty(doc, nodeProperties, "UploaderSearchYoungerThan", string.Empty, namespaceUri);
        }

        /// <summary>
        /// Appends one add element of type System.String with anonymous access allowed.
        /// defaultValue is written only for a non-empty value, so an empty string or null leaves
        /// the property without a default.
        /// </summary>
        private static void AddProperty(XmlDocument doc, XmlNode propList, string name, string value, string namespaceUri)
        {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            AddAttribute(doc, node, "name", name);
            AddAttribute(doc, node, "type", "System.String");
            AddAttribute(doc, node, "allowAnonymous", "true");
            if (!string.IsNullOrEmpty(value))
            {
                AddAttribute(doc, node, "defaultValue", value);
            }
            propList.AppendChild(node);
        }

        /// <summary>
        /// Replaces the membership element's attributes and providers with one PostgreSQL
        /// membership provider. Every attribute value is fixed here, so changes made to the file by
        /// hand are overwritten.
        /// </summary>
        private static void SetMemberShipProvider(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri)
        {
            XmlNode node = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:membership", ns);
            node.Attributes.RemoveAll();
            AddAttribute(doc, node, "defaultProvider", "PgMembershipProvider");

            XmlNode nodeProviders = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:membership/ns:providers", ns);
            nodeProviders.RemoveAll();
            nodeProviders.AppendChild(doc.CreateNode(XmlNodeType.Element, "clear", namespaceUri));
            XmlNode nodeProvider = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            nodeProviders.AppendChild(nodeProvider);
            AddAttribute(doc, nodeProvider, "applicationName", "CrosscapEnterprise");
            AddAttribute(doc, nodeProvider, "description", "Postgres Connector for Crosscap Enterprise");
            AddAttribute(doc, nodeProvider, "connectionStringName", "PostgreSQLDatabaseConnection");
            AddAttribute(doc, nodeProvider, "writeExceptionsToEventLog", "True");
            AddAttribute(doc, nodeProvider, "autogenerateschema", "True");
            AddAttribute(doc, nodeProvider, "enablePasswordRetrieval", "False");
            AddAttribute(doc, nodeProvider, "enablePasswordReset", "True");
            AddAttribute(doc, nodeProvider, "requiresQuestionAndAnswer", "True");
            AddAttribute(doc, nodeProvider, "requiresUniqueEmail", "False");
            AddAttribute(doc, nodeProvider, "passwordFormat", "Hashed");
            AddAttribute(doc, nodeProvider, "maxInvalidPasswordAttempts", "5");
            AddAttribute(doc, nodeProvider, "minRequiredPasswordLength", "7");
            AddAttribute(doc, nodeProvider, "minRequiredNonalphanumericCharacters", "0");
            AddAttribute(doc, nodeProvider, "passwordAttemptWindow", "30");
            AddAttribute(doc, nodeProvider, "passwordStrengthRegularExpression", "");
            AddAttribute(doc, nodeProvider, "name", "PgMembershipProvider");
            AddAttribute(doc, nodeProvider, "type", "NauckIT.PostgreSQLProvider.PgMembershipProvider");
        }

        /// <summary>
        /// Enables the role manager with one PostgreSQL role provider, replacing the existing
        /// attributes and providers.
        /// </summary>
        private static void SetRoleProvider(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri)
        {
            XmlNode node = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:roleManager", ns);
            node.Attributes.RemoveAll();
            AddAttribute(doc, node, "defaultProvider", "PgRoleProvider");
            AddAttribute(doc, node, "enabled", "true");

            XmlNode nodeProviders = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:roleManager/ns:providers", ns);
            nodeProviders.RemoveAll();
            nodeProviders.AppendChild(doc.CreateNode(XmlNodeType.Element, "clear", namespaceUri));
            XmlNode nodeProvider = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            nodeProviders.AppendChild(nodeProvider);
            AddAttribute(doc, nodeProvider, "applicationName", "CrosscapEnterprise");
            AddAttribute(doc, nodeProvider, "description", "Postgres Connector for Crosscap Enterprise");
            AddAttribute(doc, nodeProvider, "connectionStringName", "PostgreSQLDatabaseConnection");
            AddAttribute(doc, nodeProvider, "writeExceptionsToEventLog", "False");
            AddAttribute(doc, nodeProvider, "autogenerateschema", "False");
            AddAttribute(doc, nodeProvider, "name", "PgRoleProvider");
            AddAttribute(doc, nodeProvider, "type", "NauckIT.PostgreSQLProvider.PgRoleProvider");
        }

        /// <summary>
        /// Edits existing appSettings entries in place and adds none: a missing key stays missing.
        /// Keys are compared case-sensitively.
        /// </summary>
        private static void SetAppSettings(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri, string tempDir)
        {
            XmlNode node = doc.SelectSingleNode("/ns:configuration/ns:appSettings", ns);
            foreach (XmlNode config in node.ChildNodes)
            {
                // A child without a key attribute, such as an XML comment, is passed over.
                if (config.Attributes?["key"]?.Value == "Provider")
                {
                    config.Attributes["value"].Value = "PostgreSQL";
                }
                else if (config.Attributes?["key"]?.Value == "ChartImageHandler")
                {
                    // With tempDir C:\App\Temp, the value becomes
                    // storage=file;timeout=20;dir=C:\App\Temp\; with the trailing backslash
                    // marking the folder.
                    config.Attributes["value"].Value = string.Format(@"storage=file;timeout=20;dir=" + tempDir + @"\;");
                }
            }
        }

        /// <summary>
        /// Replaces every connection string with one entry named PostgreSQLDatabaseConnection, the
        /// name the session, profile, membership and role providers refer to.
        /// </summary>
        private static void SetConnectionStrings(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri, string server, string port, string database, string user, string password)
        {
            XmlNode nodeConnectionStrings = doc.SelectSingleNode("/ns:configuration/ns:connectionStrings", ns);
            nodeConnectionStrings.RemoveAll();
            nodeConnectionStrings.AppendChild(doc.CreateNode(XmlNodeType.Element, "clear", namespaceUri));
            XmlNode nodeConnectionString = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            nodeConnectionStrings.AppendChild(nodeConnectionString);
            AddAttribute(doc, nodeConnectionString, "name", "PostgreSQLDatabaseConnection");
            // For server db, port 5432, database app, user u and password p this gives
            // Server=db;Port=5432;Database=app;Uid=u;Pwd=p;Timeout=120. The values are joined as
            // given, with no escaping.
            string connectionString = "Server=" + server + ";Port=" + port + ";Database=" + database + ";Uid=" + user + ";Pwd=" + password + ";Timeout=120";
            AddAttribute(doc, nodeConnectionString, "connectionString", connectionString);
            AddAttribute(doc, nodeConnectionString, "providerName", "Npgsql.Npgsql.NpgsqlConnection");
        }

        /// <summary>
        /// Points session state at a custom PostgreSQL store. The element is emptied if present, or
        /// created under system.web if absent, so the attributes and providers added below never
        /// duplicate earlier ones.
        /// </summary>
        private static void SetSessionState(XmlDocument doc, XmlNamespaceManager ns, string namespaceUri)
        {
            XmlNode nodeSessionState = doc.SelectSingleNode("/ns:configuration/ns:system.web/ns:sessionState", ns);
            if (nodeSessionState != null)
            {
                nodeSessionState.RemoveAll();
            }
            else
            {
                XmlNode nodeWeb = doc.SelectSingleNode("/ns:configuration/ns:system.web", ns);
                nodeSessionState = doc.CreateNode(XmlNodeType.Element, "sessionState", namespaceUri);
                nodeWeb.AppendChild(nodeSessionState);
            }
            AddAttribute(doc, nodeSessionState, "mode", "Custom");
            AddAttribute(doc, nodeSessionState, "customProvider", "PgSessionStateStoreProvider");

            XmlNode nodeProviders = doc.CreateNode(XmlNodeType.Element, "providers", namespaceUri);
            nodeSessionState.AppendChild(nodeProviders);

            nodeProviders.AppendChild(doc.CreateNode(XmlNodeType.Element, "clear", namespaceUri));
            XmlNode nodeProvider = doc.CreateNode(XmlNodeType.Element, "add", namespaceUri);
            nodeProviders.AppendChild(nodeProvider);
            // namespaceUri is empty only for the web interface file, so that file gets the
            // enterprise application name and the namespaced interface file gets the service name.
            AddAttribute(doc, nodeProvider, "applicationName", string.IsNullOrEmpty(namespaceUri) ? "CrosscapEnterprise" : "CrosscapEnterpriseService");
            AddAttribute(doc, nodeProvider, "name", "PgSessionStateStoreProvider");
            AddAttribute(doc, nodeProvider, "type", "NauckIT.PostgreSQLProvider.PgSessionStateStoreProvider");
            AddAttribute(doc, nodeProvider, "enableExpiredSessionAutoDeletion", "true");
            AddAttribute(doc, nodeProvider, "expiredSessionAutoDeletionInterval", "60000");
            AddAttribute(doc, nodeProvider, "enableSessionExpireCallback", "false");
            AddAttribute(doc, nodeProvider, "connectionStringName", "PostgreSQLDatabaseConnection");
        }

        /// <summary>
        /// Always binds the prefix ns, so one set of XPath expressions serves both files. The
        /// qualified file maps it to the .NET configuration namespace. The other maps it to an
        /// empty URI, which matches elements that have no namespace. The same URI is returned for
        /// creating new elements, so they join the namespace of their new parent.
        /// </summary>
        private static void SetNamespace(bool useNamespace, XmlDocument doc, out XmlNamespaceManager ns, out string namespaceUri)
        {
            ns = new XmlNamespaceManager(doc.NameTable);
            namespaceUri = string.Empty;

            if (useNamespace == true)
            {
                namespaceUri = "http://schemas.microsoft.com/.NetConfiguration/v2.0";
                ns.AddNamespace("ns", namespaceUri);
            }
            else
                ns.AddNamespace("ns", namespaceUri);
        }

        /// <summary>
        /// Creates an attribute with no namespace and appends it to the node.
        /// </summary>
        private static void AddAttribute(XmlDocument doc, XmlNode parentNode, string name, string value)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            parentNode.Attributes.Append(attribute);
        }

        #endregion

        #region IIS 6

        private static System.DirectoryServices.DirectoryEntry GetWebApplication(string name, bool server = true)
        {
            try
            {
                System.DirectoryServices.DirectoryEntry site = new System.DirectoryServices.DirectoryEntry("IIS://localhost/W3SVC");
                IEnumerator enumChilds = site.Children.GetEnumerator();
                System.DirectoryServices.DirectoryEntry childEntry = null;
                while (enumChilds.MoveNext())
                {
                    childEntry = (System.DirectoryServices.DirectoryEntry)enumChilds.Current;
                    if (childEntry.SchemaClassName == "IIsWebServer")
                    {
                        foreach (System.DirectoryServices.DirectoryEntry webEntry in childEntry.Children)
                        {
                            if ((webEntry.SchemaClassName == "IIsWebVirtualDir") && (webEntry.Name == "ROOT"))
                            {
                                foreach (System.DirectoryServices.DirectoryEntry virtualDir in webEntry.Children)
                                {
                                    if ((virtualDir.SchemaClassName == "IIsWebVirtualDir") && (virtualDir.Name == name))
                                    {
                                        return (server) ? childEntry : virtualDir;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {

                if (!GALVANOR.Applications.SQLUpdater.Program.silentInstall)
                {
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                }
                else
                {
                    Console.Write(e.ToString());
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// IIS7Updater does not override this, so on every IIS version the pool is restarted
        /// through this metabase path on the local machine name. Any exception is swallowed, and a
        /// pool that is missing or cannot be started raises no error.
        /// </summary>
        public virtual void RestartApplicationPool()
        {
            const int appPoolStateStarted = 2;
            string appPoolName = "CrosscapEnterprise";
            string path = "IIS://" + Environment.MachineName + "/W3SVC/AppPools/" + appPoolName;

            try
            {
                System.DirectoryServices.DirectoryEntry appPool = new System.DirectoryServices.DirectoryEntry(path);
                // A running pool is stopped first so that Start actually restarts it; a pool in
                // any other state is just started.
                if ((int)appPool.InvokeGet("AppPoolState") == appPoolStateStarted)
                {
                    appPool.Invoke("Stop", null);
                }
                appPool.Invoke("Start", null);
            }
            catch (Exception exc) { }
        }

        /// <summary>
        /// Unlike the IIS 7 path, an existing pool has its runtime version and Classic pipeline
        /// mode set again on every run. Both virtual directories must already exist, since
        /// AssignVDirToAppPool throws otherwise.
        /// </summary>
        public virtual void CreateApplicationPool()
        {
            string appPoolName = "CrosscapEnterprise";

            System.DirectoryServices.DirectoryEntry root = new System.DirectoryServices.DirectoryEntry(string.Format("IIS://localhost/W3SVC/AppPools"));
            // Children.Add fails if a pool with this name already exists, so a pool left by an
            // earlier run is looked up first and set up again.
            System.DirectoryServices.DirectoryEntry appPool = null;
            foreach (System.DirectoryServices.DirectoryEntry pool in root.Children)
            {
                if (pool.Name == appPoolName)
                {
                    appPool = pool;
                }
            }
            if (appPool == null)
            {
                appPool = root.Children.Add(appPoolName, "IIsApplicationPool");
            }
            // Settings are committed before the directories are assigned, so the pool exists in
            // the metabase when AppCreate3 names it.
            appPool.Properties["managedRuntimeVersion"].Value = "v4.0";
            appPool.InvokeSet("ManagedPipelineMode", (int)ManagedPipelineMode.Classic);
            appPool.CommitChanges();
            AssignVDirToAppPool(websiteCEI, appPoolName);
            AssignVDirToAppPool(websiteCEWI, appPoolName);
        }

        /// <summary>
        /// Makes the named virtual directory an application in the given pool and commits. It
        /// returns true on success and throws on any other outcome, including a missing directory,
        /// so it never returns false.
        /// </summary>
        protected static bool AssignVDirToAppPool(string name, string appPoolName)
        {
            System.DirectoryServices.DirectoryEntry vDir = GetWebApplication(name, false);

            if (vDir != null && vDir.SchemaClassName.EndsWith("VirtualDir"))
            {
                object[] paramArray = new object[] { 0, appPoolName, true };
                vDir.Invoke("AppCreate3", paramArray);
                vDir.Properties["AppIsolated"][0] = "2";
                vDir.CommitChanges();

                vDir = null;
                return true;
            }
            else
            {
                throw new System.Exception(" Failed in AssignVDirToAppPool; only virtual directories can be assigned to application pools");
            }

        }
    }
    /// <summary>
    /// IIS 7 and later: creates applications, the pool and anonymous authentication through
    /// ServerManager, and reuses the base class's Web.config editing and pool restart.
    /// </summary>
    class IIS7Updater : IIS6Updater
    {
        public override bool IISInstalled
        {
            get
            {
                return IISVersion >= 7;
            }
        }

        /// <summary>
        /// Same port parsing as the IIS 6 version, applied to the bindings of the site that holds
        /// the CEI application.
        /// </summary>
        public override string CeiPort
        {
            get
            {
                Site site = GetWebSite(websiteCEI);
                if (site != null)
                {
                    foreach (Microsoft.Web.Administration.Binding value in site.Bindings)
                    {
                        System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@".*:(?<Port>\d*):.*");
                        if (regEx.IsMatch(value.BindingInformation))
                        {
                            return regEx.Match(value.BindingInformation).Groups["Port"].Value;
                        }
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Needs at least one site and adds missing applications to the first site in the
        /// collection. An application found in any site counts as present, so a second run adds
        /// nothing. The physical path is the install path plus the application's folder. Changes
        /// are committed only when something was added.
        /// </summary>
        public override void CreateWebApplications(string path)
        {
            using (ServerManager manager = new ServerManager())
            {
                bool changed = false;
                if (manager.Sites.Count == 0)
                {
                    throw new ApplicationException("The setup needs a default site for installation.");
                }
                if (GetWebSite(websiteCEI) == null)
                {
                    manager.Sites[0].Applications.Add("/" + websiteCEI, string.Format(@"{0}\{1}", path, websiteCEIPath));
                    changed = true;
                }
                if (GetWebSite(websiteCEWI) == null)
                {
                    manager.Sites[0].Applications.Add("/" + websiteCEWI, string.Format(@"{0}\{1}", path, websiteCEWIPath));
                    changed = true;
                }
                if (changed)
                {
                    manager.CommitChanges();
                }
            }
        }

        public override void SetAuthenticationMode(string application)
        {

            using (ServerManager manager = new ServerManager())
            {
                
                // The lookup opens its own ServerManager; only the site's name is used from it, to
                // build the location path, such as Main/CEI for a site called Main.
                Site site = GetWebSite(application);

                if (site != null)
                {
                    // The section is edited in applicationHost.config for that location, not in
                    // the application's Web.config. It enables anonymous access with the IUSR
                    // account and sets its password field.
                    Configuration appConfig = manager.GetApplicationHostConfiguration();
                    ConfigurationSection security =
                        appConfig.GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name + "/" + application);
                    security["enabled"] = true;
                    security["userName"] = "IUSR";
                    security["password"] = "<anonymous-user-password>";
                    manager.CommitChanges();
                }
                
            }
        }

        public override void ConfigureWebsites(string user, string password, string server, string port, string database, string path, string httpPort)
        {
            base.ConfigureWebsites(user, password, server, port, database, path, httpPort);
        }
        #region Private Methods

        /// <summary>
        /// Returns the first site, across all sites, that has an application at /name, or null when
        /// none matches or when reading fails. The error is shown or written to the console just as
        /// in GetWebApplication. The site comes from a ServerManager that is disposed on return, so
        /// callers use it only for simple values such as the name and bindings.
        /// </summary>
        private static Site GetWebSite(string name)
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                {

                    foreach (Site siteEntry in manager.Sites)
                    {
                        foreach (Microsoft.Web.Administration.Application app in siteEntry.Applications)
                        {
                            if (app.Path == @"/" + name)
                            {
                                return siteEntry;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!GALVANOR.Applications.SQLUpdater.Program.silentInstall)
                {
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                }
                else
                {
                    Console.Write(e.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Moves every application at /name, in any site, into the given pool and commits after
        /// each match. Throws when no application matches, so CreateWebApplications must have run
        /// first.
        /// </summary>
        private static void SetApplicationPoolName(string name, string applicationPool)
        {
            using (ServerManager manager = new ServerManager())
            {
                bool changed = false;
                foreach (Site siteEntry in manager.Sites)
                {
                    foreach (Microsoft.Web.Administration.Application app in siteEntry.Applications)
                    {
                        if (app.Path == @"/" + name)
                        {
                            app.ApplicationPoolName = applicationPool;
                            manager.CommitChanges();
                            changed = true;
                        }
                    }
                }

                if (!changed)
                {
                    throw new ApplicationException(string.Format("Cannot update ApplicationPool '{0}' for Application '{1}'.", applicationPool, name));
                }
            }

        }

        #endregion

        /// <summary>
        /// Creates the pool only when none of that name exists; an existing pool keeps its current
        /// settings. A new pool uses runtime v4.0, the Integrated pipeline and 32-bit mode on
        /// 64-bit Windows. The pool is committed before both applications are moved into it in a
        /// separate ServerManager.
        /// </summary>
        public override void CreateApplicationPool()
        {
            string appPoolName = IIS6Updater.solution;
            using (ServerManager manager = new ServerManager())
            {
                bool found = false;
                foreach (ApplicationPool pool in manager.ApplicationPools)
                {
                    if (pool.Name == appPoolName)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    ApplicationPool appPool = manager.ApplicationPools.Add(appPoolName);
                    appPool.ManagedRuntimeVersion = "v4.0";
                    appPool.Enable32BitAppOnWin64 = true;
                    appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                    manager.CommitChanges();
                }
            }
            SetApplicationPoolName(websiteCEI, appPoolName);

            SetApplicationPoolName(websiteCEWI, appPoolName);
        }
    }
}
