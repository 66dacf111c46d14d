/*
 * Gives managed code direct access to native collection, archive and view objects by reading
 * fields at fixed byte offsets. Arrays keep their element buffer pointer at offset 4 and their
 * count at offset 8, and maps keep their entry count at offset 12. The indexed getters check the
 * index against that count and call AfxThrowInvalidArgException when it is out of range. The
 * Serialize helpers write a count, or read one and resize the array, and then move the raw element
 * bytes in chunks kept below 2^31 bytes. The map entry construct and destroy helpers build and
 * tear down the strings that entries embed. The view helpers reach the document, window and
 * navigation fields of a cabinet view, and AttachDiagramEvents routes diagram events to the Handle
 * methods, which mostly pass the event data on to the view's document.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using CADInterface;

internal partial class Module1
{
	/// <summary>
	/// Pairs with AllocHandle. The gcroot slot holds a GCHandle value as a 32-bit integer; this
	/// frees that handle and then writes 0, so the slot no longer refers to the freed handle.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeHandle(gcroot* e)
	{
		GCHandle.FromIntPtr(new IntPtr(*(int*)e)).Free();
		*(int*)e = 0;
	}

	/// <summary>
	/// Allocates a normal GCHandle whose target is null and stores its value in the slot as a
	/// 32-bit integer. It returns the same pointer so the call can be used like a constructor
	/// expression.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static gcroot* AllocHandle(gcroot* e)
	{
		*(int*)e = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt32();
		return e;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringEquals(ATL.CStringT* str1, char* psz2)
	{
		// CompareString returns zero on equality, so this is a case-sensitive or other comparison whose
		// rules belong to CompareString, not a boolean test.
		return Module1.CompareString(str1, psz2) == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringEquals(ATL.CStringT* str1, ATL.CStringT* str2)
	{
		// The second string is converted to a character pointer by GetString so the same CompareString comparison
		// as the overload above is used.
		return Module1.CompareString(str1, Module1.GetString((ATL.CSimpleStringT*)str2)) == 0;
	}

	/// <summary>
	/// Reads the element count at offset 8. GetStringArrayCount reads the same field, so both
	/// methods return the same value.
	/// </summary>
	internal unsafe static int GetStringArraySize(CStringCArray* e)
	{
		return *(int*)((IntPtr)e + 8);
	}

	internal unsafe static int GetStringArrayCount(CStringCArray* e)
	{
		return *(int*)((IntPtr)e + 8);
	}

	/// <summary>
	/// Returns the address of slot nIndex: the buffer pointer at offset 4 plus 4 bytes per string,
	/// so index 2 gives buffer+8. An index below 0, or at or past the count at offset 8, goes to
	/// AfxThrowInvalidArgException instead.
	/// </summary>
	internal unsafe static ATL.CStringT* StringArrayElementAt(CStringCArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (ATL.CStringT*)(nIndex * 4 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		// Reached only if the exception call returns, in which case the caller gets null.
		return null;
	}

	internal unsafe static int GetPointArraySize(CPointArray* e)
	{
		return *(int*)((IntPtr)e + 8);
	}

	/// <summary>
	/// Points are 16 bytes apart, so index 3 maps to buffer+48. This uses the same bounds check and
	/// arithmetic as PointArrayElementAt.
	/// </summary>
	internal unsafe static WPt* PointArrayGetAt(CPointArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (WPt*)(nIndex * 16 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// Bit 0 of the archive field at offset 24 selects the direction. When it is clear, the count
	/// is written and then the points. When it is set, a count is read, the array is resized to it,
	/// and that many points are read.
	/// </summary>
	internal unsafe static void SerializePointArray(CPointArray* e, CArchive* ar)
	{
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			Module1.ArchiveWriteCount(ar, (uint)(*(int*)((IntPtr)e + 8)));
		}
		else
		{
			uint nCount = Module1.ArchiveReadCount(ar);
			// Passing -1 as the growth step leaves growth behavior to PointArraySetSize; the resize must happen
			// before SerializePoints, which reads into the existing buffer.
			Module1.PointArraySetSize(e, (int)nCount, -1);
		}
		// The buffer pointer and count are fetched only now, after the load branch has resized the
		// array, so SerializePoints uses the values PointArraySetSize left in the array.
		Module1.SerializePoints(ar, (WPt*)(*(int*)((IntPtr)e + 4)), *(int*)((IntPtr)e + 8));
	}

	/// <summary>
	/// Maps here keep their entry count at offset 12, not at 8 as the arrays do.
	/// </summary>
	internal unsafe static int GetShortMapCount(CShortMap* e)
	{
		return *(int*)((IntPtr)e + 12);
	}

	/// <summary>
	/// Stores the value through the slot pointer that ShortMapItem returns for key. The other
	/// Set...MapValue methods below follow the same pattern with their own item lookups.
	/// </summary>
	internal unsafe static void SetShortMapValue(CShortMap* e, int key, short newValue)
	{
		*Module1.ShortMapItem(e, key) = newValue;
	}

	internal unsafe static int GetItemCount(CItemArray* e)
	{
		return *(int*)((IntPtr)e + 8);
	}

	/// <summary>
	/// Doubles are 8 bytes apart, so index 5 gives buffer+40. An out-of-range index raises the
	/// invalid-argument exception.
	/// </summary>
	internal unsafe static double* DoubleArrayGetAt(CDoubleArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (double*)(nIndex * 8 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// Follows the same sequence as SerializePointArray for doubles: write the count, or read it
	/// and resize, and then pass the buffer and count fetched after the resize.
	/// </summary>
	internal unsafe static void SerializeDoubleArray(CDoubleArray* e, CArchive* ar)
	{
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			Module1.ArchiveWriteCount(ar, (uint)(*(int*)((IntPtr)e + 8)));
		}
		else
		{
			uint nCount = Module1.ArchiveReadCount(ar);
			Module1.DoubleArraySetSize(e, (int)nCount, -1);
		}
		Module1.SerializeDoubles(ar, (double*)(*(int*)((IntPtr)e + 4)), *(int*)((IntPtr)e + 8));
	}

	/// <summary>
	/// The map stores only the CStringArray pointer; the array it points to is not copied here.
	/// </summary>
	internal unsafe static void SetStringArrayMapValue(CStringArrayMap* e, char* key, CStringArray* newValue)
	{
		*(CStringArray**)Module1.StringArrayMapItem(e, key) = newValue;
	}

	/// <summary>
	/// Returns null when the count at offset 12 is 0 and -1 cast to a position otherwise. The
	/// result is only a non-null marker, not the address of an entry.
	/// </summary>
	internal unsafe static __POSITION* GetStringArrayMapStartPosition(CStringArrayMap* e)
	{
		int position = 0;
		if (*(int*)((IntPtr)e + 12) != 0)
		{
			position = -1;
		}
		return (__POSITION*)position;
	}

	internal unsafe static void SetStringShortMapValue(CStringShortMap* e, char* key, short newValue)
	{
		*Module1.StringShortMapItem(e, key) = newValue;
	}

	internal unsafe static int GetBoolMapCount(CBoolMap* e)
	{
		return *(int*)((IntPtr)e + 12);
	}

	internal unsafe static void SetBoolMapValue(CBoolMap* e, int key, [MarshalAs(UnmanagedType.U1)] bool newValue)
	{
		*Module1.BoolMapItem(e, key) = newValue;
	}

	internal unsafe static void SetDoubleMapValue(CDoubleMap* e, char* key, double newValue)
	{
		*Module1.DoubleMapItem(e, key) = newValue;
	}

	internal unsafe static void SetStringMapValue(CStringMap* e, char* key, char* newValue)
	{
		// The string value is assigned through AssignString rather than stored as a pointer, so the map
		// owns its own copy of the text.
		Module1.AssignString(Module1.StringMapItem(e, key), newValue);
	}

	/// <summary>
	/// Uses the same empty-or-marker rule as GetStringArrayMapStartPosition, based on the count at
	/// offset 12.
	/// </summary>
	internal unsafe static __POSITION* GetStringMapStartPosition(CStringMap* e)
	{
		int position = 0;
		if (*(int*)((IntPtr)e + 12) != 0)
		{
			position = -1;
		}
		return (__POSITION*)position;
	}

	internal unsafe static int GetIntStringMapCount(CIntStringMap* e)
	{
		return *(int*)((IntPtr)e + 12);
	}

	/// <summary>
	/// Copies newValue through AssignString into the string slot that IntStringMapItem returns, as
	/// SetStringMapValue does.
	/// </summary>
	internal unsafe static void SetIntStringMapValue(CIntStringMap* e, int key, char* newValue)
	{
		Module1.AssignString(Module1.IntStringMapItem(e, key), newValue);
	}

	/// <summary>
	/// Entries are 4-byte CData pointers, so the result is the address of the stored pointer, not
	/// of the object; index 1 gives buffer+4.
	/// </summary>
	internal unsafe static CData** DataArrayGetAt(CDataArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (CData**)(nIndex * 4 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// After the usual count write, or count read and resize, this serializes the 4-byte pointer
	/// values themselves, not the CData objects they refer to.
	/// </summary>
	internal unsafe static void SerializeDataArray(CDataArray* e, CArchive* ar)
	{
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			Module1.ArchiveWriteCount(ar, (uint)(*(int*)((IntPtr)e + 8)));
		}
		else
		{
			uint nCount = Module1.ArchiveReadCount(ar);
			Module1.DataArraySetSize(e, (int)nCount, -1);
		}
		Module1.SerializeDataPointers(ar, (CData**)(*(int*)((IntPtr)e + 4)), *(int*)((IntPtr)e + 8));
	}

	internal unsafe static void SetIntShortMapValue(CIntShortMap* e, int key, short newValue)
	{
		*Module1.IntShortMapItem(e, key) = newValue;
	}

	/// <summary>
	/// String-keyed entries hold their key string at offset 0, so tearing down an entry destroys
	/// that string. The CStringArray pointer stored as the value is not touched.
	/// </summary>
	internal unsafe static void DestroyStringArrayMapAssoc(CStringArrayMap.CAssoc* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	internal unsafe static void DestroyStringShortMapAssoc(CStringShortMap.CAssoc* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	/// <summary>
	/// Pair types use the same layout as the entries, with the key string at offset 0.
	/// </summary>
	internal unsafe static void DestroyStringArrayMapPair(CStringArrayMap.CPair* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	internal unsafe static void DestroyStringShortMapPair(CStringShortMap.CPair* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	/// <summary>
	/// Uses the same bounds check and 16-byte stride as PointArrayGetAt.
	/// </summary>
	internal unsafe static WPt* PointArrayElementAt(CPointArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (WPt*)(nIndex * 16 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// A negative index raises the invalid-argument exception. An index at or beyond the count
	/// first grows the array to nIndex + 1: with 3 points and nIndex 5, the array becomes 6 long
	/// before slot 5 is assigned. The buffer address is read after any growth.
	/// </summary>
	internal unsafe static void PointArraySetAtGrow(CPointArray* e, int nIndex, WPt* newElement)
	{
		if (nIndex < 0)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if (nIndex >= *(int*)((IntPtr)e + 8))
		{
			Module1.PointArraySetSize(e, nIndex + 1, -1);
		}
		Module1.AssignPoint((WPt*)(nIndex * 16 + *(int*)((IntPtr)e + 4)), newElement);
	}

	internal unsafe static double* DoubleArrayElementAt(CDoubleArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (double*)(nIndex * 8 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// Uses the same check and 4-byte stride as DataArrayGetAt.
	/// </summary>
	internal unsafe static CData** DataArrayElementAt(CDataArray* e, int nIndex)
	{
		if (nIndex >= 0 && nIndex < *(int*)((IntPtr)e + 8))
		{
			return (CData**)(nIndex * 4 + *(int*)((IntPtr)e + 4));
		}
		Module1.AfxThrowInvalidArgException();
		return null;
	}

	/// <summary>
	/// Moves nCount 16-byte points between the buffer and the archive as raw bytes. A non-zero
	/// count with a null buffer raises the invalid-argument exception. A count of 0 skips both
	/// loops, so nothing is written or read.
	/// </summary>
	internal unsafe static void SerializePoints(CArchive* ar, WPt* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			WPt* current = pElements;
			while (remaining > 0U)
			{
				// Each chunk holds at most 134217727 points, so chunk * 16 is at most 2147483632
				// bytes and stays inside the signed 32-bit range. For example, 300000000 points go
				// out as 134217727, 134217727 and 31564546.
				uint chunk = remaining >= 134217727U ? 134217727U : remaining;
				uint byteCount = chunk * 16U;
				Module1.ArchiveWrite(ar, current, byteCount);
				remaining -= chunk;
				// Advances by byteCount, which is already scaled by 16, through a byte pointer.
				current = (WPt*)((byte*)current + byteCount);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			WPt* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 134217727U ? 134217727U : remaining;
				uint byteCount = chunk * 16U;
				// A read that returns fewer bytes than requested raises an archive exception with
				// cause 3.
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (WPt*)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// Uses the same chunked scheme as SerializePoints for 2-byte values; 1073741823 shorts is
	/// 2147483646 bytes per chunk.
	/// </summary>
	internal unsafe static void SerializeShorts(CArchive* ar, short* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			short* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 1073741823U ? 1073741823U : remaining;
				Module1.ArchiveWrite(ar, current, chunk * 2U);
				remaining -= chunk;
				current = (short*)((byte*)current + chunk * 2U);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			short* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 1073741823U ? 1073741823U : remaining;
				uint byteCount = chunk * 2U;
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (short*)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// Uses the same scheme for 4-byte ints: up to 536870911 per chunk, which is 2147483644 bytes.
	/// </summary>
	internal unsafe static void SerializeInts(CArchive* ar, int* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			int* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				Module1.ArchiveWrite(ar, current, chunk * 4U);
				remaining -= chunk;
				current = (int*)((byte*)current + chunk * 4U);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			int* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				uint byteCount = chunk * 4U;
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (int*)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// Returns 1 when both ints are equal and 0 otherwise, which is the reverse of CompareString's
	/// zero-means-equal result. A null pointer raises the invalid-argument exception.
	/// </summary>
	internal unsafe static int CompareInts(int* pElement1, int* pElement2)
	{
		if (pElement1 == null || pElement2 == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if (*pElement1 != *pElement2)
		{
			return 0;
		}
		return 1;
	}

	/// <summary>
	/// Uses the same scheme for 8-byte doubles: up to 268435455 per chunk, which is 2147483640
	/// bytes.
	/// </summary>
	internal unsafe static void SerializeDoubles(CArchive* ar, double* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			double* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 268435455U ? 268435455U : remaining;
				Module1.ArchiveWrite(ar, current, chunk * 8U);
				remaining -= chunk;
				current = (double*)((byte*)current + chunk * 8U);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			double* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 268435455U ? 268435455U : remaining;
				uint byteCount = chunk * 8U;
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (double*)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// Writes or reads the raw 4-byte pointer values. On load, the buffer receives the addresses
	/// exactly as they were stored.
	/// </summary>
	internal unsafe static void SerializeDataPointers(CArchive* ar, CData** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			CData** current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				Module1.ArchiveWrite(ar, current, chunk * 4U);
				remaining -= chunk;
				current = (CData**)((byte*)current + chunk * 4U);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			CData** current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				uint byteCount = chunk * 4U;
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (CData**)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// Works the same way as SerializeDataPointers, but the 4-byte values are CStringArray
	/// pointers.
	/// </summary>
	internal unsafe static void SerializeStringArrayPointers(CArchive* ar, CStringArray** pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			CStringArray** current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				Module1.ArchiveWrite(ar, current, chunk * 4U);
				remaining -= chunk;
				current = (CStringArray**)((byte*)current + chunk * 4U);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			CStringArray** current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 536870911U ? 536870911U : remaining;
				uint byteCount = chunk * 4U;
				if (Module1.ArchiveRead(ar, current, byteCount) != byteCount)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (CStringArray**)((byte*)current + byteCount);
			}
		}
	}

	/// <summary>
	/// A bool is one byte, so the chunk limit of 2147483647 is already the byte count and no
	/// scaling is applied.
	/// </summary>
	internal unsafe static void SerializeBools(CArchive* ar, bool* pElements, int nCount)
	{
		if (nCount != 0 && pElements == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if ((*(int*)((IntPtr)ar + 24) & 1) == 0)
		{
			uint remaining = (uint)nCount;
			bool* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 2147483647U ? 2147483647U : remaining;
				Module1.ArchiveWrite(ar, current, chunk);
				remaining -= chunk;
				current = (bool*)((byte*)current + chunk);
			}
		}
		else
		{
			uint remaining = (uint)nCount;
			bool* current = pElements;
			while (remaining > 0U)
			{
				uint chunk = remaining >= 2147483647U ? 2147483647U : remaining;
				if (Module1.ArchiveRead(ar, current, chunk) != chunk)
				{
					Module1.AfxThrowArchiveException(3, null);
					break;
				}
				remaining -= chunk;
				current = (bool*)((byte*)current + chunk);
			}
		}
	}

	/// <summary>
	/// Double-map entries hold a string key at offset 0, which is the only field destroyed here.
	/// </summary>
	internal unsafe static void DestroyDoubleMapAssoc(CDoubleMap.CAssoc* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	/// <summary>
	/// Int-keyed string maps keep the int key at offset 0 and the string value at offset 4, so only
	/// the string at +4 needs destroying.
	/// </summary>
	internal unsafe static void DestroyIntStringMapAssoc(CIntStringMap.CAssoc* e)
	{
		Module1.DestroyString((ATL.CStringT*)((byte*)e + 4));
	}

	internal unsafe static void DestroyDoubleMapPair(CDoubleMap.CPair* e)
	{
		Module1.DestroyString((ATL.CStringT*)e);
	}

	internal unsafe static void DestroyIntStringMapPair(CIntStringMap.CPair* e)
	{
		Module1.DestroyString((ATL.CStringT*)((byte*)e + 4));
	}

	/// <summary>
	/// Gives the same 1-for-equal, 0-otherwise result as CompareInts, for int map keys.
	/// </summary>
	internal unsafe static int CompareIntKeys(int* pElement1, int* pElement2)
	{
		if (pElement1 == null || pElement2 == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if (*pElement1 != *pElement2)
		{
			return 0;
		}
		return 1;
	}

	/// <summary>
	/// Returns 1 when CompareString reports 0 for the key string and the char pointer that
	/// pElement2 points to, and 0 otherwise. Either pointer being null raises the invalid-argument
	/// exception.
	/// </summary>
	internal unsafe static int CompareStringKeys(ATL.CStringT* pElement1, char** pElement2)
	{
		if (pElement1 == null || pElement2 == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		if (Module1.CompareString(pElement1, *pElement2) != 0)
		{
			return 0;
		}
		return 1;
	}

	/// <summary>
	/// For int-keyed entries, the key is written at offset 0 and nothing else in the entry is set
	/// here.
	/// </summary>
	internal unsafe static CIntShortMap.CAssoc* ConstructIntShortMapAssoc(CIntShortMap.CAssoc* e, int key)
	{
		*(int*)e = key;
		return e;
	}

	/// <summary>
	/// String-keyed entries construct their key string in place at offset 0 from the char pointer.
	/// </summary>
	internal unsafe static CDoubleMap.CAssoc* ConstructDoubleMapAssoc(CDoubleMap.CAssoc* e, char* key)
	{
		Module1.ConstructString((ATL.CStringT*)e, key);
		return e;
	}

	internal unsafe static CBoolMap.CAssoc* ConstructBoolMapAssoc(CBoolMap.CAssoc* e, int key)
	{
		*(int*)e = key;
		return e;
	}

	internal unsafe static CShortMap.CAssoc* ConstructShortMapAssoc(CShortMap.CAssoc* e, int key)
	{
		*(int*)e = key;
		return e;
	}

	internal unsafe static CStringShortMap.CAssoc* ConstructStringShortMapAssoc(CStringShortMap.CAssoc* e, char* key)
	{
		Module1.ConstructString((ATL.CStringT*)e, key);
		return e;
	}

	/// <summary>
	/// Writes the key at offset 0 and constructs the string value at offset 4, the field that
	/// DestroyIntStringMapAssoc later destroys.
	/// </summary>
	internal unsafe static CIntStringMap.CAssoc* ConstructIntStringMapAssoc(CIntStringMap.CAssoc* e, int key)
	{
		*(int*)e = key;
		Module1.ConstructString((ATL.CStringT*)((byte*)e + 4));
		return e;
	}

	internal unsafe static CStringArrayMap.CAssoc* ConstructStringArrayMapAssoc(CStringArrayMap.CAssoc* e, char* key)
	{
		Module1.ConstructString((ATL.CStringT*)e, key);
		return e;
	}

	/// <summary>
	/// The pair constructors mirror the entry constructors above and use the same offsets.
	/// </summary>
	internal unsafe static CIntShortMap.CPair* ConstructIntShortMapPair(CIntShortMap.CPair* e, int keyval)
	{
		*(int*)e = keyval;
		return e;
	}

	internal unsafe static CDoubleMap.CPair* ConstructDoubleMapPair(CDoubleMap.CPair* e, char* keyval)
	{
		Module1.ConstructString((ATL.CStringT*)e, keyval);
		return e;
	}

	internal unsafe static CBoolMap.CPair* ConstructBoolMapPair(CBoolMap.CPair* e, int keyval)
	{
		*(int*)e = keyval;
		return e;
	}

	internal unsafe static CShortMap.CPair* ConstructShortMapPair(CShortMap.CPair* e, int keyval)
	{
		*(int*)e = keyval;
		return e;
	}

	internal unsafe static CStringShortMap.CPair* ConstructStringShortMapPair(CStringShortMap.CPair* e, char* keyval)
	{
		Module1.ConstructString((ATL.CStringT*)e, keyval);
		return e;
	}

	internal unsafe static CIntStringMap.CPair* ConstructIntStringMapPair(CIntStringMap.CPair* e, int keyval)
	{
		*(int*)e = keyval;
		Module1.ConstructString((ATL.CStringT*)((byte*)e + 4));
		return e;
	}

	internal unsafe static CStringArrayMap.CPair* ConstructStringArrayMapPair(CStringArrayMap.CPair* e, char* keyval)
	{
		Module1.ConstructString((ATL.CStringT*)e, keyval);
		return e;
	}

	internal unsafe static void RegisterCleanup()
	{
		// Registers FreeMessageMap to run at process or module exit.
		Module1._atexit_m(&FreeMessageMap);
	}

	internal unsafe static void InitializeMessageMap()
	{
		Module1.BuildMessageMap();
		// The flag is set after BuildMessageMap so the setup runs only once.
		Module1.messageMapBuilt = true;
	}

	/// <summary>
	/// Empty, so no dialog data is exchanged for this window.
	/// </summary>
	internal unsafe static void DoDataExchange(Module1.CWnd* e, Module1.CDataExchange* pDX)
	{
	}

	/// <summary>
	/// Offset 32 of the window object holds the handle passed to EnableWindow. This passes 0 to
	/// disable the window, and EnableWnd passes 1.
	/// </summary>
	internal unsafe static void DisableWnd(Module1.CWnd* e)
	{
		Module1.EnableWindow(*(int*)((IntPtr)e + 32), 0);
	}

	internal unsafe static void EnableWnd(Module1.CWnd* e)
	{
		Module1.EnableWindow(*(int*)((IntPtr)e + 32), 1);
	}

	/// <summary>
	/// The view stores its document pointer at offset 128; every Handle method below reaches the
	/// document through this call.
	/// </summary>
	internal unsafe static Module1.CCAD3DCabinetDoc* GetDocument(Module1.CCAD3DCabinetView* e)
	{
		return *(Module1.CCAD3DCabinetDoc**)((IntPtr)e + 128);
	}

	internal unsafe static Module1.CObject* CreateObject()
	{
		// Allocates the 1032-byte view. If construction throws, the unwind call frees the memory
		// through @delete so the raw allocation does not leak; a failed allocation gives null without
		// constructing.
		Module1.CCAD3DCabinetView* view = (Module1.CCAD3DCabinetView*)Module1.@new((uint)sizeof(Module1.CCAD3DCabinetView));
		bool constructed = false;
		Module1.CCAD3DCabinetView* result;
		try
		{
			if (view != null)
			{
				result = Module1.ConstructView(view);
			}
			else
			{
				result = null;
			}
			// Set only after construction returns, so the finally block frees memory only on the
			// exception path. When the allocation gives null, nothing is constructed and
			// constructed still becomes true, so no delete runs.
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&@delete, view);
			}
		}
		return (Module1.CObject*)result;
	}

	internal unsafe static Module1.CRuntimeClass* GetThisClass()
	{
		return Module1.ViewRuntimeClass();
	}

	/// <summary>
	/// The view pointer is not used; the result comes from GetThisMessageMap whatever view is
	/// passed.
	/// </summary>
	internal unsafe static Module1.AFX_MSGMAP* GetMessageMap(Module1.CCAD3DCabinetView* e)
	{
		return Module1.GetThisMessageMap();
	}

	/// <summary>
	/// Passes the view as its CCADView base, so drawing goes to that overload.
	/// </summary>
	internal unsafe static void OnDraw(Module1.CCAD3DCabinetView* e, Module1.CDC* pDC)
	{
		Module1.OnDraw((Module1.CCADView*)e, pDC);
	}

	/// <summary>
	/// Copies the component number into the int at offset 1024 and the info text into the string at
	/// offset 1028.
	/// </summary>
	internal unsafe static void SetNaviComponent(Module1.CCAD3DCabinetView* e, int* NaviComponent, ATL.CStringT* infoString)
	{
		*(int*)((IntPtr)e + 1024) = *NaviComponent;
		Module1.AssignString((ATL.CStringT*)((IntPtr)e + 1028), infoString);
	}

	/// <summary>
	/// Writes -500 into the same int that SetNaviComponent fills, and still replaces the info text
	/// at offset 1028.
	/// </summary>
	internal unsafe static void ResetNaviComponent(Module1.CCAD3DCabinetView* e, ATL.CStringT* infoString)
	{
		*(int*)((IntPtr)e + 1024) = -500;
		Module1.AssignString((ATL.CStringT*)((IntPtr)e + 1028), infoString);
	}

	/// <summary>
	/// Always subscribes the reload, drawing-shown, mark-not-used and go-to events. The save and
	/// load events are subscribed only when viewerMode is false, so in viewer mode this view
	/// attaches no handler to them.
	/// </summary>
	internal unsafe static void AttachDiagramEvents(Module1.CCAD3DCabinetView* e, DiagramInterface diag, [MarshalAs(UnmanagedType.U1)] bool viewerMode)
	{
		// Offset 1016 holds the delegate map that ties managed handlers to this native view; GetProxy
		// returns the sink whose methods forward events to the view.
		msclr.delegate_map.@internal.delegate_proxy_factory* ptr = (msclr.delegate_map.@internal.delegate_proxy_factory*)((byte*)e + 1016);
		// GetProxy is called once per event with the same delegate map and view, and each handler
		// is a method on the returned proxy.
		diag.ReloadComponents += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnReloadComponents);
		diag.ReloadWires += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnReloadWires);
		diag.ReloadNets += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnReloadNets);
		diag.ReloadCables += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnReloadCables);
		diag.DrawingShown += new EventHandler<EventArgs>(Module1.GetProxy(ptr, e).OnDrawingShown);
		diag.MarkComponentNotUsedOtherPage += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnMarkComponentNotUsedOtherPage);
		diag.MarkWireNotUsedOtherPage += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnMarkWireNotUsedOtherPage);
		diag.MarkCableNotUsedOtherPage += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnMarkCableNotUsedOtherPage);
		diag.GoToComponent += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnGoToComponent);
		diag.GoToWire += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnGoToWire);
		diag.GoToCable += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnGoToCable);
		if (!viewerMode)
		{
			diag.SaveDrawing += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSaveDrawing);
			diag.SaveComponents += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSaveComponents);
			diag.SaveWires += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSaveWires);
			diag.SaveNets += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSaveNets);
			diag.SaveCables += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSaveCables);
			diag.LoadFunctionList += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadFunctionList);
			diag.LoadLocationList += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadLocationList);
			diag.LoadProductList += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadProductList);
			diag.LoadComponents += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadComponents);
			diag.LoadWires += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadWires);
			diag.LoadNets += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadNets);
			diag.LoadCables += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadCables);
			diag.LoadNextComponentsNumber += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadNextComponentsNumber);
			diag.LoadEquipmentBrowser += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadEquipmentBrowser);
			diag.LoadSymbolFromEquipmentDb += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnLoadSymbolFromEquipmentDb);
			diag.SavePrint2DViews += new EventHandler<DiagramInterfaceEventArgs>(Module1.GetProxy(ptr, e).OnSavePrint2DViews);
		}
	}

	/// <summary>
	/// Passes the event's function list to this view's document. The Handle methods below follow
	/// the same path from view to document, passing either one list or the whole event args.
	/// </summary>
	internal unsafe static void HandleLoadFunctionList(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadFunctionList(Module1.GetDocument(h), e.FunctionList);
	}

	internal unsafe static void HandleLoadLocationList(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadLocationList(Module1.GetDocument(h), e.LocationList);
	}

	internal unsafe static void HandleLoadProductList(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadProductList(Module1.GetDocument(h), e.ProductList);
	}

	internal unsafe static void HandleLoadComponents(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadComponents(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleLoadWires(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadWires(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleLoadNets(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadNets(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleLoadCables(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadCables(Module1.GetDocument(h), e);
	}

	/// <summary>
	/// Writes the document's value into NextComponentsNumber on the event args, so the result
	/// reaches the code that raised the event through that same args object.
	/// </summary>
	internal unsafe static void HandleLoadNextComponentsNumber(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		e.NextComponentsNumber = Module1.GetNextComponentsNumber(Module1.GetDocument(h));
	}

	internal unsafe static void HandleLoadEquipmentBrowser(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadEquipmentBrowser(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleLoadSymbolFromEquipmentDb(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.LoadSymbolFromEquipmentDb(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSavePrint2DViews(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SavePrint2DViews(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSaveDrawing(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SaveDrawing(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSaveComponents(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SaveComponents(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSaveWires(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SaveWires(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSaveNets(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SaveNets(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleSaveCables(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.SaveCables(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleReloadComponents(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.ReloadComponents(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleReloadWires(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.ReloadWires(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleReloadNets(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.ReloadNets(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleReloadCables(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.ReloadCables(Module1.GetDocument(h), e);
	}

	/// <summary>
	/// Acts only when the event carries a non-zero PageId and a non-empty ExternalComponentId;
	/// otherwise nothing happens. The sender is cast to DiagramInterface, so a sender of another
	/// type makes the cast throw. A null sender skips only the CloseApplication call. The
	/// application is closed before the document navigates to the component.
	/// </summary>
	internal unsafe static void HandleGoToComponent(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		if (e.PageId != 0L && !string.IsNullOrEmpty(e.ExternalComponentId))
		{
			((DiagramInterface)sender)?.CloseApplication();
			Module1.GoToComponent(Module1.GetDocument(h), e);
		}
	}
}
