// Stand-in for msclr's delegate map (msclr/event.h): delegate_proxy_factory holds a gcroot slot made
// with AllocHandle, and GetProxy gives the view's one proxy object, making it on first use and keeping
// it there.
using System.Runtime.InteropServices;

namespace msclr.delegate_map.@internal
{
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct delegate_proxy_factory { }
}

internal partial class Module1
{
	internal unsafe static Module1.CCAD3DCabinetView.delegate_proxy_type GetProxy(msclr.delegate_map.@internal.delegate_proxy_factory* e, Module1.CCAD3DCabinetView* pNativeTarget)
	{
		GCHandle slot = GCHandle.FromIntPtr(new System.IntPtr(*(int*)e));
		if (slot.Target == null)
		{
			slot.Target = new Module1.CCAD3DCabinetView.delegate_proxy_type(pNativeTarget);
		}
		return (Module1.CCAD3DCabinetView.delegate_proxy_type)slot.Target;
	}
}
