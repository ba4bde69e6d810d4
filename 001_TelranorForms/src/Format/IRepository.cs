/*
 * Asynchronous store of Sequence records: fetch one by id, save one and report success.
 */
using System.Threading.Tasks;

namespace Telranor.Forms.Format
{
    public interface IRepository
    {
        Task<Sequence> GetSequenceById(string id);
        Task<bool> SetSequence(Sequence sequence);
    }
}
