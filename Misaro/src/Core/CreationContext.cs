/*
 * Lists four creation contexts; Default is zero, so uninitialised values read as Default.
 */
namespace Misaro.Core
{
	public enum CreationContext
	{
		Default,
		LoadPlan,
		Startup,
		Auto
	}
}
