using System.Windows;

namespace Telranor.Forms
{
	public enum Alignments { LeftEdge, HorizontalCenter, RightEdge, TopEdge, VerticalCenter, BottomEdge, Width, Height, Size }

	#region Delegates

	public delegate void ContainerHandler(ContainerControl container);

	#endregion Delegates
}
