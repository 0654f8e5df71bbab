using System;
using System.Runtime.InteropServices;

namespace Solveto.Win32
{
	/// <summary>
	/// HRESULT values the IME calls return.
	/// </summary>
	internal enum HRESULT
	{
		S_OK			= 0,
		S_FALSE			= 1,
		E_FAIL			= unchecked((int)0x80004005),
		E_INVALIDARG	= unchecked((int)0x80070057),
	}

	/// <summary>
	/// MS-IME's IFELanguage COM interface; GetMorphResult holds the vtable slot of
	/// GetJMorphResult.
	/// </summary>
	[ComImport, Guid("019F7152-E6DB-11D0-83C3-00C04FDDB82E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IFELanguage
	{
		[PreserveSig] HRESULT Open();
		[PreserveSig] HRESULT Close();
		[PreserveSig] HRESULT GetMorphResult(MsIme.Request dwRequest, MsIme.Mode dwCMode, int cwchInput, [MarshalAs(UnmanagedType.LPWStr)] string pwchInput, IntPtr pfCInfo, out IntPtr ppResult);
		[PreserveSig] HRESULT GetConversionModeCaps(out uint pdwCaps);
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetPhonetic([MarshalAs(UnmanagedType.BStr)] string @string, int start, int length);
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetConversion([MarshalAs(UnmanagedType.BStr)] string @string, int start, int length);
	}

	/// <summary>
	/// IFELanguage2, which the IME exposes when it gives morphological results.
	/// </summary>
	[ComImport, Guid("21164102-C24A-11d1-851A-00C04FCC6B14"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IFELanguage2 : IFELanguage
	{
	}

}
