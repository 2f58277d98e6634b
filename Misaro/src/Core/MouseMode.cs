/*
 * Declares pointer interaction modes, plus flags that select extra validation properties.
 */
using System;

namespace Misaro.Core
{
	/// <summary>Device Status</summary>
	public enum MouseMode
	{
		DEFAULT,
		DRAG,
		CONNECT,
		CREATE,
		SELECT
	}

	[Flags]
	public enum ValidationProps
	{
		/// <summary>
		/// Zero means no extra flags, so Basic combined with AdditionalLiqAmount equals 1.
		/// </summary>
		Basic = 0,
		AdditionalLiqAmount = 1
	}
}
