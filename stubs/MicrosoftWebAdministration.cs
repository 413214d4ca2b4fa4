// Stand-in for Microsoft.Web.Administration, IIS's configuration API, which is not served here; IIS is a host
// program and is not rebuilt. It keeps IIS's configuration in one file in applicationHost.config's own format
// (sites with their applications, virtual directories and bindings, application pools and location sections), at
// the path that the environment variable IIS_APPLICATIONHOST_CONFIG names. It holds only the members that
// SQLUpdater calls. CommitChanges writes the file; nothing else does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XmlDocument document = new XmlDocument();

        public ServerManager()
        {
            path = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("IIS_APPLICATIONHOST_CONFIG names no applicationHost.config.");
            }
            document.Load(path);
        }

        public IList<Site> Sites
        {
            get
            {
                // Each read builds a new List<Site>, so adding to it or removing from it changes
                // nothing in the file, unlike the library, whose Sites is a live SiteCollection.
                return new ElementCollection<Site>(Section("system.applicationHost/sites", document.DocumentElement), "site", site => new Site(site)).ToList();
            }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get
            {
                return new ApplicationPoolCollection(Section("system.applicationHost/applicationPools", document.DocumentElement));
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document.DocumentElement);
        }

        public void CommitChanges()
        {
            document.Save(path);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The element at the slash-separated path below parent, made where it is missing.
        /// </summary>
        internal static XmlElement Section(string sectionPath, XmlElement parent)
        {
            foreach (string name in sectionPath.Split('/'))
            {
                XmlElement child = parent[name];
                if (child == null)
                {
                    child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
                }
                parent = child;
            }
            return parent;
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XmlElement element)
            : base(element)
        {
        }

        public string Name
        {
            get { return Element.GetAttribute("name"); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public ElementCollection<Binding> Bindings
        {
            get { return new ElementCollection<Binding>(ServerManager.Section("bindings", Element), "binding", binding => new Binding(binding)); }
        }
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XmlElement element)
            : base(element)
        {
        }

        public string BindingInformation
        {
            get { return Element.GetAttribute("bindingInformation"); }
        }
    }

    /// <summary>
    /// The child elements of one name below a parent element, each seen as a T.
    /// </summary>
    public class ElementCollection<T> : IEnumerable<T>
    {
        private readonly string name;
        private readonly Func<XmlElement, T> view;

        internal ElementCollection(XmlElement parent, string name, Func<XmlElement, T> view)
        {
            Parent = parent;
            this.name = name;
            this.view = view;
        }

        internal XmlElement Parent { get; private set; }

        public IEnumerator<T> GetEnumerator()
        {
            return Parent.ChildNodes.OfType<XmlElement>().Where(element => element.Name == name).Select(view).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ApplicationCollection : ElementCollection<Application>
    {
        internal ApplicationCollection(XmlElement site)
            : base(site, "application", element => new Application(element))
        {
        }

        /// <summary>
        /// Adds an application whose root virtual directory points at physicalPath.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            // There is no duplicate check here: a second application with the same path becomes
            // one more element, where the library refuses a duplicate collection entry.
            XmlElement application = Parent.OwnerDocument.CreateElement("application");
            application.SetAttribute("path", path);
            XmlElement virtualDirectory = Parent.OwnerDocument.CreateElement("virtualDirectory");
            virtualDirectory.SetAttribute("path", "/");
            virtualDirectory.SetAttribute("physicalPath", physicalPath);
            application.AppendChild(virtualDirectory);
            Parent.InsertBefore(application, Parent["bindings"]);
            return new Application(application);
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XmlElement element)
            : base(element)
        {
        }

        public string Path
        {
            get { return Element.GetAttribute("path"); }
        }

        public string ApplicationPoolName
        {
            get { return Element.GetAttribute("applicationPool"); }
            set { Element.SetAttribute("applicationPool", value); }
        }
    }

    public class ApplicationPoolCollection : ElementCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XmlElement pools)
            : base(pools, "add", element => new ApplicationPool(element))
        {
        }

        public ApplicationPool Add(string name)
        {
            // A pool name that is already present gets a second add element here, whereas the
            // library refuses a duplicate pool name.
            XmlElement pool = (XmlElement)Parent.AppendChild(Parent.OwnerDocument.CreateElement("add"));
            pool.SetAttribute("name", name);
            return new ApplicationPool(pool);
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement element)
            : base(element)
        {
        }

        public string Name
        {
            get { return Element.GetAttribute("name"); }
        }

        public string ManagedRuntimeVersion
        {
            get { return Element.GetAttribute("managedRuntimeVersion"); }
            set { Element.SetAttribute("managedRuntimeVersion", value); }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return Element.GetAttribute("enable32BitAppOnWin64") == "true"; }
            set { this["enable32BitAppOnWin64"] = value; }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return Element.GetAttribute("managedPipelineMode") == "Classic" ? ManagedPipelineMode.Classic : ManagedPipelineMode.Integrated; }
            set { Element.SetAttribute("managedPipelineMode", value.ToString()); }
        }
    }

    public class Configuration
    {
        private readonly XmlElement root;

        internal Configuration(XmlElement root)
        {
            this.root = root;
        }

        /// <summary>
        /// The section at sectionPath inside the location section for locationPath, both made where missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XmlElement location = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(element => element.Name == "location" && element.GetAttribute("path") == locationPath);
            if (location == null)
            {
                location = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement("location"));
                location.SetAttribute("path", locationPath);
            }
            return new ConfigurationSection(ServerManager.Section(sectionPath, location));
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element)
            : base(element)
        {
        }
    }

    /// <summary>
    /// A view on one element of the file; the indexer reads and writes its attributes.
    /// </summary>
    public class ConfigurationElement
    {
        internal ConfigurationElement(XmlElement element)
        {
            Element = element;
        }

        internal XmlElement Element { get; private set; }

        public object this[string attributeName]
        {
            // Reads always give the attribute text, or an empty string when the attribute is
            // missing, whereas the library returns a value typed by the schema, so a cast such as
            // (bool) fails here.
            get { return Element.GetAttribute(attributeName); }
            set { Element.SetAttribute(attributeName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture)); }
        }
    }
}
