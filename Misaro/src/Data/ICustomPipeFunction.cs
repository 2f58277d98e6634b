/*
 * Contract for a pipe function that updates everything from given calculation data.
 */
namespace Misaro.Data
{
	public interface ICustomPipeFunction
	{
		void UpdateAll(CalculationData cd);
	}
}
