/*
 * Drives the document through the diagram's events the way the host does: each test attaches a
 * view holding a new document to a new DiagramInterface, raises events, and checks either the args
 * the handlers filled in or the document's Data. xUnit makes a new instance for each test, so no
 * diagram, view or document is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CADInterface;
using Xunit;

public unsafe class DiagramBridgeTests
{
	private readonly DiagramInterface diagram = new DiagramInterface();
	/// <summary>
	/// A 4-byte block, the size of CCAD3DCabinetDoc, made ready before any test code runs.
	/// </summary>
	private readonly Module1.CCAD3DCabinetDoc* document = Module1.ConstructDocument((Module1.CCAD3DCabinetDoc*)Module1.@new(4U));

	// The host's part: a view made by its runtime class, holding the document, attached to the diagram.
	private void Attach(bool viewerMode)
	{
		Module1.CCAD3DCabinetView* view = ViewTests.NewView();
		*(Module1.CCAD3DCabinetDoc**)((byte*)view + 128) = this.document;
		// Checks that offset 128 of the view is the slot GetDocument reads, which every handler
		// depends on.
		Assert.True(Module1.GetDocument(view) == this.document);
		Module1.AttachDiagramEvents(view, this.diagram, viewerMode);
	}

	/// <summary>
	/// Returns the args so that a test can read what the handlers wrote into them.
	/// </summary>
	private DiagramInterfaceEventArgs Raise(string eventName, long pageId, params string[] items)
	{
		DiagramInterfaceEventArgs e = new DiagramInterfaceEventArgs { PageId = pageId };
		e.Items.AddRange(items);
		this.diagram.Raise(eventName, e);
		return e;
	}

	[Fact]
	public void SavedItemsLoadInPageOrderAndReloadByPage()
	{
		this.Attach(false);
		this.Raise("SaveComponents", 2L, "=P2-K1");
		this.Raise("SaveComponents", 1L, "=P1-K1", "=P1-K2");
		this.Raise("SaveComponents", 1L, "=P1-K3");
		this.Raise("SaveWires", 1L, "W1");
		// Page 1 was saved twice, so only its second list remains, and it loads before page 2 even
		// though page 2 was saved first.
		Assert.Equal(new[] { "=P1-K3", "=P2-K1" }, this.Raise("LoadComponents", 0L).Items);
		Assert.Equal(new[] { "=P2-K1" }, this.Raise("ReloadComponents", 2L).Items);
		Assert.Empty(this.Raise("ReloadComponents", 3L).Items);
		Assert.Equal(new[] { "W1" }, this.Raise("LoadWires", 0L).Items);
		Assert.Equal(new[] { "W1" }, this.Raise("ReloadWires", 1L).Items);
		Assert.Empty(this.Raise("LoadNets", 0L).Items);
	}

	[Fact]
	public void ListsAndNextNumberComeFromTheDesignations()
	{
		this.Attach(false);
		Assert.Equal(1, this.Raise("LoadNextComponentsNumber", 0L).NextComponentsNumber);
		// Worked through: the functions give "=P1" once, since "+C2-X" has none; the locations
		// give "+C1" and "+C2"; the products give "-K3", "-K12" and "-X"; and the trailing digits
		// 3 and 12 make the next number 13.
		this.Raise("SaveComponents", 1L, "=P1+C1-K3", "=P1-K12", "+C2-X");
		DiagramInterfaceEventArgs e = this.Raise("LoadFunctionList", 0L);
		this.diagram.Raise("LoadLocationList", e);
		this.diagram.Raise("LoadProductList", e);
		this.diagram.Raise("LoadNextComponentsNumber", e);
		Assert.Equal(new[] { "=P1" }, e.FunctionList);
		Assert.Equal(new[] { "+C1", "+C2" }, e.LocationList);
		Assert.Equal(new[] { "-K3", "-K12", "-X" }, e.ProductList);
		Assert.Equal(13, e.NextComponentsNumber);
	}

	[Fact]
	public void GoToMakesAnItemOnThePageCurrentAfterClosingTheDiagram()
	{
		this.Attach(false);
		this.Raise("SaveComponents", 1L, "=P1-K1");
		this.Raise("SaveCables", 2L, "C7");
		Module1.CCAD3DCabinetDoc.Data data = Module1.DocumentData(this.document);
		this.diagram.Raise("GoToComponent", new DiagramInterfaceEventArgs { PageId = 1L, ExternalComponentId = "" });
		Assert.False(this.diagram.Closed);
		// Page 2 has no component list, so the diagram closes but nothing becomes current.
		this.diagram.Raise("GoToComponent", new DiagramInterfaceEventArgs { PageId = 2L, ExternalComponentId = "=P1-K1" });
		Assert.True(this.diagram.Closed);
		Assert.Null(data.CurrentId);
		this.diagram.Raise("GoToComponent", new DiagramInterfaceEventArgs { PageId = 1L, ExternalComponentId = "=P1-K1" });
		Assert.Equal("Component 1 =P1-K1", data.CurrentKind + " " + data.CurrentPage + " " + data.CurrentId);
		// W9 was never saved, so the current component stays as it was.
		this.diagram.Raise("GoToWire", new DiagramInterfaceEventArgs { PageId = 1L, ExternalWireId = "W9" });
		Assert.Equal("=P1-K1", data.CurrentId);
		this.diagram.Raise("GoToCable", new DiagramInterfaceEventArgs { PageId = 2L, ExternalCableId = "C7" });
		Assert.Equal("Cable 2 C7", data.CurrentKind + " " + data.CurrentPage + " " + data.CurrentId);
	}

	[Fact]
	public void MarkNotUsedTakesTheItemOffEveryOtherPage()
	{
		this.Attach(false);
		this.Raise("SaveComponents", 1L, "=P1-K1", "=P1-K2");
		this.Raise("SaveComponents", 2L, "=P1-K1");
		this.Raise("SaveWires", 1L, "W1");
		this.Raise("SaveWires", 2L, "W1");
		// Removes =P1-K1 from page 1 only, so the components load as page 1's =P1-K2 and then page
		// 2's =P1-K1; the cable mark finds no cables and changes nothing.
		this.diagram.Raise("MarkComponentNotUsedOtherPage", new DiagramInterfaceEventArgs { PageId = 2L, ExternalComponentId = "=P1-K1" });
		this.diagram.Raise("MarkWireNotUsedOtherPage", new DiagramInterfaceEventArgs { PageId = 1L, ExternalWireId = "W1" });
		this.diagram.Raise("MarkCableNotUsedOtherPage", new DiagramInterfaceEventArgs { PageId = 1L, ExternalCableId = "C1" });
		Assert.Equal(new[] { "=P1-K2", "=P1-K1" }, this.Raise("LoadComponents", 0L).Items);
		Assert.Equal(new[] { "W1" }, this.Raise("LoadWires", 0L).Items);
	}

	[Fact]
	public void EquipmentComesFromTheDatabaseFolder()
	{
		this.Attach(false);
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "Relay.sym"), "relay symbol");
		File.WriteAllText(Path.Combine(folder, "Breaker.txt"), "breaker symbol");
		// The database folder comes from this variable, which stays set after the test; the test
		// expects the products listed by file name without extension, in name order.
		Environment.SetEnvironmentVariable("EQUIPMENT_DB", folder);
		Assert.Equal(new[] { "Breaker", "Relay" }, this.Raise("LoadEquipmentBrowser", 0L).Items);
		DiagramInterfaceEventArgs e = new DiagramInterfaceEventArgs { Product = "Relay" };
		this.diagram.Raise("LoadSymbolFromEquipmentDb", e);
		Assert.Equal("relay symbol", e.Symbol);
		e.Product = "Motor";
		this.diagram.Raise("LoadSymbolFromEquipmentDb", e);
		Assert.Null(e.Symbol);
		Directory.Delete(folder, true);
	}

	[Fact]
	public void ViewerModeReachesTheDocumentOnlyToShowAndReload()
	{
		this.Attach(true);
		this.Raise("SaveComponents", 1L, "=P1-K1");
		this.Raise("SavePrint2DViews", 1L, "Front");
		// Calls the document directly with the SaveDrawing args, so page 1's components become
		// =P1-K2 whatever the SaveComponents event did.
		Module1.SaveComponents(this.document, this.Raise("SaveDrawing", 1L, "=P1-K2"));
		Assert.Equal(new[] { "=P1-K2" }, this.Raise("ReloadComponents", 1L).Items);
		// Nothing was stored by SavePrint2DViews, which shows that in viewer mode this event does
		// not reach the document.
		Assert.Empty(Module1.DocumentPages(this.document, "Print2DView"));
		this.diagram.Raise("DrawingShown", EventArgs.Empty);
		Assert.True(Module1.DocumentData(this.document).DrawingShown);
	}
}
