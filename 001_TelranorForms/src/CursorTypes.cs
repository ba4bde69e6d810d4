/*
 * Lists the cursor shapes: arrow, opened hand and closed hand.
 */
namespace Telranor.Forms
{
	public enum CursorTypes
	{
		Arrow,
		OpenedHand,
		ClosedHand,
	}
}
