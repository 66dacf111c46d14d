/*
 * Exercises the module's helper layer through Module1 directly: handle slots, string comparison,
 * bounds-checked array access, map upserts, pair and assoc construction, and archive
 * serialization. Every object is raw memory from Module1.@new cast to the native type, so the
 * tests set fields by byte offset and read counts back the same way. Serialization tests store
 * into a MemoryStream through a CArchive in mode 0, rewind, then load through mode 1 and compare
 * the bytes or values. Failing loads are checked by the CArchiveException cause code, and bad
 * indexes and null buffers by CInvalidArgException.
 */
using System.IO;
using Xunit;

internal unsafe static class Native
{
	// A NUL-terminated copy of the text on the module's heap.
	internal static char* Text(string text)
	{
		char* copy = (char*)Module1.@new((uint)(text.Length * 2 + 2));
		for (int i = 0; i < text.Length; i++)
		{
			copy[i] = text[i];
		}
		return copy;
	}

	/// <summary>
	/// Copies length bytes from native memory into a managed array so whole buffers can be compared
	/// with Assert.Equal.
	/// </summary>
	internal static byte[] Bytes(byte* data, int length)
	{
		byte[] bytes = new byte[length];
		System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)data, bytes, 0, length);
		return bytes;
	}
}

public unsafe class ModuleHelperTests
{
	[Fact]
	public void AllocHandleThenFreeHandleLeavesTheSlotEmpty()
	{
		// A four-byte slot is enough for the handle, which is read back as a single int.
		gcroot* slot = (gcroot*)Module1.@new(4U);
		Module1.AllocHandle(slot);
		// AllocHandle must write a nonzero handle into the slot, and FreeHandle must clear it back
		// to zero.
		Assert.NotEqual(0, *(int*)slot);
		Module1.FreeHandle(slot);
		Assert.Equal(0, *(int*)slot);
	}

	[Fact]
	public void StringsCompareByTheirExactText()
	{
		ATL.CStringT* left = Module1.ConstructString((ATL.CStringT*)Module1.@new(4U), Native.Text("Cabinet"));
		ATL.CStringT* same = Module1.ConstructString((ATL.CStringT*)Module1.@new(4U), Native.Text("Cabinet"));
		ATL.CStringT* lower = Module1.ConstructString((ATL.CStringT*)Module1.@new(4U), Native.Text("cabinet"));
		// StringEquals is case sensitive and accepts either a raw char pointer or another string
		// object.
		Assert.True(Module1.StringEquals(left, Native.Text("Cabinet")));
		Assert.False(Module1.StringEquals(left, Native.Text("cabinet")));
		Assert.True(Module1.StringEquals(left, same));
		Assert.False(Module1.StringEquals(left, lower));
		char* key = Native.Text("Cabinet");
		// CompareStringKeys returns 1 on an exact match and 0 otherwise; "Cab" is a prefix of
		// "Cabinet" yet still yields 0, so the whole key must match.
		Assert.Equal(1, Module1.CompareStringKeys(left, &key));
		key = Native.Text("Cab");
		Assert.Equal(0, Module1.CompareStringKeys(left, &key));
	}

	[Fact]
	public void StringArrayElementsAreReachedWithinTheCount()
	{
		// The array header is 20 bytes; the test sets its element pointer at offset 4 and its
		// count at offset 8 by hand, so the two strings in data become its contents.
		CStringCArray* array = (CStringCArray*)Module1.@new(20U);
		ATL.CStringT* data = (ATL.CStringT*)Module1.@new(8U);
		Module1.ConstructString(data, Native.Text("A"));
		Module1.ConstructString(data + 1, Native.Text("B"));
		*(int*)((byte*)array + 4) = (int)data;
		*(int*)((byte*)array + 8) = 2;
		// Size and count both read back the 2 written at offset 8.
		Assert.Equal(2, Module1.GetStringArraySize(array));
		Assert.Equal(2, Module1.GetStringArrayCount(array));
		Assert.True(Module1.StringEquals(Module1.StringArrayElementAt(array, 1), Native.Text("B")));
		// Valid indexes run from 0 to count minus one, so 2 and -1 both throw.
		Assert.Throws<CInvalidArgException>(() => Module1.StringArrayElementAt(array, 2));
		Assert.Throws<CInvalidArgException>(() => Module1.StringArrayElementAt(array, -1));
	}

