/*
 * Gives the cabinet view its native layout, an MFC-style runtime class and message map, and the
 * handlers that carry diagram events to the document. A delegate_proxy_type holds the view's
 * address and passes each event to a Handle method, which gets the document with GetDocument and
 * calls the matching document method. The runtime class and the message map are process-wide
 * statics made on demand; FreeMessageMap releases the map and clears messageMapBuilt so that
 * BuildMessageMap can make it again. The wire and cable GoTo handlers filter events and close the
 * diagram before reaching the document, while the other handlers pass every event straight on.
 */
using System;
using System.Runtime.InteropServices;
using CADInterface;

internal partial class Module1
{
	/// <summary>
	/// BuildMessageMap checks this before it builds, and FreeMessageMap sets it back to false.
	/// </summary>
	internal static bool messageMapBuilt;

	/// <summary>
	/// Null until BuildMessageMap runs and null again after FreeMessageMap, so GetThisMessageMap
	/// can return null.
	/// </summary>
	private unsafe static Module1.AFX_MSGMAP* messageMap;

	/// <summary>
	/// Made once by ViewRuntimeClass and never freed in this file.
	/// </summary>
	private unsafe static Module1.CRuntimeClass* classCCAD3DCabinetView;

	// [32] window handle, [128] document, [1016] delegate map, [1024] navigation component, [1028] info.
	[StructLayout(LayoutKind.Sequential, Size = 1032)]
	internal struct CCAD3DCabinetView
	{
		// The delegate map's proxy: each diagram event goes to the view's handler of the same name.
		internal unsafe class delegate_proxy_type
		{
			/// <summary>
			/// Holds only the view's address: the proxy neither owns nor checks it, so the view
			/// block must stay allocated for as long as the diagram can still raise events to this
			/// proxy.
			/// </summary>
			private readonly Module1.CCAD3DCabinetView* m_p_native_target;

			internal delegate_proxy_type(Module1.CCAD3DCabinetView* pNativeTarget)
			{
				this.m_p_native_target = pNativeTarget;
			}

			public void OnReloadComponents(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleReloadComponents(this.m_p_native_target, sender, e);
			}

			public void OnReloadWires(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleReloadWires(this.m_p_native_target, sender, e);
			}

			public void OnReloadNets(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleReloadNets(this.m_p_native_target, sender, e);
			}

			public void OnReloadCables(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleReloadCables(this.m_p_native_target, sender, e);
			}

			/// <summary>
			/// The only handler that takes plain EventArgs, so DrawingShown can be raised with
			/// EventArgs.Empty.
			/// </summary>
			public void OnDrawingShown(object sender, EventArgs e)
			{
				Module1.HandleDrawingShown(this.m_p_native_target, sender, e);
			}

			public void OnMarkComponentNotUsedOtherPage(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleMarkComponentNotUsedOtherPage(this.m_p_native_target, sender, e);
			}

			public void OnMarkWireNotUsedOtherPage(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleMarkWireNotUsedOtherPage(this.m_p_native_target, sender, e);
			}

			public void OnMarkCableNotUsedOtherPage(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleMarkCableNotUsedOtherPage(this.m_p_native_target, sender, e);
			}

			public void OnGoToComponent(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleGoToComponent(this.m_p_native_target, sender, e);
			}

			public void OnGoToWire(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleGoToWire(this.m_p_native_target, sender, e);
			}

			public void OnGoToCable(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleGoToCable(this.m_p_native_target, sender, e);
			}

			public void OnSaveDrawing(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSaveDrawing(this.m_p_native_target, sender, e);
			}

			public void OnSaveComponents(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSaveComponents(this.m_p_native_target, sender, e);
			}

			public void OnSaveWires(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSaveWires(this.m_p_native_target, sender, e);
			}

			public void OnSaveNets(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSaveNets(this.m_p_native_target, sender, e);
			}

			public void OnSaveCables(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSaveCables(this.m_p_native_target, sender, e);
			}

			public void OnLoadFunctionList(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadFunctionList(this.m_p_native_target, sender, e);
			}

			public void OnLoadLocationList(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadLocationList(this.m_p_native_target, sender, e);
			}

			public void OnLoadProductList(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadProductList(this.m_p_native_target, sender, e);
			}

			public void OnLoadComponents(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadComponents(this.m_p_native_target, sender, e);
			}

			public void OnLoadWires(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadWires(this.m_p_native_target, sender, e);
			}

			public void OnLoadNets(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadNets(this.m_p_native_target, sender, e);
			}

			public void OnLoadCables(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadCables(this.m_p_native_target, sender, e);
			}

			public void OnLoadNextComponentsNumber(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadNextComponentsNumber(this.m_p_native_target, sender, e);
			}

			public void OnLoadEquipmentBrowser(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadEquipmentBrowser(this.m_p_native_target, sender, e);
			}

