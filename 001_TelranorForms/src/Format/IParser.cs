/*
 * Contract that turns a format string into text, optionally resolving it, and reads its
 * PopulateTrigger.
 */
using System.Threading.Tasks;

namespace Telranor.Forms.Format
{
    public interface IParser
    {
        Task<string> Parse(string formatString, bool resolve = true);

        PopulateTrigger ParsePopulateTrigger(string formatString);
    }
}