	[Fact]
	public void PointArrayGrowsOnSetAtGrowAndSerializes()
	{
		CPointArray* points = (CPointArray*)Module1.@new(20U);
		WPt* point = (WPt*)Module1.@new(16U);
		*point = new WPt { x = 1.5, y = -2.0 };
		// Setting index 2 on an empty array grows it to three points, and the new slots 0 and 1
		// read as zero.
		Module1.PointArraySetAtGrow(points, 2, point);
		Assert.Equal(3, Module1.GetPointArraySize(points));
		Assert.Equal(0.0, Module1.PointArrayGetAt(points, 1)->x);
		Assert.Equal(-2.0, Module1.PointArrayElementAt(points, 2)->y);
		// A negative index throws even on the growing setter, while reads at or past the size, 3
		// here, throw on both GetAt and ElementAt.
		Assert.Throws<CInvalidArgException>(() => Module1.PointArraySetAtGrow(points, -1, point));
		Assert.Throws<CInvalidArgException>(() => Module1.PointArrayGetAt(points, 3));
		Assert.Throws<CInvalidArgException>(() => Module1.PointArrayElementAt(points, 3));

		MemoryStream stream = new MemoryStream();
		CArchive store = new CArchive(stream, 0);
		// The same SerializePointArray call stores or loads depending on the archive's mode, so
		// the copy comes back with size 3 and the point at index 2.
		Module1.SerializePointArray(points, &store);
		stream.Position = 0L;
		CArchive load = new CArchive(stream, 1);
		CPointArray* copy = (CPointArray*)Module1.@new(20U);
		Module1.SerializePointArray(copy, &load);
		Assert.Equal(3, Module1.GetPointArraySize(copy));
		Assert.Equal(1.5, Module1.PointArrayGetAt(copy, 2)->x);
	}

	[Fact]
	public void DoubleArrayLoadsItsCountThenItsElements()
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// The stream holds a four-byte count followed by that many eight-byte doubles: 4 + 2 * 8 =
		// 20 bytes.
		writer.Write(2);
		writer.Write(0.25);
		writer.Write(4.0);
		stream.Position = 0L;
		CArchive load = new CArchive(stream, 1);
		CDoubleArray* doubles = (CDoubleArray*)Module1.@new(20U);
		Module1.SerializeDoubleArray(doubles, &load);
		Assert.Equal(0.25, *Module1.DoubleArrayGetAt(doubles, 0));
		Assert.Equal(4.0, *Module1.DoubleArrayElementAt(doubles, 1));
		Assert.Throws<CInvalidArgException>(() => Module1.DoubleArrayGetAt(doubles, 2));

		MemoryStream stored = new MemoryStream();
		CArchive store = new CArchive(stored, 0);
		Module1.SerializeDoubleArray(doubles, &store);
		// Storing the loaded array must reproduce the input byte for byte, so load and store share
		// one layout.
		Assert.Equal(stream.ToArray(), stored.ToArray());

