/*
 * Contract that uploads the file at a path asynchronously and reports success.
 */
using System.Threading.Tasks;

namespace Telranor.Forms.Telbevo
{
    public interface IFileUploader
    {
        Task<bool> UploadFile(string filePath);
    }
}
