/*
 * Contract writing a Data object in a Format, GD by default, to its XmlPath, reporting success.
 */
namespace Telranor.Forms.Hl7
{
	public enum Format { GD }

    public interface IWriter
    {
        string XmlPath { get; set; }

        bool Write(Data data, Format format = Format.GD);
    }
}