		// No count, then a count with too few elements.
		CArchive empty = new CArchive(new MemoryStream(), 1);
		CArchive* emptyLoad = &empty;
		// An empty stream fails on the count itself, and a count of 2 followed by only three bytes
		// fails on the first double; both report cause code 3.
		Assert.Equal(3, Assert.Throws<CArchiveException>(() => Module1.SerializeDoubleArray(doubles, emptyLoad)).m_cause);
		CArchive truncated = new CArchive(new MemoryStream(new byte[] { 2, 0, 0, 0, 1, 2, 3 }), 1);
		CArchive* truncatedLoad = &truncated;
		Assert.Equal(3, Assert.Throws<CArchiveException>(() => Module1.SerializeDoubleArray(doubles, truncatedLoad)).m_cause);
	}

	[Fact]
	public void DataArrayLoadsItsSlotsAndCountsItems()
	{
		// The layout is a four-byte count of 2, then two four-byte slots holding 7 and 9.
		CArchive load = new CArchive(new MemoryStream(new byte[] { 2, 0, 0, 0, 7, 0, 0, 0, 9, 0, 0, 0 }), 1);
		CDataArray* data = (CDataArray*)Module1.@new(20U);
		Module1.SerializeDataArray(data, &load);
		Assert.Equal(7, *(int*)Module1.DataArrayGetAt(data, 0));
		Assert.Equal(9, *(int*)Module1.DataArrayElementAt(data, 1));
		Assert.Throws<CInvalidArgException>(() => Module1.DataArrayGetAt(data, 2));
		MemoryStream stored = new MemoryStream();
		CArchive store = new CArchive(stored, 0);
		Module1.SerializeDataArray(data, &store);
		// Storing writes the count plus two slots: 4 + 2 * 4 = 12 bytes.
		Assert.Equal(12, stored.Length);

		CItemArray* items = (CItemArray*)Module1.@new(20U);
		*(int*)((byte*)items + 8) = 4;
		// GetItemCount returns the int at offset 8 of the item array, which is set directly above.
		Assert.Equal(4, Module1.GetItemCount(items));
	}

	[Fact]
	public void MapsKeepOneEntryPerKeyWithTheNewerValue()
	{
		CShortMap* shortMap = (CShortMap*)Module1.@new(28U);
		// Setting key 5 twice replaces the value instead of adding a second entry, so the map ends
		// with keys 5 and 6 only.
		Module1.SetShortMapValue(shortMap, 5, 1);
		Module1.SetShortMapValue(shortMap, 5, 2);
		Module1.SetShortMapValue(shortMap, 6, 3);
		Assert.Equal(2, Module1.GetShortMapCount(shortMap));
		Assert.Equal(2, *Module1.ShortMapItem(shortMap, 5));
		CIntShortMap* intShortMap = (CIntShortMap*)Module1.@new(28U);
		Module1.SetIntShortMapValue(intShortMap, 5, 1);
		Module1.SetIntShortMapValue(intShortMap, 5, 2);
		// Offset 12 holds the entry count in each map type; it is read directly where the test
		// uses no count getter.
		Assert.Equal(1, *(int*)((byte*)intShortMap + 12));
		Assert.Equal(2, *Module1.IntShortMapItem(intShortMap, 5));
		CBoolMap* boolMap = (CBoolMap*)Module1.@new(28U);
		Module1.SetBoolMapValue(boolMap, 5, true);
		Module1.SetBoolMapValue(boolMap, 5, false);
		Assert.Equal(1, Module1.GetBoolMapCount(boolMap));
		Assert.False(*Module1.BoolMapItem(boolMap, 5));
		CIntStringMap* intStringMap = (CIntStringMap*)Module1.@new(28U);
		Module1.SetIntStringMapValue(intStringMap, 5, Native.Text("a"));
		Module1.SetIntStringMapValue(intStringMap, 5, Native.Text("b"));
		Assert.Equal(1, Module1.GetIntStringMapCount(intStringMap));
		Assert.True(Module1.StringEquals(Module1.IntStringMapItem(intStringMap, 5), Native.Text("b")));

		// String keys match by text, whatever buffer holds them.
		CStringShortMap* stringShortMap = (CStringShortMap*)Module1.@new(28U);
		Module1.SetStringShortMapValue(stringShortMap, Native.Text("K1"), 1);
		Module1.SetStringShortMapValue(stringShortMap, Native.Text("K1"), 2);
		Assert.Equal(1, *(int*)((byte*)stringShortMap + 12));
		Assert.Equal(2, *Module1.StringShortMapItem(stringShortMap, Native.Text("K1")));
		CDoubleMap* doubleMap = (CDoubleMap*)Module1.@new(28U);
		Module1.SetDoubleMapValue(doubleMap, Native.Text("K1"), 1.0);
		Module1.SetDoubleMapValue(doubleMap, Native.Text("K1"), 2.5);
		Assert.Equal(1, *(int*)((byte*)doubleMap + 12));
		Assert.Equal(2.5, *Module1.DoubleMapItem(doubleMap, Native.Text("K1")));
		CStringArrayMap* arrayMap = (CStringArrayMap*)Module1.@new(28U);
		// A new map has a null start position; after one insert it becomes the value -1 that the
		// test expects.
		Assert.True(Module1.GetStringArrayMapStartPosition(arrayMap) == null);
		// The map keeps the pointer values as given and does not dereference them here, so the
		// newer one, 0x200, is what the item lookup returns.
		Module1.SetStringArrayMapValue(arrayMap, Native.Text("K1"), (CStringArray*)0x100);
		Module1.SetStringArrayMapValue(arrayMap, Native.Text("K1"), (CStringArray*)0x200);
		Assert.Equal(1, *(int*)((byte*)arrayMap + 12));
		Assert.Equal(0x200, *Module1.StringArrayMapItem(arrayMap, Native.Text("K1")));
		Assert.True(Module1.GetStringArrayMapStartPosition(arrayMap) == (__POSITION*)(-1));
		CStringMap* stringMap = (CStringMap*)Module1.@new(28U);
		Assert.True(Module1.GetStringMapStartPosition(stringMap) == null);
		Module1.SetStringMapValue(stringMap, Native.Text("K1"), Native.Text("a"));
		Module1.SetStringMapValue(stringMap, Native.Text("K1"), Native.Text("b"));
		Assert.Equal(1, *(int*)((byte*)stringMap + 12));
		Assert.True(Module1.StringEquals(Module1.StringMapItem(stringMap, Native.Text("K1")), Native.Text("b")));
		Assert.True(Module1.GetStringMapStartPosition(stringMap) == (__POSITION*)(-1));
	}

	[Fact]
	public void PairsAndAssocsHoldTheirKeysAndIntsCompareForEquality()
	{
		byte* entry = (byte*)Module1.@new(16U);
		int* nine = (int*)Module1.@new(4U);
		*nine = 9;
		// The pair lays out an int key at offset 0 and a string at offset 4 that starts empty.
		Module1.ConstructIntStringMapPair((CIntStringMap.CPair*)entry, 9);
		Assert.Equal(1, Module1.CompareIntKeys((int*)entry, nine));
		Assert.True(Module1.StringEquals((ATL.CStringT*)(entry + 4), Native.Text("")));
		Module1.DestroyIntStringMapPair((CIntStringMap.CPair*)entry);
		// The DoubleMap assoc puts its string key at offset 0, reusing the same 16 bytes after the
		// previous pair is destroyed.
		Module1.ConstructDoubleMapAssoc((CDoubleMap.CAssoc*)entry, Native.Text("K"));
		Assert.True(Module1.StringEquals((ATL.CStringT*)entry, Native.Text("K")));
		Module1.DestroyDoubleMapAssoc((CDoubleMap.CAssoc*)entry);
		Module1.ConstructShortMapPair((CShortMap.CPair*)entry, 8);
		// CompareInts returns 0 for 8 against 9, and a null pointer passed to either compare
		// throws CInvalidArgException.
		Assert.Equal(0, Module1.CompareInts((int*)entry, nine));
		Assert.Throws<CInvalidArgException>(() => Module1.CompareInts(null, nine));
		Assert.Throws<CInvalidArgException>(() => Module1.CompareStringKeys(null, (char**)nine));
	}

	[Fact]
	public void ElementsStoredThroughAnArchiveLoadBackTheSame()
	{
		byte* source = (byte*)Module1.@new(32U);
		for (int i = 0; i < 32; i++)
		{
			// Each byte gets i * 7 + 1, so any misplaced or dropped byte changes the compared
			// buffers.
			source[i] = (byte)(i * 7 + 1);
		}
		MemoryStream stream = new MemoryStream();
		CArchive store = new CArchive(stream, 0);
		// Each call covers the same 32 bytes: 2 points of 16, 16 shorts of 2, 8 ints of 4, 4
		// doubles of 8, two runs of 8 pointers of 4, and 32 one-byte bools.
		Module1.SerializePoints(&store, (WPt*)source, 2);
		Module1.SerializeShorts(&store, (short*)source, 16);
		Module1.SerializeInts(&store, (int*)source, 8);
		Module1.SerializeDoubles(&store, (double*)source, 4);
		Module1.SerializeDataPointers(&store, (CData**)source, 8);
		Module1.SerializeStringArrayPointers(&store, (CStringArray**)source, 8);
		Module1.SerializeBools(&store, (bool*)source, 32);
		// A null buffer with a count of 0 writes nothing, so the total is 7 * 32 = 224 bytes.
		Module1.SerializeInts(&store, null, 0);
		Assert.Equal(7 * 32, stream.Length);

		stream.Position = 0L;
		CArchive load = new CArchive(stream, 1);
		byte*[] targets = new byte*[7];
		for (int i = 0; i < 7; i++)
		{
			targets[i] = (byte*)Module1.@new(32U);
		}
		Module1.SerializePoints(&load, (WPt*)targets[0], 2);
		Module1.SerializeShorts(&load, (short*)targets[1], 16);
		Module1.SerializeInts(&load, (int*)targets[2], 8);
		Module1.SerializeDoubles(&load, (double*)targets[3], 4);
		Module1.SerializeDataPointers(&load, (CData**)targets[4], 8);
		Module1.SerializeStringArrayPointers(&load, (CStringArray**)targets[5], 8);
		Module1.SerializeBools(&load, (bool*)targets[6], 32);
		// Every element type must round-trip the source bytes unchanged.
		foreach (byte* target in targets)
		{
			Assert.Equal(Native.Bytes(source, 32), Native.Bytes(target, 32));
		}

		// Past the end, and a count with no buffer.
		CArchive* loading = &load;
		CArchive* storing = &store;
		// The load archive is already at the end of the stream, so even one bool fails with cause
		// code 3, and a nonzero count with a null buffer throws CInvalidArgException.
		Assert.Equal(3, Assert.Throws<CArchiveException>(() => Module1.SerializeBools(loading, (bool*)source, 1)).m_cause);
		Assert.Throws<CInvalidArgException>(() => Module1.SerializeShorts(storing, null, 1));
	}
}
