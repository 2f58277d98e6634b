/*
 * Implementers return a numeric uint id through GetUid.
 */
namespace Misaro.Utils
{
	public interface IUniqueId
	{
		uint GetUid();
	}
}
