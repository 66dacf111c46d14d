// Stand-in for the diagram application's interface: the events that the cabinet view subscribes,
// Raise, with which the host fires one by name with the diagram as sender, and CloseApplication,
// which only notes that the diagram closed.
using System;
using System.Collections.Generic;
using System.Reflection;

// The events are raised through Raise, by name.
#pragma warning disable CS0067

namespace CADInterface
{
	public class DiagramInterface
	{
		public event EventHandler<EventArgs> DrawingShown;

		public event EventHandler<DiagramInterfaceEventArgs> ReloadComponents, ReloadWires, ReloadNets, ReloadCables,
			MarkComponentNotUsedOtherPage, MarkWireNotUsedOtherPage, MarkCableNotUsedOtherPage, GoToComponent, GoToWire, GoToCable,
			SaveDrawing, SaveComponents, SaveWires, SaveNets, SaveCables, LoadFunctionList, LoadLocationList, LoadProductList,
			LoadComponents, LoadWires, LoadNets, LoadCables, LoadNextComponentsNumber, LoadEquipmentBrowser,
			LoadSymbolFromEquipmentDb, SavePrint2DViews;

		public bool Closed { get; private set; }

		public void CloseApplication()
		{
			this.Closed = true;
		}

		public void Raise(string eventName, EventArgs e)
		{
			// A field-like event keeps its handlers in a private field of the same name.
			Delegate handlers = (Delegate)typeof(DiagramInterface).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
			try
			{
				handlers?.DynamicInvoke(this, e);
			}
			catch (TargetInvocationException exception)
			{
				throw exception.InnerException;
			}
		}
	}

	public class DiagramInterfaceEventArgs : EventArgs
	{
		public long PageId { get; set; }
		public string ExternalComponentId { get; set; }
		public string ExternalWireId { get; set; }
		public string ExternalCableId { get; set; }
		public string Product { get; set; }
		public string Symbol { get; set; }
		public List<string> FunctionList { get; } = new List<string>();
		public List<string> LocationList { get; } = new List<string>();
		public List<string> ProductList { get; } = new List<string>();
		public List<string> Items { get; } = new List<string>();
		public int NextComponentsNumber { get; set; }
	}
}
