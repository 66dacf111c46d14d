// Stand-in for msclr's delegate map (msclr/event.h): adm holds a gcroot slot made with AllocHandle,
// and cym gives the view's one proxy object, making it on first use and keeping it there.
using System.Runtime.InteropServices;

namespace msclr.delegate_map.@internal
{
	[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct adm { }
}

internal partial class Module1
{
	internal unsafe static Module1.CCAD3DCabinetView.delegate_proxy_type cym(msclr.delegate_map.@internal.adm* e, Module1.CCAD3DCabinetView* pNativeTarget)
	{
		GCHandle slot = GCHandle.FromIntPtr(new System.IntPtr(*(int*)e));
		if (slot.Target == null)
		{
			slot.Target = new Module1.CCAD3DCabinetView.delegate_proxy_type(pNativeTarget);
		}
		return (Module1.CCAD3DCabinetView.delegate_proxy_type)slot.Target;
	}
}
