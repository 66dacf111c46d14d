// Stand-in for the CAD system's base view: CCADView and its drawing, which only marks on the DC
// that this view drew.
internal partial class Module1
{
	internal struct CCADView { }

	internal unsafe static void OnDraw(Module1.CCADView* e, Module1.CDC* pDC)
	{
		pDC->m_drawnBy = (System.IntPtr)e;
	}
}
