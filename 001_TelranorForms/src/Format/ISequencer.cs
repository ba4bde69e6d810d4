/*
 * Contract for an asynchronous number source configured by id, starting number, interval, minimum
 * width and ResetInterval, returning each next number as text.
 */
using System.Threading.Tasks;


namespace Telranor.Forms.Format
{
	public enum ResetInterval { Never, Day, Month, Year };

    public interface ISequencer
    {
        string Id { get; set; }

        int StartingNumber { get; set; }

        int Interval { get; set; }

        int MinWidth { get; set; }

        ResetInterval ResetInterval { get; set; }

        Task<string> GetNextNumber();
    }
}
