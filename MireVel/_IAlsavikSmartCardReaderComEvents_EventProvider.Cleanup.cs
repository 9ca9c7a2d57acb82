namespace MireVel
{
	using System.Runtime.InteropServices;

	internal sealed partial class _IAlsavikSmartCardReaderComEvents_EventProvider
	{
		~_IAlsavikSmartCardReaderComEvents_EventProvider()
		{
			Cleanup();
		}

		// Unadvises every sink still connected and lets go of the connection point.
		private void Cleanup()
		{
			if (m_ConnectionPoint == null)
				return;
			foreach (_IAlsavikSmartCardReaderComEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
				m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
			Marshal.ReleaseComObject(m_ConnectionPoint);
			m_ConnectionPoint = null;
		}
	}
}
