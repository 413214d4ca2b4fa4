/*
 * Turns integer metadata tokens into runtime type and field handles. Tokens are resolved against
 * the first module of the assembly that defines this class. The static constructor caches that
 * module's handle, which both resolve methods share.
 */
using System;
using System.Reflection;

namespace TokenResolution
{
	internal class MetadataTokenResolver
	{
		internal static RuntimeTypeHandle ResolveTypeHandle(int token)
		{
			// A token that names no type in this module makes the runtime throw.
			return MetadataTokenResolver.CurrentModuleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
		}

		internal static RuntimeFieldHandle ResolveFieldHandle(int token)
		{
			return MetadataTokenResolver.CurrentModuleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
		}

		static MetadataTokenResolver()
		{
			// GetModules()[0] takes the assembly's first module.
			MetadataTokenResolver.CurrentModuleHandle = MetadataTokenResolver.GetModuleHandle(MetadataTokenResolver.GetTypeFromHandle(typeof(MetadataTokenResolver).TypeHandle).Assembly.GetModules()[0]);
		}

		internal static bool HasNoInstance()
		{
			return MetadataTokenResolver.Instance == null;
		}

		internal static MetadataTokenResolver GetInstance()
		{
			return MetadataTokenResolver.Instance;
		}

		internal static Type GetTypeFromHandle(RuntimeTypeHandle o)
		{
			return Type.GetTypeFromHandle(o);
		}

		internal static ModuleHandle GetModuleHandle(object o)
		{
			// Throws InvalidCastException when o is not a Module.
			return ((Module)o).ModuleHandle;
		}

		internal static ModuleHandle CurrentModuleHandle;

		internal static MetadataTokenResolver Instance;
	}
}
