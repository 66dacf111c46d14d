/*
 * Checks the cabinet view class built by Module1: its runtime class creates an instance, the
 * navigation component fields are set and reset, the message map is cached until freed, window
 * enabling goes through the window handle, and drawing goes through the device context. Views come
 * from the runtime class's factory, and their fields are read at fixed byte offsets within the
 * 1032-byte object.
 */
using System;
using Xunit;

public unsafe class ViewTests
{
	internal static Module1.CCAD3DCabinetView* NewView()
	{
		// m_pfnCreateObject is called as a parameterless function returning a CObject pointer,
		// which is then cast to the view type.
		return (Module1.CCAD3DCabinetView*)((delegate*<Module1.CObject*>)Module1.GetThisClass()->m_pfnCreateObject)();
	}

	[Fact]
	public void TheRuntimeClassCreatesAReadyView()
	{
		Module1.CRuntimeClass* runtimeClass = Module1.GetThisClass();
		Assert.Equal("CCAD3DCabinetView", new string(runtimeClass->m_lpszClassName));
		Assert.Equal(1032, runtimeClass->m_nObjectSize);
		Module1.CCAD3DCabinetView* view = ViewTests.NewView();
		// A fresh view holds -500 at offset 1024 and an empty string at offset 1028, the same
		// state that ResetNaviComponent restores.
		Assert.Equal(-500, *(int*)((byte*)view + 1024));
		Assert.True(Module1.StringEquals((ATL.CStringT*)((byte*)view + 1028), Native.Text("")));
		Assert.True(Module1.GetDocument(view) == null);
	}

	[Fact]
	public void NaviComponentIsSetAndReset()
	{
		Module1.CCAD3DCabinetView* view = ViewTests.NewView();
		int* component = (int*)Module1.@new(4U);
		*component = 12;
		// The view copies the int the component points to, 12, into offset 1024, along with the
		// given name string at offset 1028.
		Module1.SetNaviComponent(view, component, Module1.ConstructString((ATL.CStringT*)Module1.@new(4U), Native.Text("-K12")));
		Assert.Equal(12, *(int*)((byte*)view + 1024));
		Assert.True(Module1.StringEquals((ATL.CStringT*)((byte*)view + 1028), Native.Text("-K12")));
		Module1.ResetNaviComponent(view, Module1.ConstructString((ATL.CStringT*)Module1.@new(4U)));
		Assert.Equal(-500, *(int*)((byte*)view + 1024));
		Assert.True(Module1.StringEquals((ATL.CStringT*)((byte*)view + 1028), Native.Text("")));
	}

	[Fact]
	public void TheMessageMapIsBuiltOnceUntilCleanup()
	{
		Module1.CCAD3DCabinetView* view = ViewTests.NewView();
		Module1.InitializeMessageMap();
		Module1.AFX_MSGMAP* map = Module1.GetMessageMap(view);
		Module1.InitializeMessageMap();
		// The second InitializeMessageMap call keeps the map pointer from the first, until
		// FreeMessageMap clears it to null.
		Assert.True(map != null && Module1.GetMessageMap(view) == map);
		// Compares the first 24 bytes of the entries with a fresh 24-byte block from @new.
		Assert.Equal(Native.Bytes((byte*)Module1.@new(24U), 24), Native.Bytes((byte*)map->lpEntries, 24));
		Module1.FreeMessageMap();
		Assert.True(Module1.GetMessageMap(view) == null);
	}

	[Fact]
	public void DisableAndEnableChangeTheWindowsState()
	{
		Module1.CWnd* window = (Module1.CWnd*)Module1.@new(36U);
		*(int*)((byte*)window + 32) = 4711;
		// The window handle sits at offset 32; a nonzero result from EnableWindow(4711, 0) shows
		// the window was already disabled, and 0 after EnableWnd shows it was enabled.
		Module1.DisableWnd(window);
		Assert.NotEqual(0, Module1.EnableWindow(4711, 0));
		Module1.EnableWnd(window);
		Assert.Equal(0, Module1.EnableWindow(4711, 1));
	}

	[Fact]
	public void OnDrawDrawsThroughTheCadView()
	{
		Module1.CCAD3DCabinetView* view = ViewTests.NewView();
		Module1.CDC dc = default(Module1.CDC);
		Module1.OnDraw(view, &dc);
		// OnDraw must record the view as the drawer in the device context.
		Assert.Equal((IntPtr)view, dc.m_drawnBy);
	}
}
