/*
 * Internal contract for the form store. It sets up from a path, checks the connection, and saves
 * templates, forms (from an object or a file) and form instances. Templates and form data load by
 * guid or by numeric id, and form infos (given a maximum age in seconds) and form files arrive
 * asynchronously.
 */
using System.Collections.Generic;

namespace Telranor.Forms
{
    internal interface IDatabaseManager
    {
        bool Initialize(string databasePath);
        
        bool CanConnect();

        bool SaveTemplate(Info.Form form);

        bool SaveForm(Info.Form form);

        bool SaveForm(string formFilePath);

        bool SaveFormInstance(Info.Form form);

        Info.Form LoadTemplate(string formGuid);

        Info.Data LoadFormData(string formGuid);

        Info.Form LoadTemplate(int formId);

        Info.Data LoadFormData(int formId);

        string GetFormGuidFromSaveEventGuid(string saveEventGuid);

		System.Threading.Tasks.Task<List<Telbevo.FormInfo>> GetFormInfos(int maxFormAgeInSeconds);


		System.Threading.Tasks.Task<string> DownloadFormFile(int formId);
    }
}
