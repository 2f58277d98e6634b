/*
 * Event data telling CycleCreated handlers which creation context produced the cycle.
 */
using System;

namespace Misaro.Core
{
	public class CycleCreatedEventArgs : EventArgs
	{
		public CreationContext Context { get; set; }

		public CycleCreatedEventArgs()
		{

		}
	}
}
