/*
 * Uploads a form file to the server as multipart form data, using an HttpClient whose base address
 * and headers are set by its creator. UploadFile checks the path, reads the whole file into
 * memory, posts it to the relative upload route and reads the plain-text reply. Every failure is
 * logged and reported as false instead of being thrown.
 */
using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Telranor.Forms.Telbevo
{
    public class FileUploader : IFileUploader
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient _httpClient;

        public FileUploader(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<Boolean> UploadFile(String filePath)
        {
            _logger.Log(LogLevel.Info, "Uploading " + filePath + " to D-Scribe X...");

            if (String.IsNullOrWhiteSpace(filePath))
            {
                _logger.Log(LogLevel.Error, "No filename specified");
                return false;
            }

            // A missing file is reported without trying to open it.
            if (!File.Exists(filePath))
            {
                _logger.Log(LogLevel.Error, filePath + " not found");
                return false;
            }

            try
            {
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    // FileShare.ReadWrite lets the file be read while another process still has it
                    // open for writing.
                    using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] fileBytes = new byte[fileStream.Length];
                        await fileStream.ReadAsync(fileBytes, 0, (int)fileStream.Length);

                        using (ByteArrayContent fileContent = new ByteArrayContent(fileBytes))
                        {
                            fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                            // The part is named "file" and carries only the file name, not its
                            // folder.
                            form.Add(fileContent, "file", Path.GetFileName(filePath));
                            var response = await _httpClient.PostAsync("api/v1/forms/upload", form);

                            // A non-success status throws here and ends in the catch below as
                            // false.
                            response.EnsureSuccessStatusCode();

                            var responseString = await response.Content.ReadAsStringAsync();

                            // The body holds the new database form ID, and "0" is treated as the
                            // server having saved nothing.
                            if (responseString == "0")
                            {
                                _logger.Error("Error uploading " + filePath + ". D-Scribe X failed to save form to database");
                                return false;
                            }

                            _logger.Info("Uploaded " + filePath + "; D-Scribe X database form ID: " + responseString);

                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(LogLevel.Error, "Error uploading " + filePath, e);
                return false;
            }
        }
    }
}
