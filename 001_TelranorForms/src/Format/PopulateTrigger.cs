/*
 * Lists the triggers for populating a field: open, save and click.
 */
namespace Telranor.Forms.Format
{


	public enum PopulateTrigger
	{
		Open,
		Save,
		Click,
	}
}
