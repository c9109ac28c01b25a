// Stand-in for Java.Lang.Object (Mono.Android; there is no Java VM here): the base of the Android peer types.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }
	}
}
