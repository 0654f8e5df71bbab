/*
 * Wraps a COM input method object for reading and word analysis. Attach prefers IFELanguage2
 * (version 2) over IFELanguage (version 1), and Dispose closes and releases it. GetMorphInfo
 * remembers its input in LastMorphInput so that a null call continues that input. GetWordInfoArray
 * feeds long text to GetMorphInfo in overlapping chunks of at most MaxMorphLength characters.
 */
using System;
using System.Collections;

using Solveto.Win32;

namespace Solveto.Text.Language {
	
	// Microsoft Input Method Editor service
	
	public class ImeService: IDisposable {
		
		private object _instance;
		private IFELanguage felang;
		private int _version;
		
		public ImeService()
		{
			Attach(MsIme.CreateInstance());
			// Open must follow Attach, because Attach is what sets felang; Attach throws
			// NotSupportedException before this when the object is null or offers neither
			// interface.
			felang.Open();
		}
		
		public void Dispose()
		{
			Detach();
		}
		
		private void Attach(object instance)
		{
			if (instance == null) throw new NotSupportedException();
			
			Detach();
			
			_instance = instance;
			
			felang = _instance as IFELanguage2;
			if (felang != null) {
				_version = 2;
				return;
			}
			
			felang = _instance as IFELanguage;
			if (felang != null) {
				_version = 1;
				return;
			}
			
			throw new NotSupportedException("IFELanguage not supported");
		}
		
		private void Detach()
		{
			if (felang != null) {
				felang.Close();
				// felang is _instance under another interface, one wrapper released once below.
				if (!object.ReferenceEquals(felang, _instance))
					System.Runtime.InteropServices.Marshal.ReleaseComObject(felang);
				felang = null;
			}
			
			if (_instance != null) {
				System.Runtime.InteropServices.Marshal.ReleaseComObject(_instance);
				_instance = null;
			}
		}
		
		/// <summary>
		/// S_OK and E_FAIL return without throwing, E_INVALIDARG becomes InputTooLongException, and
		/// other codes go to ThrowExceptionForHR; codes it does not raise for, S_FALSE among them,
		/// end in the COMException below.
		/// </summary>
		private void ThrowException(HRESULT hr)
		{
			switch (hr) {
			case HRESULT.S_FALSE:
				break;
			case HRESULT.S_OK:
			case HRESULT.E_FAIL:
				return;
			case HRESULT.E_INVALIDARG:
				throw new InputTooLongException();
			}
			System.Runtime.InteropServices.Marshal.ThrowExceptionForHR((int)hr);
			throw new System.Runtime.InteropServices.COMException("GetMorphResult", (int)hr);
		}
		
		public string GetPhonetic(string value)
		{
			return felang.GetPhonetic(value, 1, -1);
		}
		
		public string GetPhonetic(string value, int index, int length)
		{
			if (index < 0 || index >= value.Length) {
				throw new ArgumentOutOfRangeException("index");
			}
			if (length < 0 || length > value.Length) {
				throw new ArgumentOutOfRangeException("length");
			}
			// The interface takes a 1-based start position, so index 0 is passed as 1.
			return felang.GetPhonetic(value, index + 1, length);
		}
		
		const int MaxMorphLength = 100;
		const int MaxLastWordsToDiscard = 1;
		
		string LastMorphInput = null;
		
		// IFELanguage2::GetMorphResult
		public MorphInfo GetMorphInfo(string value)
		{
			if (_version < 2) {
				throw new NotSupportedException();
			}
			
			const MsIme.Request dwRequest = MsIme.Request.Convert;
			const MsIme.Mode dwCMode = MsIme.Mode.None;
			
			// A non-null value starts a new analysis and is kept for MorphInfo.InputText; null
			// asks for the next result of the kept input and is refused when none is left.
			int length = 0;
			if (value != null) {
				length = value.Length;
				LastMorphInput = value;
			}
			else if (HasMoreMorphInfoCandidates) {
				length = 0;
			}
			else {
				throw new InvalidOperationException();
			}
			
			IntPtr ret = IntPtr.Zero;
			HRESULT hr = felang.GetMorphResult(dwRequest, dwCMode, length, value, IntPtr.Zero, out ret);
			
			try {
				// E_FAIL ends the run, and clearing LastMorphInput makes a later GetNextMorphInfo
				// throw InvalidOperationException.
				if (hr == HRESULT.E_FAIL) {
					// I reached end
					LastMorphInput = null;
					return null;
				}
				
				ThrowException(hr);
				
				if (ret == IntPtr.Zero) {
					throw new ArgumentNullException("GetMorphResult");
				}
				
				MsIme.MORRSLT result = MsIme.MORRSLT.FromPointer(ret);
				
				return new MorphInfo(LastMorphInput, result);
			}
			finally {
				// The result block is freed on every path once allocated, so MorphInfo must have
				// read what it needs before this method returns.
				if (ret != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ret);
			}
		}
		
		public MorphInfo GetNextMorphInfo()
		{
			return GetMorphInfo(null);
		}
		
		private bool HasMoreMorphInfoCandidates
		{
			get {
				return LastMorphInput != null;
			}
		}
		
		public WordInfo[] GetWordInfoArray(string value)
		{
			ArrayList list = new ArrayList();
			while (value != null && value.Length > 0) {
				string morphInput = value;
				if (morphInput.Length > MaxMorphLength) {
					morphInput = morphInput.Substring(0, MaxMorphLength);
				}
				else {
					value = null;
				}
				
				MorphInfo morph = GetMorphInfo(morphInput);
				if (value == null) {
					list.AddRange(morph.WordInfo);
					break;
				}
				
				int count = morph.WordInfo.Length;
				// Only the last chunk is kept whole; any other chunk is cut at MaxMorphLength,
				// drops its final word and resumes at that word's InputIndex, so that word is
				// analyzed again with what follows it. Example: with 250 characters, 5 words in
				// the first 100 and word 4 at index 93, words 0 to 3 are kept and 157 characters
				// remain. A chunk that yields a single word is kept, and the next chunk starts
				// after all 100 characters.
				if (count <= MaxLastWordsToDiscard) {
					list.AddRange(morph.WordInfo);
					value = value.Substring(morphInput.Length);
				}
				else {
					count -= MaxLastWordsToDiscard;
					if (count <= 0) count = 1;
					
					for(int i = 0; i < count; i++) {
						list.Add(morph.WordInfo[i]);
					}
					int index = morph.WordInfo[count].InputIndex;
					value = value.Substring(index);
				}
			}
			return (WordInfo[])list.ToArray(typeof(WordInfo));
		}
		
	}
	
}
