/*
 * Stand-in for the TelbeVo web API, the outside server behind DatabaseType.TelbeVo. It serves the four
 * calls TelbevoDatabaseManager and FileUploader make, keeping uploaded files in memory while it runs:
 *   GET  api/v1/meta/version              -> the stand-in's version
 *   POST api/v1/forms/upload              -> multipart part "file"; answers the new form id ("0" when no file came)
 *   POST api/v1/forms/search              -> {beginTime, currentPage, pageSize}; forms added after beginTime, newest first
 *   GET  api/v1/forms/download/{id}/gdf   -> the stored bytes, the form name in Content-Disposition
 * Every request must carry X-Api-Key equal to the key given at start, else 401.
 * Usage: mono TelbevoApi.exe <port> <api key>   (listens on http://127.0.0.1:<port>/)
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace Telranor.Stubs.TelbevoApi
{
    public class StoredForm
    {
        public int Id { get; set; }
        public string FormName { get; set; }
        public DateTime DateAdded { get; set; }
        public string CreatedByDisplayName { get; set; }

        [JsonIgnore]
        public byte[] Content { get; set; }
    }

    public class SearchRequest
    {
        public DateTime BeginTime { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }

    public static class Program
    {
        private static readonly List<StoredForm> _forms = new List<StoredForm>();

        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        private const string CREATOR_DISPLAY_NAME = "TelbeVo user";

        private static string _apiKey;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TelbevoApi.exe <port> <api key>");
                return 2;
            }

            _apiKey = args[1];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"TelbeVo API stand-in listening on http://127.0.0.1:{args[0]}/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine($"{request.HttpMethod} {path}");

            if (request.Headers["X-Api-Key"] != _apiKey)
            {
                response.StatusCode = 401;
                return;
            }

            Match download = Regex.Match(path, @"^/api/v1/forms/download/(\d+)/gdf$");

            if (request.HttpMethod == "GET" && path == "/api/v1/meta/version")
            {
                Write(response, "text/plain", Encoding.UTF8.GetBytes("TelbeVo API stand-in 1.0"));
            }
            else if (request.HttpMethod == "POST" && path == "/api/v1/forms/upload")
            {
                Write(response, "text/plain", Encoding.UTF8.GetBytes(Upload(request).ToString()));
            }
            else if (request.HttpMethod == "POST" && path == "/api/v1/forms/search")
            {
                Write(response, "application/json", Encoding.UTF8.GetBytes(Search(request)));
            }
            else if (request.HttpMethod == "GET" && download.Success)
            {
                StoredForm form;
                lock (_forms)
                {
                    form = _forms.FirstOrDefault(f => f.Id == int.Parse(download.Groups[1].Value));
                }

                if (form == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                response.AddHeader("Content-Disposition", $"attachment; filename=\"{form.FormName}\"");
                Write(response, "application/octet-stream", form.Content);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static int Upload(HttpListenerRequest request)
        {
            StreamContent body = new StreamContent(request.InputStream);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);

            HttpContent file = body.ReadAsMultipartAsync().Result.Contents
                .FirstOrDefault(c => c.Headers.ContentDisposition?.Name?.Trim('"') == "file");
            if (file == null)
            {
                return 0;
            }

            ContentDispositionHeaderValue disposition = file.Headers.ContentDisposition;
            string fileName = Path.GetFileName(disposition.FileNameStar ?? disposition.FileName?.Trim('"') ?? "form.gdf");

            lock (_forms)
            {
                StoredForm form = new StoredForm
                {
                    Id = _forms.Count + 1,
                    FormName = Path.GetFileNameWithoutExtension(fileName),
                    DateAdded = DateTime.UtcNow,
                    CreatedByDisplayName = CREATOR_DISPLAY_NAME,
                    Content = file.ReadAsByteArrayAsync().Result
                };
                _forms.Add(form);

                return form.Id;
            }
        }

        private static string Search(HttpListenerRequest request)
        {
            SearchRequest search;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                search = JsonConvert.DeserializeObject<SearchRequest>(reader.ReadToEnd(), _jsonSettings);
            }

            lock (_forms)
            {
                List<StoredForm> found = _forms.Where(f => f.DateAdded > search.BeginTime)
                    .OrderByDescending(f => f.DateAdded).ThenByDescending(f => f.Id).ToList();
                List<StoredForm> page = found.Skip((Math.Max(search.CurrentPage, 1) - 1) * search.PageSize).Take(search.PageSize).ToList();

                return JsonConvert.SerializeObject(new { count = found.Count, data = page }, _jsonSettings);
            }
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] bytes)
        {
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
