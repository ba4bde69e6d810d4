/*
 * Lists when a form field may be populated: opening, saving or clicking.
 */
namespace Telranor.Forms.Format
{
	public enum PopulateReason
	{
		OpeningForm,
		SavingForm,
		ClickingField,
	}
}
