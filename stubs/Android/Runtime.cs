// Stand-in for Android.Runtime (Mono.Android): only the members this app uses.
using System;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	public static class ResourceIdManager
	{
		/// <summary>Resource ids are fixed here; nothing to update.</summary>
		public static void UpdateIdValues() { }
	}
}
