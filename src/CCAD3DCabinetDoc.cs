/*
 * Keeps the cabinet document's state in a managed Data object, reached through a GCHandle kept in
 * the document's native slot, so every method starts from the native pointer and goes through
 * DocumentData. Items are strings grouped first by kind (Component, Wire, Net, Cable and others)
 * and then by page id, and DocumentPages creates a kind's page table the first time it is asked
 * for. Save replaces one page's list, Load appends every page in ascending page order, Reload
 * appends one page, GoTo records the current item, and MarkNotUsedOtherPage removes an id from the
 * other pages. The function, location and product lists and the next component number are worked
 * out from the component designations each time and are never stored. ConstructDocument must run
 * before any other call, because the rest read the handle it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CADInterface;

internal partial class Module1
{
	// [0] a gcroot slot that holds the document's managed data.
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct CCAD3DCabinetDoc
	{
		internal class Data
		{
			// Each kind's item lists, by page id.
			internal readonly Dictionary<string, SortedDictionary<long, List<string>>> Pages = new Dictionary<string, SortedDictionary<long, List<string>>>();
			/// <summary>
			/// The kind, page and id of the last GoTo that found its item; all three stay at their
			/// defaults until then and are always replaced together.
			/// </summary>
			internal string CurrentKind;
			internal long CurrentPage;
			internal string CurrentId;
			/// <summary>
			/// Set by DrawingShown; nothing in this file clears it.
			/// </summary>
			internal bool DrawingShown;
		}
	}

	internal unsafe static Module1.CCAD3DCabinetDoc* ConstructDocument(Module1.CCAD3DCabinetDoc* e)
	{
		// The slot is read back only after AllocHandle, as a 32-bit value turned into a GCHandle;
		// FromIntPtr throws on a zero value, so this order is required.
		Module1.AllocHandle((gcroot*)e);
		GCHandle slot = GCHandle.FromIntPtr(new IntPtr(*(int*)e));
		slot.Target = new Module1.CCAD3DCabinetDoc.Data();
		return e;
	}

	internal unsafe static Module1.CCAD3DCabinetDoc.Data DocumentData(Module1.CCAD3DCabinetDoc* e)
	{
		return (Module1.CCAD3DCabinetDoc.Data)GCHandle.FromIntPtr(new IntPtr(*(int*)e)).Target;
	}

	internal unsafe static SortedDictionary<long, List<string>> DocumentPages(Module1.CCAD3DCabinetDoc* e, string kind)
	{
		Module1.CCAD3DCabinetDoc.Data data = Module1.DocumentData(e);
		// Asking for a kind that has never been saved still adds an empty table for it, so even
		// read-only calls add entries to Data.Pages.
		if (!data.Pages.TryGetValue(kind, out SortedDictionary<long, List<string>> pages))
		{
			pages = data.Pages[kind] = new SortedDictionary<long, List<string>>();
		}
		return pages;
	}

	internal unsafe static void SaveItems(Module1.CCAD3DCabinetDoc* e, string kind, DiagramInterfaceEventArgs args)
	{
		// The page's list is replaced by a copy, not merged: saving page 1 with K1,K2 and then
		// with K3 leaves only K3, and later changes to args.Items do not reach the document.
		Module1.DocumentPages(e, kind)[args.PageId] = new List<string>(args.Items);
	}

	internal unsafe static void LoadItems(Module1.CCAD3DCabinetDoc* e, string kind, DiagramInterfaceEventArgs args)
	{
		// Appends to args.Items without clearing it, page by page in ascending id because the
		// pages are a SortedDictionary: if page 2 is saved before page 1, page 1's items still
		// load first.
		foreach (List<string> items in Module1.DocumentPages(e, kind).Values)
		{
			args.Items.AddRange(items);
		}
	}

	internal unsafe static void ReloadItems(Module1.CCAD3DCabinetDoc* e, string kind, DiagramInterfaceEventArgs args)
	{
		if (Module1.DocumentPages(e, kind).TryGetValue(args.PageId, out List<string> items))
		{
			args.Items.AddRange(items);
		}
	}

	internal unsafe static void GoToItem(Module1.CCAD3DCabinetDoc* e, string kind, long pageId, string id)
	{
		// Nothing changes unless the id is on that exact page's list; an id saved only on another
		// page, or a page with no list, leaves the current item as it was.
		if (Module1.DocumentPages(e, kind).TryGetValue(pageId, out List<string> items) && items.Contains(id))
		{
			Module1.CCAD3DCabinetDoc.Data data = Module1.DocumentData(e);
			data.CurrentKind = kind;
			data.CurrentPage = pageId;
			data.CurrentId = id;
		}
	}

	internal unsafe static void MarkNotUsedOtherPage(Module1.CCAD3DCabinetDoc* e, string kind, long pageId, string id)
	{
		foreach (KeyValuePair<long, List<string>> page in Module1.DocumentPages(e, kind))
		{
			if (page.Key != pageId)
			{
				// Every copy of the id is removed from every other page, while pageId's own list
				// is left as it is; a page emptied this way keeps its key and reloads as empty.
				page.Value.RemoveAll(item => item == id);
			}
		}
	}

	/// <summary>
	/// For "=P1+C1-K3" and '+', the sign is at 3 and the next sign at 6, which gives "+C1"; the
	/// last aspect runs to the end, so '-' gives "-K3"; only the first occurrence of the sign
	/// counts, and no sign gives null.
	/// </summary>
	internal static string Aspect(string designation, char sign)
	{
		// '=' starts the function, '+' the location, '-' the product aspect, each running to the next sign.
		int start = designation.IndexOf(sign);
		if (start < 0)
		{
			return null;
		}
		int end = designation.IndexOfAny(new char[] { '=', '+', '-' }, start + 1);
		return end < 0 ? designation.Substring(start) : designation.Substring(start, end - start);
	}

	internal unsafe static void LoadAspects(Module1.CCAD3DCabinetDoc* e, char sign, List<string> list)
	{
		// Only component designations feed the lists; each aspect is added once, in first-seen
		// order by page, and entries already in the list also stop new copies.
		foreach (List<string> items in Module1.DocumentPages(e, "Component").Values)
		{
			foreach (string aspect in items.Select(item => Module1.Aspect(item, sign)))
			{
				if (aspect != null && !list.Contains(aspect))
				{
					list.Add(aspect);
				}
			}
		}
	}

	internal unsafe static void LoadFunctionList(Module1.CCAD3DCabinetDoc* e, List<string> functionList)
	{
		Module1.LoadAspects(e, '=', functionList);
	}

	internal unsafe static void LoadLocationList(Module1.CCAD3DCabinetDoc* e, List<string> locationList)
	{
		Module1.LoadAspects(e, '+', locationList);
	}

	internal unsafe static void LoadProductList(Module1.CCAD3DCabinetDoc* e, List<string> productList)
	{
		Module1.LoadAspects(e, '-', productList);
	}

	internal unsafe static int GetNextComponentsNumber(Module1.CCAD3DCabinetDoc* e)
	{
		int highest = 0;
		// The number comes from the trailing digit run of each product aspect: "-K12" gives 12,
		// while "-X" or no product gives nothing; with no components the result is 1, and a digit
		// run beyond int range makes int.Parse throw.
		foreach (string item in Module1.DocumentPages(e, "Component").Values.SelectMany(items => items))
		{
			string product = Module1.Aspect(item, '-') ?? "";
			string digits = new string(product.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
			if (digits != "")
			{
				highest = Math.Max(highest, int.Parse(digits));
			}
		}
		return highest + 1;
	}

	internal unsafe static void LoadComponents(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.LoadItems(e, "Component", args);
	}

	internal unsafe static void LoadWires(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.LoadItems(e, "Wire", args);
	}

	internal unsafe static void LoadNets(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.LoadItems(e, "Net", args);
	}

	internal unsafe static void LoadCables(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.LoadItems(e, "Cable", args);
	}

	internal unsafe static void LoadEquipmentBrowser(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		// The document is not read; the product names come straight from EquipmentDatabase and are
		// appended to args.Items.
		args.Items.AddRange(EquipmentDatabase.Products());
	}

	internal unsafe static void LoadSymbolFromEquipmentDb(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		args.Symbol = EquipmentDatabase.Symbol(args.Product);
	}

	internal unsafe static void SavePrint2DViews(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Print2DView", args);
	}

	internal unsafe static void SaveDrawing(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Drawing", args);
	}

	internal unsafe static void SaveComponents(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Component", args);
	}

	internal unsafe static void SaveWires(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Wire", args);
	}

	internal unsafe static void SaveNets(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Net", args);
	}

	internal unsafe static void SaveCables(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.SaveItems(e, "Cable", args);
	}

	internal unsafe static void ReloadComponents(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.ReloadItems(e, "Component", args);
	}

	internal unsafe static void ReloadWires(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.ReloadItems(e, "Wire", args);
	}

	internal unsafe static void ReloadNets(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.ReloadItems(e, "Net", args);
	}

	internal unsafe static void ReloadCables(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.ReloadItems(e, "Cable", args);
	}

	internal unsafe static void GoToComponent(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.GoToItem(e, "Component", args.PageId, args.ExternalComponentId);
	}

	internal unsafe static void GoToWire(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.GoToItem(e, "Wire", args.PageId, args.ExternalWireId);
	}

	internal unsafe static void GoToCable(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.GoToItem(e, "Cable", args.PageId, args.ExternalCableId);
	}

	internal unsafe static void MarkComponentNotUsedOtherPage(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.MarkNotUsedOtherPage(e, "Component", args.PageId, args.ExternalComponentId);
	}

	internal unsafe static void MarkWireNotUsedOtherPage(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.MarkNotUsedOtherPage(e, "Wire", args.PageId, args.ExternalWireId);
	}

	internal unsafe static void MarkCableNotUsedOtherPage(Module1.CCAD3DCabinetDoc* e, DiagramInterfaceEventArgs args)
	{
		Module1.MarkNotUsedOtherPage(e, "Cable", args.PageId, args.ExternalCableId);
	}

	internal unsafe static void DrawingShown(Module1.CCAD3DCabinetDoc* e, EventArgs args)
	{
		Module1.DocumentData(e).DrawingShown = true;
	}
}
