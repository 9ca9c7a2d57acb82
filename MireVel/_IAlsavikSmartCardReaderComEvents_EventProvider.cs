/*
 * Hooks a COM object's event interface: the constructor keeps the object as a connection point
 * container, Init finds the matching connection point, and Dispose runs Cleanup.
 */
namespace MireVel
{
	using System.Runtime.InteropServices;
	using System;

	internal sealed partial class _IAlsavikSmartCardReaderComEvents_EventProvider : _IAlsavikSmartCardReaderComEvents_Event, IDisposable
	{
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

		private System.Collections.ArrayList m_aEventSinkHelpers;

		System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		private void Init()
		{
			// FindConnectionPoint selects the connection point by this event interface's GUID.
			System.Guid tmpGuid = typeof(_IAlsavikSmartCardReaderComEvents).GUID;
			m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out m_ConnectionPoint);
			m_aEventSinkHelpers = new System.Collections.ArrayList();
		}

		public _IAlsavikSmartCardReaderComEvents_EventProvider(Object obj)
		{
			// Throws InvalidCastException if obj does not implement IConnectionPointContainer.
			m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer) obj;
		}

		public void Dispose()
		{
			Cleanup();
			GC.SuppressFinalize(this);
		}
	}
}
