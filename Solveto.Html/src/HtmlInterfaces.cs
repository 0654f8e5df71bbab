/*
 * Declares COM interfaces by IID, so document and browser objects can be cast to them at run time.
 * Each uses InterfaceIsIUnknown, so methods are called by vtable slot, in the order they are
 * declared. HtmlDocument casts its document to IPersistStreamInit to load content from a stream.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using NorneRio;
using mshtml;

namespace Solveto.Html {
    /// <summary>
    /// Methods must stay in the native declaration order; reordering or removing one makes calls
    /// reach the wrong native slot.
    /// </summary>
    [
       ComImport(),
       Guid("7FD52380-4E07-101B-AE2D-08002B2EC713"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IPersistStreamInit
    {
        void GetClassID([In, Out] ref Guid pClassID);
        
        /// <summary>
        /// Without PreserveSig, success codes are swallowed, so S_FALSE (1) could not be told apart
        /// from S_OK (0); here the caller gets the raw value.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int IsDirty();
        
        /// <summary>
        /// Takes a raw IStream pointer, so the caller marshals the stream and frees it afterwards.
        /// </summary>
        void Load([In] IntPtr pstm);

        void Save([In, MarshalAs(UnmanagedType.Interface)] UCOMIStream pstm, [In, MarshalAs(UnmanagedType.I4)] int fClearDirty);
        
        void GetSizeMax([Out, MarshalAs(UnmanagedType.LPArray)] long pcbSize);
        
        /// <summary>
        /// On a fresh document InitNew comes before Load; HtmlDocument.Load calls it when fInit is
        /// true.
        /// </summary>
        void InitNew();
    }

	[
       ComImport(),
       Guid("b722bcc7-4e68-101b-a2bc-00aa00404770"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IOleDocumentSite {
        /// <summary>
        /// Returns the HRESULT, such as S_OK or E_NOTIMPL, as a value instead of throwing on
        /// failure.
        /// </summary>
        [PreserveSig()]
		HRESULT ActivateMe(ref object pViewToActivate);
	}
	
	[
       ComImport(),
       Guid("00000118-0000-0000-C000-000000000046"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IOleClientSite {
		[PreserveSig()]
		HRESULT SaveObject();
		
		[PreserveSig()]
		HRESULT GetMoniker(uint dwAssign, uint dwWhichMoniker, ref object ppmk);
		
		[PreserveSig()]
		HRESULT GetContainer(ref object ppContainer);
		
		[PreserveSig()]
		HRESULT ShowObject();
		
		[PreserveSig()]
		HRESULT OnShowWindow([In] bool fShow);
		
		[PreserveSig()]
		HRESULT RequestNewObjectLayout();
	}
	
    /// <summary>
    /// Only SetClientSite, the first native method, is declared, so any method added must keep the
    /// native order after it.
    /// </summary>
    [
       ComImport(),
       Guid("00000112-0000-0000-C000-000000000046"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IOleObject {
        void SetClientSite([In, MarshalAs(UnmanagedType.Interface)] IOleClientSite pClientSite);
    }

    [
       ComImport(),
       Guid("B196B288-BAB4-101A-B69C-00AA00341D07"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IOleControl {
        void GetControlInfo(IntPtr pCI);
        void OnMnemonic(IntPtr pMsg);
        void OnAmbientPropertyChange(int dispid);
        void FreezeEvents([In, MarshalAs(UnmanagedType.Bool)] bool bFreeze);
	}

    [
       ComImport(),
       Guid("00000122-0000-0000-C000-000000000046"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IDropTarget {
        /// <summary>
        /// pt carries a POINTL, two 32-bit coordinates, by value in 8 bytes.
        /// </summary>
        void DragEnter(IDataObject pDataObj, uint grfKeyState, ulong pt, out uint pdwEffect);
        void DragOver(uint grfKeyState, ulong pt, out uint pdwEffect);
        void DragLeave();
        void Drop(IDataObject pDataObj, uint grfKeyState, ulong pt, out uint pdwEffect);
    }
}
