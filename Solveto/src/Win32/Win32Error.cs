/*
 * Converts between Win32 error codes, HRESULTs and exceptions, and looks up system message text
 * for a code. GetErrorCode tries a Win32Exception's native code first, then a FACILITY_WIN32
 * HRESULT, then, for an IOException with URT facility, the thread's last Win32 error; Is compares
 * that one result against every code given.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using System.IO;

namespace Solveto.Win32 {
	public class Win32Error {
		public enum Facility {
			WIN32 = 7,
			INTERNET = 12,
			URT = 0x13,
		}
		public enum Code {
			ERROR_SUCCESS = 0, NO_ERROR = 0,
			ERROR_FILE_EXISTS = 80,
			ERROR_INSUFFICIENT_BUFFER = 122,
			ERROR_ALREADY_EXISTS = 183,
			ERROR_NO_MORE_ITEMS = 259,
			ERROR_HOTKEY_ALREADY_REGISTERED = 1409,
		}

		public static Code GetLastWin32Error() {
			return (Code)Marshal.GetLastWin32Error();
		}

		public static Code GetErrorCode(Exception e) {
			Win32Exception win32Exception=e as Win32Exception;
			if(win32Exception!=null) {
				return (Code)win32Exception.NativeErrorCode;
			}
			int hr=Marshal.GetHRForException(e);
			Code code=GetWin32Error(hr);
			if(code!=Code.ERROR_SUCCESS) {
				return code;
			}
			if(e is IOException && GetFacility(hr)==Facility.URT) {
				return (Code)Marshal.GetLastWin32Error();
			}
			return Code.ERROR_SUCCESS;
		}

		public static int MakeHR(int win32err) {
			return MakeHR((Code)win32err);
		}

		public static int MakeHR(Code code) {
			// ORs the code into the failure HRESULT pattern: 183 (0xB7) becomes 0x800700B7.
			return (int)code|unchecked((int)0x80070000);
		}

		public static Facility GetFacility(int hr) {
			// Takes bits 16 to 27: 0x800700B7 yields 7, which is WIN32.
			return (Facility)((hr&0x0FFF0000)>>16);
		}

		public static Code GetWin32Error(int hr) {
			// Only HRESULTs of the form 0x8007xxxx carry a Win32 code; anything else yields
			// ERROR_SUCCESS, which callers here read as no Win32 code found.
			if((hr&0xFFFF0000)!=0x80070000) {
				return Code.ERROR_SUCCESS;
			}
			return (Code)(hr&0xFFFF);
		}

		public static void ThrowIOError() {
			Code code=(Code)Marshal.GetLastWin32Error();
			throw new IOException(Win32Error.GetMessage(code), Win32Error.MakeHR(code));
		}

		public static string GetMessage(Code code) {
			StringBuilder sbMsg=new StringBuilder(512);

			// A zero return from FormatMessage means no text was produced, and null is returned in
			// that case.
			if(WinKernel.FormatMessage(0x3200, null, (int)code, 0, sbMsg, sbMsg.Capacity, null)!=0) {
				return sbMsg.ToString();
			}
			return null;
		}

		public static bool Is(Exception e, params Code[] codes) {
			Code actual=GetErrorCode(e);
			foreach(Win32Error.Code code in codes) {
				if(actual==code) {
					return true;
				}
			}
			return false;
		}
	}
}
