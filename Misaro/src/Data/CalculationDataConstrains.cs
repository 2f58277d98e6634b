/*
 * Constraint bit flags; each value occupies its own bit, so they combine freely.
 */
using System;

namespace Misaro.Data
{
	[Flags]
	public enum CalculationDataConstrains
	{
		None = 0,

		/// <summary>圧縮比が違うとブランチ横管に挿せない</summary>
		SlaveBCInBranch = 1 << 0,
		/// <summary>２つ以上のマスターは挿せない</summary>
		MasterBCInBranch = 1 << 1,
	}
}