			public void OnLoadSymbolFromEquipmentDb(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleLoadSymbolFromEquipmentDb(this.m_p_native_target, sender, e);
			}

			public void OnSavePrint2DViews(object sender, DiagramInterfaceEventArgs e)
			{
				Module1.HandleSavePrint2DViews(this.m_p_native_target, sender, e);
			}
		}
	}

	/// <summary>
	/// Fills each slot of the layout: no window handle yet; a null document, which the host must
	/// store at offset 128 before any handler runs; a handle slot at 1016 for the delegate map;
	/// -500 in the navigation component slot; and an empty string at 1028.
	/// </summary>
	internal unsafe static Module1.CCAD3DCabinetView* ConstructView(Module1.CCAD3DCabinetView* e)
	{
		*(int*)((IntPtr)e + 32) = 0;
		*(Module1.CCAD3DCabinetDoc**)((IntPtr)e + 128) = null;
		Module1.AllocHandle((gcroot*)((IntPtr)e + 1016));
		*(int*)((IntPtr)e + 1024) = -500;
		Module1.ConstructString((ATL.CStringT*)((IntPtr)e + 1028));
		return e;
	}

	internal unsafe static Module1.CRuntimeClass* ViewRuntimeClass()
	{
		// Made on first use and kept for the life of the process, like MFC's static class object.
		if (Module1.classCCAD3DCabinetView == null)
		{
			// The first call allocates the class with the view's size of 1032 bytes, its name as
			// an unmanaged UTF-16 string, and CreateObject as the factory; later calls return the
			// same block.
			Module1.CRuntimeClass* runtimeClass = (Module1.CRuntimeClass*)Module1.@new((uint)sizeof(Module1.CRuntimeClass));
			runtimeClass->m_lpszClassName = (char*)Marshal.StringToHGlobalUni("CCAD3DCabinetView");
			runtimeClass->m_nObjectSize = sizeof(Module1.CCAD3DCabinetView);
			// Stored as a raw address, so callers such as Program cast it back to
			// delegate*<CObject*> before calling it.
			runtimeClass->m_pfnCreateObject = (IntPtr)(delegate*<Module1.CObject*>)(&CreateObject);
			Module1.classCCAD3DCabinetView = runtimeClass;
		}
		return Module1.classCCAD3DCabinetView;
	}

	internal unsafe static void BuildMessageMap()
	{
		if (!Module1.messageMapBuilt)
		{
			// The view's message handlers are not in this module, so the entry table holds only the
			// zeroed end marker; the base map is the CAD system's, so the link stays empty.
			Module1.AFX_MSGMAP* map = (Module1.AFX_MSGMAP*)Module1.@new((uint)sizeof(Module1.AFX_MSGMAP));
			map->lpEntries = (IntPtr)Module1.@new(24U);
			Module1.messageMap = map;
		}
	}

	internal unsafe static Module1.AFX_MSGMAP* GetThisMessageMap()
	{
		return Module1.messageMap;
	}

	internal unsafe static void FreeMessageMap()
	{
		// The entries are freed through the map before the map itself, because the map holds their
		// only pointer; a second call finds null and only resets the flag.
		if (Module1.messageMap != null)
		{
			Module1.@delete((void*)Module1.messageMap->lpEntries);
			Module1.@delete(Module1.messageMap);
			Module1.messageMap = null;
		}
		Module1.messageMapBuilt = false;
	}

	internal unsafe static void HandleDrawingShown(Module1.CCAD3DCabinetView* h, object sender, EventArgs e)
	{
		// The sender is ignored; the only change is the document's DrawingShown flag.
		Module1.DrawingShown(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleMarkComponentNotUsedOtherPage(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		// The mark handlers apply no checks: an id that is on no page, or a kind with no pages
		// yet, only adds an empty table and removes nothing.
		Module1.MarkComponentNotUsedOtherPage(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleMarkWireNotUsedOtherPage(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.MarkWireNotUsedOtherPage(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleMarkCableNotUsedOtherPage(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		Module1.MarkCableNotUsedOtherPage(Module1.GetDocument(h), e);
	}

	internal unsafe static void HandleGoToWire(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		// HandleGoToComponent's rule: only with a page id and a wire id is the diagram closed first.
		if (e.PageId != 0L && !string.IsNullOrEmpty(e.ExternalWireId))
		{
			((DiagramInterface)sender)?.CloseApplication();
			Module1.GoToWire(Module1.GetDocument(h), e);
		}
	}

	internal unsafe static void HandleGoToCable(Module1.CCAD3DCabinetView* h, object sender, DiagramInterfaceEventArgs e)
	{
		// A PageId of 0 or an empty cable id drops the event without touching the diagram or the
		// document.
		if (e.PageId != 0L && !string.IsNullOrEmpty(e.ExternalCableId))
		{
			((DiagramInterface)sender)?.CloseApplication();
			Module1.GoToCable(Module1.GetDocument(h), e);
		}
	}
}
