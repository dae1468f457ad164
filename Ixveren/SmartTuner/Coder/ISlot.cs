/*
 * A slot pairs an optic form factor with the coder that holds it.
 */
namespace Ixveren.SmartTuner.Coder
{
	public interface ISlot
	{
		ICoder Coder { get; set; }

		Optic.OpticForm Form { get; set; }
	}
}
