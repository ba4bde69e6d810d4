/*
 * Lists the three kinds of database this code can be set to use.
 */
namespace Telranor.Forms
{
	public enum DatabaseType { MySql, Firebird, TelbeVo };
}
