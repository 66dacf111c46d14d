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
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct bq { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ek { }
}

// A gcroot: a GCHandle as int.
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ami { }

// Arrays: [4] data, [8] count, [12] capacity, [16] grow step.
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct afw { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct amg { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct dd { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct agn { }
[StructLayout(LayoutKind.Sequential, Size = 20)] internal struct jn { }

// Maps: [4] the first entry, [12] the count. An entry: key [0], value [4] (8 bytes), next entry [12].
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct amj { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct amk { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct ame { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct amf { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct amh { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct agg { internal struct CAssoc { } internal struct CPair { } }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct agj { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct agl { internal struct CAssoc { } internal struct CPair { } }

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
		/// <summary>
		/// A UTF-16 name here; MFC's m_lpszClassName is an ANSI string.
		/// </summary>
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

	/// <summary>
	/// The archive name is dropped; MFC's CArchiveException keeps it in m_strFileName.
	/// </summary>
	internal unsafe static void AfxThrowArchiveException(int cause, char* lpszArchiveName)
	{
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

	internal unsafe static ATL.bq* ddt(ATL.bq* e)
	{
		return Module1.ddt(e, null);
	}

	internal unsafe static ATL.bq* ddt(ATL.bq* e, char* psz)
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

	internal unsafe static ATL.bq* ddr(ATL.bq* e, char* psz)
	{
		// The old buffer goes after the copy, so a string can be assigned its own text.
		void* old = (void*)*(int*)e;
		Module1.ddt(e, psz);
		Module1.buj(old);
		return e;
	}

	internal unsafe static ATL.bq* ddr(ATL.bq* e, ATL.bq* stringSrc)
	{
		return Module1.ddr(e, Module1.ddu((ATL.ek*)stringSrc));
	}

	internal unsafe static void dds(ATL.bq* e)
	{
		Module1.buj((void*)*(int*)e);
		*(int*)e = 0;
	}

	internal unsafe static char* ddu(ATL.ek* e)
	{
		return (char*)*(int*)e;
	}

	internal unsafe static int dga(ATL.bq* e, char* psz)
	{
		return string.CompareOrdinal(new string(Module1.ddu((ATL.ek*)e)), new string(psz));
	}

	internal unsafe static WPt* dfg(WPt* e, WPt* src)
	{
		*e = *src;
		return e;
	}

	internal unsafe static void crt(amg* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 16);
	}

	internal unsafe static void crz(dd* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 8);
	}

	internal unsafe static void css(agn* e, int nNewSize, int nGrowBy)
	{
		Module1.SetArraySize(e, nNewSize, nGrowBy, 4);
	}

	/// <summary>
	/// A size of zero keeps the buffer and its capacity, where MFC's CArray::SetSize frees the
	/// data. A grow step of zero adds nothing beyond nNewSize; MFC then picks a step from the
	/// current size.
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
			Module1.buj(data);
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
	/// A linear list with new entries put first, where CMap's operator[] hashes into buckets;
	/// compare gives nonzero on a match.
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
		return Module1.MapEntry(e, &key, (delegate*<void*, void*, int>)(delegate*<ATL.bq*, char**, int>)(&CompareStringKeys), out added);
	}

	internal unsafe static short* crw(amj* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructShortMapAssoc((amj.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static short* csv(amk* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructIntShortMapAssoc((amk.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static bool* csg(ame* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructBoolMapAssoc((ame.CAssoc*)entry, key);
		}
		return (bool*)(entry + 4);
	}

	internal unsafe static ATL.bq* csp(agl* e, int key)
	{
		byte* entry = Module1.IntMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructIntStringMapAssoc((agl.CAssoc*)entry, key);
		}
		return (ATL.bq*)(entry + 4);
	}

	internal unsafe static short* cse(amf* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructStringShortMapAssoc((amf.CAssoc*)entry, key);
		}
		return (short*)(entry + 4);
	}

	internal unsafe static double* csj(amh* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructDoubleMapAssoc((amh.CAssoc*)entry, key);
		}
		return (double*)(entry + 4);
	}

	internal unsafe static int* csc(agg* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ConstructStringArrayMapAssoc((agg.CAssoc*)entry, key);
		}
		return (int*)(entry + 4);
	}

	internal unsafe static ATL.bq* csm(agj* e, char* key)
	{
		byte* entry = Module1.StringMapEntry(e, key, out bool added);
		if (added)
		{
			Module1.ddt((ATL.bq*)entry, key);
			Module1.ddt((ATL.bq*)(entry + 4));
		}
		return (ATL.bq*)(entry + 4);
	}

	internal unsafe static Stream ArchiveStream(CArchive* ar)
	{
		return (Stream)GCHandle.FromIntPtr(new IntPtr(ar->m_stream)).Target;
	}

	/// <summary>
	/// Writes go straight to the stream, where MFC's CArchive buffers them until Flush or Close.
	/// </summary>
	internal unsafe static void dea(CArchive* ar, void* lpBuf, uint nMax)
	{
		byte[] bytes = new byte[nMax];
		Marshal.Copy((IntPtr)lpBuf, bytes, 0, (int)nMax);
		Module1.ArchiveStream(ar).Write(bytes, 0, (int)nMax);
	}

	internal unsafe static uint ddz(CArchive* ar, void* lpBuf, uint nMax)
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

	internal unsafe static void dec(CArchive* ar, uint dwCount)
	{
		Module1.dea(ar, &dwCount, 4U);
	}

	internal unsafe static uint deb(CArchive* ar)
	{
		uint count = 0U;
		if (Module1.ddz(ar, &count, 4U) != 4U)
		{
			Module1.AfxThrowArchiveException(3, null);
		}
		return count;
	}
}
