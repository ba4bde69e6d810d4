/*
 * Talks to the form server over HTTP: it checks the connection, uploads form files, searches
 * recent forms and downloads a form file to the temp folder. Initialize must run first. It creates
 * the HttpClient with the base URL and X-Api-Key header and builds the file uploader on that same
 * client, and every network method relies on those fields. The synchronous members block on async
 * work started through Task.Run.
 */
using Telranor.Forms.Info;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telranor.Forms.Telbevo
{
    public class TelbevoDatabaseManager : IDatabaseManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IHttpClientFactory _httpClientFactory;

        private readonly String _telbevoApiKey;

        private HttpClient _httpClient;

        private IFileUploader _fileUploader;

        /// <summary>
        /// Only stores its inputs; no client exists until Initialize runs.
        /// </summary>
        public TelbevoDatabaseManager(IHttpClientFactory httpClientFactory, String telbevoApiKey)
        {
            _httpClientFactory = httpClientFactory;
            _telbevoApiKey = telbevoApiKey;
        }

        private async Task<Boolean> UploadFile(String filePath)
        {
            return await _fileUploader.UploadFile(filePath);
        }

        /// <summary>
        /// Calling it again builds a new client and uploader that replace the old ones. A malformed
        /// URL throws from the Uri constructor; otherwise the result is true.
        /// </summary>
        public bool Initialize(String telbevoBaseUrl)
        {
            _httpClient = _httpClientFactory.CreateClient();

            _httpClient.BaseAddress = new Uri(telbevoBaseUrl);

            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", _telbevoApiKey);

            _fileUploader = new FileUploader(_httpClient);

            return true;
        }

        public bool CanConnect()
        {
            // Task.Run moves the async call to the thread pool, so its awaits don't try to resume
            // on the blocked calling thread. GetTelbevoVersion catches its own errors, so Result
            // gives false rather than throwing.
            return Task.Run(async () =>
            {
                return await GetTelbevoVersion();
            }).Result;
        }

        private async Task<bool> GetTelbevoVersion()
        {
            try
            {
                // The version route serves only as a probe: any success status counts as
                // connected, and the body is just logged.
                var response = await _httpClient.GetAsync("api/v1/meta/version");
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                _logger.Info($"Success connecting to D-Scribe X @{_httpClient.BaseAddress}: {content}");

                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorException($"Error connecting to D-Scribe X @{_httpClient.BaseAddress}", e);

                return false;
            }
        }

        public Boolean SaveTemplate(Info.Form form)
        {
            return false;
        }

        public Boolean SaveForm(Info.Form form)
        {
            return false;
        }

        /// <summary>
        /// Blocks the same way as CanConnect; the uploader logs and returns false on failure.
        /// </summary>
        public Boolean SaveForm(String formFilePath)
        {
            return Task.Run(async () =>
            {
                return await UploadFile(formFilePath);
            }).Result;
        }

        public Boolean SaveFormInstance(Info.Form form)
        {
            return false;
        }

        public Info.Form LoadTemplate(string formGuid)
        {
            return null;
        }

        public Info.Data LoadFormData(string formGuid)
        {
            return null;
        }

        public Info.Form LoadTemplate(int formId)
        {
            return null;
        }

        public Info.Data LoadFormData(int formId)
        {
            return null;
        }

        public string GetFormGuidFromSaveEventGuid(string saveEventGuid)
        {
            return null;
        }

        public async Task<List<FormInfo>> GetFormInfos(int maxFormAgeInSeconds)
        {
            // DateTime.MinValue as the begin time asks for forms of any age when no age limit is
            // configured.
            DateTime maxFormAge = DateTime.MinValue;
            // The setting only switches the filter on; the cutoff itself comes from the
            // maxFormAgeInSeconds argument. For example, 3600 asks for forms since one hour before
            // now, in UTC.
            if (Settings.MaxRecentFormAgeInSeconds > 0)
            {
                maxFormAge = DateTime.UtcNow.AddSeconds(-maxFormAgeInSeconds);
            }

            int maxFormCount = 10000; // Limit to 10,000 most recent forms if max count is not specified
            if (Settings.MaxRecentFormCount > 0)
            {
                maxFormCount = Settings.MaxRecentFormCount;
            }

            // Only the first page is requested, sized to hold the whole allowed count. The "o"
            // format sends a round-trip ISO 8601 timestamp.
            var payload = new { beginTime = maxFormAge.ToString("o"), currentPage = 1, pageSize = maxFormCount };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("api/v1/forms/search", content);

            // A failed search returns an empty list, not null. Exceptions from PostAsync are not
            // caught and reach the caller.
            if (response.IsSuccessStatusCode == false)
            {
                return new List<FormInfo>();
            }

            var getFormInfoResponse = JsonConvert.DeserializeObject<GetFormInfoResponse>(await response.Content.ReadAsStringAsync());

            // A null body or a missing Data array also yields an empty list.
            return getFormInfoResponse?.Data ?? new List<FormInfo>();
        }

        public async Task<string> DownloadFormFile(int formId)
        {
            try
            {

                _logger.Info($"Starting download of form {formId} from D-Scribe X @{_httpClient.BaseAddress}");

                var response = await _httpClient.GetAsync($"api/v1/forms/download/{formId}/gdf");

                response.EnsureSuccessStatusCode();

                // Takes the Content-Disposition file name without its quotes and keeps only the
                // last path part, so folder parts in the header are dropped before the name is
                // joined to the temp directory.
                string formFileName = Path.GetFileName(response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? String.Empty);
                if (String.IsNullOrWhiteSpace(formFileName))
                {
                    // For form 42, no header gives "form_42.gdf". "report" gives "report.gdf", and
                    // "Report.GDF" is kept as is.
                    formFileName = $"form_{formId}";
                }
                if (!formFileName.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase))
                {
                    formFileName += ".gdf";
                }

                string tempPath = Path.Combine(Paths.GetTempDirectory(), formFileName);

                _logger.Debug($"Downloading form {formId} to temporary path: {tempPath}");

                byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();
                _logger.Debug($"Retrieved {fileBytes.Length} bytes for form {formId}");
                // An existing file with the same name in the temp directory is overwritten.
                File.WriteAllBytes(tempPath, fileBytes);

                _logger.Info($"Successfully downloaded and saved form {formId} to {tempPath}");

                return tempPath;
            }
            catch (Exception e)
            {
                // Logs and then rethrows, so unlike the other calls a failed download reaches the
                // caller as an exception.
                _logger.ErrorException($"Error downloading form file {formId} from D-Scribe X @{_httpClient.BaseAddress}", e);
                throw;
            }
        }
    }
}
