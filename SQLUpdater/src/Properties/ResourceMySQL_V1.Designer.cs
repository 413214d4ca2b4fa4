using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace SQLUpdater.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    internal class ResourceMySQL_V1
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal ResourceMySQL_V1()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("SQLUpdater.Properties.ResourceMySQL_V1", typeof(ResourceMySQL_V1).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string CreateTable1
        {
            get
            {
                return ResourceManager.GetString("CreateTable1", resourceCulture);
            }
        }

        internal static string CreateTable10
        {
            get
            {
                return ResourceManager.GetString("CreateTable10", resourceCulture);
            }
        }

        internal static string CreateTable11
        {
            get
            {
                return ResourceManager.GetString("CreateTable11", resourceCulture);
            }
        }

        internal static string CreateTable12
        {
            get
            {
                return ResourceManager.GetString("CreateTable12", resourceCulture);
            }
        }

        internal static string CreateTable13
        {
            get
            {
                return ResourceManager.GetString("CreateTable13", resourceCulture);
            }
        }

        internal static string CreateTable14
        {
            get
            {
                return ResourceManager.GetString("CreateTable14", resourceCulture);
            }
        }

        internal static string CreateTable15
        {
            get
            {
                return ResourceManager.GetString("CreateTable15", resourceCulture);
            }
        }

        internal static string CreateTable16
        {
            get
            {
                return ResourceManager.GetString("CreateTable16", resourceCulture);
            }
        }

        internal static string CreateTable17
        {
            get
            {
                return ResourceManager.GetString("CreateTable17", resourceCulture);
            }
        }

        internal static string CreateTable18
        {
            get
            {
                return ResourceManager.GetString("CreateTable18", resourceCulture);
            }
        }

        internal static string CreateTable19
        {
            get
            {
                return ResourceManager.GetString("CreateTable19", resourceCulture);
            }
        }

        internal static string CreateTable2
        {
            get
            {
                return ResourceManager.GetString("CreateTable2", resourceCulture);
            }
        }

        internal static string CreateTable20
        {
            get
            {
                return ResourceManager.GetString("CreateTable20", resourceCulture);
            }
        }

        internal static string CreateTable21
        {
            get
            {
                return ResourceManager.GetString("CreateTable21", resourceCulture);
            }
        }

        internal static string CreateTable22
        {
            get
            {
                return ResourceManager.GetString("CreateTable22", resourceCulture);
            }
        }

        internal static string CreateTable23
        {
            get
            {
                return ResourceManager.GetString("CreateTable23", resourceCulture);
            }
        }

        internal static string CreateTable24
        {
            get
            {
                return ResourceManager.GetString("CreateTable24", resourceCulture);
            }
        }

        internal static string CreateTable25
        {
            get
            {
                return ResourceManager.GetString("CreateTable25", resourceCulture);
            }
        }

        internal static string CreateTable26
        {
            get
            {
                return ResourceManager.GetString("CreateTable26", resourceCulture);
            }
        }

        internal static string CreateTable27
        {
            get
            {
                return ResourceManager.GetString("CreateTable27", resourceCulture);
            }
        }

        internal static string CreateTable28
        {
            get
            {
                return ResourceManager.GetString("CreateTable28", resourceCulture);
            }
        }

        internal static string CreateTable29
        {
            get
            {
                return ResourceManager.GetString("CreateTable29", resourceCulture);
            }
        }

        internal static string CreateTable3
        {
            get
            {
                return ResourceManager.GetString("CreateTable3", resourceCulture);
            }
        }

        internal static string CreateTable30
        {
            get
            {
                return ResourceManager.GetString("CreateTable30", resourceCulture);
            }
        }

        internal static string CreateTable31
        {
            get
            {
                return ResourceManager.GetString("CreateTable31", resourceCulture);
            }
        }

        internal static string CreateTable32
        {
            get
            {
                return ResourceManager.GetString("CreateTable32", resourceCulture);
            }
        }

        internal static string CreateTable33
        {
            get
            {
                return ResourceManager.GetString("CreateTable33", resourceCulture);
            }
        }

        internal static string CreateTable34
        {
            get
            {
                return ResourceManager.GetString("CreateTable34", resourceCulture);
            }
        }

        internal static string CreateTable35
        {
            get
            {
                return ResourceManager.GetString("CreateTable35", resourceCulture);
            }
        }

        internal static string CreateTable36
        {
            get
            {
                return ResourceManager.GetString("CreateTable36", resourceCulture);
            }
        }

        internal static string CreateTable4
        {
            get
            {
                return ResourceManager.GetString("CreateTable4", resourceCulture);
            }
        }

        internal static string CreateTable5
        {
            get
            {
                return ResourceManager.GetString("CreateTable5", resourceCulture);
            }
        }

        internal static string CreateTable6
        {
            get
            {
                return ResourceManager.GetString("CreateTable6", resourceCulture);
            }
        }

        internal static string CreateTable7
        {
            get
            {
                return ResourceManager.GetString("CreateTable7", resourceCulture);
            }
        }

        internal static string CreateTable8
        {
            get
            {
                return ResourceManager.GetString("CreateTable8", resourceCulture);
            }
        }

        internal static string CreateTable9
        {
            get
            {
                return ResourceManager.GetString("CreateTable9", resourceCulture);
            }
        }

        internal static string MySql1
        {
            get
            {
                return ResourceManager.GetString("MySql1", resourceCulture);
            }
        }
    }
}
