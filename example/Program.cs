// The start: does the host's part (the MFC framework and the diagram's user) and prints what the
// cabinet document answers. Usage: Security.exe [/viewer] designation...
using System;
using System.Linq;
using CADInterface;

internal static class Program
{
	private unsafe static int Main(string[] args)
	{
		// "/viewer" counts only as the first argument; every other argument is a designation, as
		// is every argument when it is absent.
		bool viewerMode = args.Length > 0 && args[0] == "/viewer";
		string[] designations = viewerMode ? args.Skip(1).ToArray() : args;
		Module1.InitializeMessageMap();
		Module1.RegisterCleanup();
		// The view is made through the runtime class's create-function pointer, cast back to a
		// function returning CObject*, as MFC's dynamic creation does.
		Module1.CCAD3DCabinetView* view = (Module1.CCAD3DCabinetView*)((delegate*<Module1.CObject*>)Module1.GetThisClass()->m_pfnCreateObject)();
		// The document gets a raw block of its own size, ConstructDocument puts its managed data
		// behind it, and the next line stores it in the view's document slot at offset 128, where
		// the handlers find it.
		Module1.CCAD3DCabinetDoc* document = Module1.ConstructDocument((Module1.CCAD3DCabinetDoc*)Module1.@new((uint)sizeof(Module1.CCAD3DCabinetDoc)));
		*(Module1.CCAD3DCabinetDoc**)((IntPtr)view + 128) = document;
		DiagramInterface diagram = new DiagramInterface();
		Module1.AttachDiagramEvents(view, diagram, viewerMode);

		// Every designation is saved as a component of page 1, and all of the list queries below
		// are worked out from these components.
		DiagramInterfaceEventArgs save = new DiagramInterfaceEventArgs { PageId = 1L };
		save.Items.AddRange(designations);
		diagram.Raise("SaveComponents", save);
		// One args object collects all four list answers, because each handler fills a separate
		// field of it.
		DiagramInterfaceEventArgs lists = new DiagramInterfaceEventArgs();
		diagram.Raise("LoadFunctionList", lists);
		diagram.Raise("LoadLocationList", lists);
		diagram.Raise("LoadProductList", lists);
		diagram.Raise("LoadNextComponentsNumber", lists);
		DiagramInterfaceEventArgs reload = new DiagramInterfaceEventArgs { PageId = 1L };
		diagram.Raise("ReloadComponents", reload);
		DiagramInterfaceEventArgs equipment = new DiagramInterfaceEventArgs();
		diagram.Raise("LoadEquipmentBrowser", equipment);
		// With no designations, FirstOrDefault gives null as the id.
		diagram.Raise("GoToComponent", new DiagramInterfaceEventArgs { PageId = 1L, ExternalComponentId = designations.FirstOrDefault() });
		Module1.CDC dc = default(Module1.CDC);
		Module1.OnDraw(view, &dc);

		Module1.CCAD3DCabinetDoc.Data data = Module1.DocumentData(document);
		Console.WriteLine("Functions: " + string.Join(",", lists.FunctionList));
		Console.WriteLine("Locations: " + string.Join(",", lists.LocationList));
		Console.WriteLine("Products: " + string.Join(",", lists.ProductList));
		Console.WriteLine("Next component number: " + lists.NextComponentsNumber);
		Console.WriteLine("Components on page 1: " + string.Join(",", reload.Items));
		Console.WriteLine("Equipment: " + string.Join(",", equipment.Items));
		Console.WriteLine("Diagram closed: " + diagram.Closed);
		// CurrentId stays null unless GoToComponent found the id on page 1's component list.
		Console.WriteLine("Current item: " + (data.CurrentId == null ? "none" : data.CurrentKind + " " + data.CurrentId + " on page " + data.CurrentPage));
		Console.WriteLine("Drawn: " + (dc.m_drawnBy == (IntPtr)view));
		return 0;
	}
}
