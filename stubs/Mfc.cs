// Stand-in for MFC and ATL: the types with the 32-bit layouts that the module reads (DESIGN.md), CString,
// CArray SetSize, CMap operator[], CArchive over a System.IO.Stream, the Afx exceptions, and the Win32
// EnableWindow, which only keeps each window's enabled state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ATL
{
	// CString and its base: the address of a NUL-terminated UTF-16 buffer.
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CStringT { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CSimpleStringT { }
}

// A gcroot: a GCHandle as int.
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct gcroot { }

// Arrays: [4] data, [8] count, [12] capacity, [16] grow step.
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct CStringCArray { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct CPointArray { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct CDoubleArray { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct CDataArray { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct CItemArray { }

// Maps: [4] the first entry, [12] the count. An entry: key [0], value [4] (8 bytes), next entry [12].
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CShortMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CIntShortMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CBoolMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CStringShortMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CDoubleMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CStringArrayMap { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CStringMap { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CIntStringMap { internal struct CAssoc { } internal struct CPair { } }

internal struct WPt
{
	internal double x;
	internal double y;
}

internal struct CData { }
internal struct CStringArray { }
internal struct __POSITION { }

// [0] the stream's GCHandle, [24] the mode: 1 loading, 0 storing.
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct CArchive
{
	[FieldOffset(0)] internal int m_stream;
	[FieldOffset(24)] internal int m_nMode;

	internal CArchive(Stream stream, int mode)
	{
		this.m_stream = GCHandle.ToIntPtr(GCHandle.Alloc(stream)).ToInt32();
		this.m_nMode = mode;
	}
}

internal class CInvalidArgException : Exception { }

internal class CArchiveException : Exception
{
	internal readonly int m_cause;

	internal CArchiveException(int cause) : base("archive exception, cause " + cause)
	{
		this.m_cause = cause;
	}
}

internal partial class Module1
{
	private static readonly HashSet<int> disabledWindows = new HashSet<int>();

	[StructLayout(LayoutKind.Sequential, Size = 36)] internal struct CWnd { }
	internal struct CDataExchange { }
	internal struct CObject { }
	internal struct CDC
	{
		// The view that drew on this DC, set by the CAD view stand-in.
		internal IntPtr m_drawnBy;
	}

	internal unsafe struct CRuntimeClass
	{
		internal char* m_lpszClassName;
		internal int m_nObjectSize;
		// A delegate*<CObject*>, kept as IntPtr for Mono.
		internal IntPtr m_pfnCreateObject;
	}

	internal struct AFX_MSGMAP
	{
		internal IntPtr pfnGetBaseMap;
		internal IntPtr lpEntries;
	}

	internal static void AfxThrowInvalidArgException()
	{
		throw new CInvalidArgException();
	}

	internal unsafe static void AfxThrowArchiveException(int cause, char* lpszArchiveName)
	{
		// The archive name is dropped here, whereas MFC keeps it in the exception's m_strFileName.
		throw new CArchiveException(cause);
	}

	internal static int EnableWindow(int hWnd, int bEnable)
	{
		lock (Module1.disabledWindows)
		{
			bool wasDisabled = bEnable != 0 ? Module1.disabledWindows.Remove(hWnd) : !Module1.disabledWindows.Add(hWnd);
			return wasDisabled ? 1 : 0;
		}
	}

	internal unsafe static ATL.CStringT* ConstructString(ATL.CStringT* e)
	{
		return Module1.ConstructString(e, null);
	}

	internal unsafe static ATL.CStringT* ConstructString(ATL.CStringT* e, char* psz)
	{
		int length = 0;
		while (psz != null && psz[length] != '\0')
		{
			length++;
		}
		// @new zeroes the block, so the terminator is in place.
		char* buffer = (char*)Module1.@new((uint)(length * 2 + 2));
		Buffer.MemoryCopy(psz, buffer, length * 2, length * 2);
		*(int*)e = (int)buffer;
		return e;
	}

	internal unsafe static ATL.CStringT* AssignString(ATL.CStringT* e, char* psz)
	{
		// The old buffer goes after the copy, so a string can be assigned its own text.
		void* old = (void*)*(int*)e;
		Module1.ConstructString(e, psz);
		Module1.@delete(old);
		return e;
	}

	internal unsafe static ATL.CStringT* AssignString(ATL.CStringT* e, ATL.CStringT* stringSrc)
	{
		return Module1.AssignString(e, Module1.GetString((ATL.CSimpleStringT*)stringSrc));
	}

	internal unsafe static void DestroyString(ATL.CStringT* e)
	{
		Module1.@delete((void*)*(int*)e);
		*(int*)e = 0;
	}

	internal unsafe static char* GetString(ATL.CSimpleStringT* e)
	{
		return (char*)*(int*)e;
	}

	internal unsafe static int CompareString(ATL.CStringT* e, char* psz)
	{
		return string.CompareOrdinal(new string(Module1.GetString((ATL.CSimpleStringT*)e)), new string(psz));
	}

	internal unsafe static WPt* AssignPoint(WPt* e, WPt* src)
	{
		*e = *src;
		return e;
	}

	internal unsafe static void PointArraySetSize(CPointArray* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 16);
	}

	internal unsafe static void DoubleArraySetSize(CDoubleArray* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 8);
	}

	internal unsafe static void DataArraySetSize(CDataArray* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 4);
	}

	/// <summary>
	/// Unlike MFC's CArray::SetSize, a new size of 0 keeps the buffer and capacity instead of
	/// freeing them, a grow step of 0 gets none of MFC's computed growth, and new elements are only
	/// zeroed, never constructed.
	/// </summary>
	internal unsafe static void SetArraySize(void* e, int nNewSize, int nGrowBy, int elementSize)
	{
		if (nNewSize < 0)
		{
			Module1.AfxThrowInvalidArgException();
		}
		byte* array = (byte*)e;
		if (nGrowBy != -1)
		{
			*(int*)(array + 16) = nGrowBy;
		}
		byte* data = (byte*)*(int*)(array + 4);
		int count = *(int*)(array + 8);
		if (nNewSize > *(int*)(array + 12))
		{
			int capacity = Math.Max(nNewSize, count + *(int*)(array + 16));
			byte* grown = (byte*)Module1.@new((uint)(capacity * elementSize));
			Buffer.MemoryCopy(data, grown, (long)capacity * elementSize, (long)count * elementSize);
			Module1.@delete(data);
			data = grown;
			*(int*)(array + 4) = (int)data;
			*(int*)(array + 12) = capacity;
		}
		for (long i = (long)count * elementSize; i < (long)nNewSize * elementSize; i++)
		{
			data[i] = 0;
		}
		*(int*)(array + 8) = nNewSize;
	}

	/// <summary>
	/// Entries sit in a single list searched from the newest, not in MFC's hash table, so every
	/// lookup is a linear scan.
	/// </summary>
	internal unsafe static byte* MapEntry(void* e, void* key, delegate*<void*, void*, int> compare, out bool added)
	{
		byte* map = (byte*)e;
		for (byte* entry = (byte*)*(int*)(map + 4); entry != null; entry = (byte*)*(int*)(entry + 12))
		{
			if (compare(entry, key) != 0)
			{
				added = false;
				return entry;
			}
		}
		byte* created = (byte*)Module1.@new(16U);
		*(int*)(created + 12) = *(int*)(map + 4);
		*(int*)(map + 4) = (int)created;
		*(int*)(map + 12) += 1;
		added = true;
		return created;
	}

	internal unsafe static byte* IntMapEntry(void* e, int key, out bool added)
	{
		return Module1.MapEntry(e, &key, (delegate*<void*, void*, int>)(delegate*<int*, int*, int>)(&CompareIntKeys), out added);
	}

	internal unsafe static byte* StringMapEntry(void* e, char* key, out bool added)
	{
		return Module1.MapEntry(e, &key, (delegate*<void*, void*, int>)(delegate*<ATL.CStringT*, char**, int>)(&CompareStringKeys), out added);
	}

	internal unsafe static short* ShortMapItem(CShortMap* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructShortMapAssoc((CShortMap.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static short* IntShortMapItem(CIntShortMap* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructIntShortMapAssoc((CIntShortMap.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static bool* BoolMapItem(CBoolMap* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructBoolMapAssoc((CBoolMap.CAssoc*)entry, key);
		}
		return (bool*)(entry + 4);
	}

	internal unsafe static ATL.CStringT* IntStringMapItem(CIntStringMap* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructIntStringMapAssoc((CIntStringMap.CAssoc*)entry, key);
		}
		return (ATL.CStringT*)(entry + 4);
	}

	internal unsafe static short* StringShortMapItem(CStringShortMap* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructStringShortMapAssoc((CStringShortMap.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static double* DoubleMapItem(CDoubleMap* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructDoubleMapAssoc((CDoubleMap.CAssoc*)entry, key);
		}
		return (double*)(entry + 4);
	}

	internal unsafe static int* StringArrayMapItem(CStringArrayMap* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructStringArrayMapAssoc((CStringArrayMap.CAssoc*)entry, key);
		}
		return (int*)(entry + 4);
	}

	internal unsafe static ATL.CStringT* StringMapItem(CStringMap* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructString((ATL.CStringT*)entry, key);
			Module1.ConstructString((ATL.CStringT*)(entry + 4));
		}
		return (ATL.CStringT*)(entry + 4);
	}

	internal unsafe static Stream ArchiveStream(CArchive* ar)
	{
		return (Stream)GCHandle.FromIntPtr(new IntPtr(ar->m_stream)).Target;
	}

	internal unsafe static void ArchiveWrite(CArchive* ar, void* lpBuf, uint nMax)
	{
		byte[] bytes = new byte[nMax];
		Marshal.Copy((IntPtr)lpBuf, bytes, 0, (int)nMax);
		Module1.ArchiveStream(ar).Write(bytes, 0, (int)nMax);
	}

	internal unsafe static uint ArchiveRead(CArchive* ar, void* lpBuf, uint nMax)
	{
		byte[] bytes = new byte[nMax];
		int total = 0;
		for (int read = -1; total < (int)nMax && read != 0; total += read)
		{
			read = Module1.ArchiveStream(ar).Read(bytes, total, (int)nMax - total);
		}
		Marshal.Copy(bytes, 0, (IntPtr)lpBuf, total);
		return (uint)total;
	}

	internal unsafe static void ArchiveWriteCount(CArchive* ar, uint dwCount)
	{
		// The count is always 4 bytes here; MFC's WriteCount writes a 16-bit count and adds a
		// 32-bit one only for counts of 0xFFFF and up, so counts written here do not match MFC
		// archives.
		Module1.ArchiveWrite(ar, &dwCount, 4U);
	}

	internal unsafe static uint ArchiveReadCount(CArchive* ar)
	{
		// Always reads 4 bytes to match ArchiveWriteCount, whereas MFC's ReadCount reads a 16-bit
		// count first; a short read throws CArchiveException.
		uint count = 0U;
		if (Module1.ArchiveRead(ar, &count, 4U) != 4U)
		{
			Module1.AfxThrowArchiveException(3, null);
		}
		return count;
	}
}
