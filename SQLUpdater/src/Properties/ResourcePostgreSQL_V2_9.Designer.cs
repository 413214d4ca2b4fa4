namespace SQLUpdater.Properties
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class ResourcePostgreSQL_V2_9
	{
		private static System.Resources.ResourceManager resourceMan;
		private static System.Globalization.CultureInfo resourceCulture;

		internal ResourcePostgreSQL_V2_9()
		{
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if ((resourceMan == null))
				{
					System.Resources.ResourceManager temp = new System.Resources.ResourceManager("SQLUpdater.Properties.ResourcePostgreSQL_V2_9", typeof(ResourcePostgreSQL_V2_9).Assembly);
					resourceMan = temp;
				}

				return resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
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

		internal static string CreateTable2
		{
			get
			{
				return ResourceManager.GetString("CreateTable2", resourceCulture);
			}
		}

		internal static string CreateTable3
		{
			get
			{
				return ResourceManager.GetString("CreateTable3", resourceCulture);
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
	}
}
