/*
 * Two-way match choice; Require is zero and therefore the default value.
 */
namespace Misaro.Core
{
	public enum ElementMatchType
	{
		Require,
		Exclude
	}
}
