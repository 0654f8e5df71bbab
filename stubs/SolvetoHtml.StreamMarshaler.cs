// Stand-in for the maker's NorneRio StreamMarshaler, which hands a managed Stream to the browser
// as a COM IStream. Here the browser is the stand-in of stubs/SolvetoHtml.mshtml.cs, so the
// "native" value is a GCHandle to the Stream itself.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NorneRio
{
	public class StreamMarshaler : ICustomMarshaler
	{
		private static readonly StreamMarshaler Instance = new StreamMarshaler();

		public static ICustomMarshaler GetInstance(string cookie)
		{
			return Instance;
		}

		public IntPtr MarshalManagedToNative(object managedObj)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc((Stream)managedObj));
		}

		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			return GCHandle.FromIntPtr(pNativeData).Target;
		}

		public void CleanUpNativeData(IntPtr pNativeData)
		{
			GCHandle.FromIntPtr(pNativeData).Free();
		}

		public void CleanUpManagedData(object managedObj)
		{
		}

		public int GetNativeDataSize()
		{
			return -1;
		}
	}
}
