/*
 * Integration tests run TelbevoDatabaseManager against a live HTTP service whose address and key
 * come from environment variables. CreateManager builds every manager the same way. WriteFormFile
 * produces uniquely named form files, whose names without extension become the form names in
 * listings. Asynchronous calls are waited on with .Result, so a failure appears as an
 * AggregateException wrapping the real error.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Net.Http;
using Telranor.Forms;
using Telranor.Forms.Telbevo;
using Xunit;

namespace Telranor.Tests
{
    // Runs against stubs/TelbevoApi, which test.sh starts and names in TELBEVO_API_URL / TELBEVO_API_KEY.
    public class TelbevoTests
    {
        /// <summary>
        /// A null apiKey falls back to the environment key, and any other value, including a wrong
        /// one, is passed through unchanged.
        /// </summary>
        private static TelbevoDatabaseManager CreateManager(string apiKey = null)
        {
            // As App and MainViewerWindow do it.
            IServiceProvider serviceProvider = new ServiceCollection().AddHttpClient().BuildServiceProvider();
            TelbevoDatabaseManager manager = new TelbevoDatabaseManager(serviceProvider.GetService<IHttpClientFactory>(), apiKey ?? Environment.GetEnvironmentVariable("TELBEVO_API_KEY"));
            // Initialize receives the base address and is called before any other manager method.
            manager.Initialize(Environment.GetEnvironmentVariable("TELBEVO_API_URL"));
            return manager;
        }

        private static string WriteFormFile(byte[] bytes)
        {
            // The GUID keeps names distinct across tests and runs, so listings from one test
            // cannot be mistaken for another's.
            string path = Path.Combine(Path.GetTempPath(), "telbevo_" + Guid.NewGuid().ToString("N") + ".gdf");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SavedForms_AreListedNewestFirst_AndDownloadedWithTheirBytes()
        {
            TelbevoDatabaseManager manager = CreateManager();
            Assert.True(manager.CanConnect());

            string first = WriteFormFile(new byte[] { 1, 2, 3 });
            // The zero byte checks that the content is carried as binary data and is not cut off
            // like a string.
            string second = WriteFormFile(new byte[] { 4, 5, 0, 6 });
            Assert.True(manager.SaveForm(first));
            // A form file that another program holds open for reading is uploaded all the same.
            using (new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(manager.SaveForm(second));
            }

            var formInfos = manager.GetFormInfos(60).Result;
            // The second file was saved last, so a newest-first list puts it at index 0 and the
            // first file at index 1.
            Assert.Equal(Path.GetFileNameWithoutExtension(second), formInfos[0].FormName);
            Assert.Equal(Path.GetFileNameWithoutExtension(first), formInfos[1].FormName);

            // The download is expected to land in this folder under the uploaded file name, so the
            // folder is created first.
            Directory.CreateDirectory(Paths.GetTempDirectory());
            string downloaded = manager.DownloadFormFile(formInfos[0].Id).Result;
            Assert.Equal(Path.Combine(Paths.GetTempDirectory(), Path.GetFileName(second)), downloaded);
            Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(downloaded));
            // Only the downloaded copy is removed here, and the source files in the system temp
            // folder are left in place.
            File.Delete(downloaded);
        }

        [Fact]
        public void GetFormInfos_HonoursMaxRecentFormCount()
        {
            TelbevoDatabaseManager manager = CreateManager();
            Assert.True(manager.SaveForm(WriteFormFile(new byte[] { 1 })));
            string newest = WriteFormFile(new byte[] { 2 });
            Assert.True(manager.SaveForm(newest));

            int maxRecentFormCount = Settings.MaxRecentFormCount;
            // Settings is static and shared, so the old value is restored in finally even if an
            // assertion fails. With a limit of 1 and two forms saved, only the newest is expected
            // back.
            Settings.MaxRecentFormCount = 1;
            try
            {
                var formInfos = manager.GetFormInfos(60).Result;
                Assert.Equal(Path.GetFileNameWithoutExtension(newest), Assert.Single(formInfos).FormName);
            }
            finally
            {
                Settings.MaxRecentFormCount = maxRecentFormCount;
            }
        }

        [Fact]
        public void WrongApiKey_FailsEveryCall()
        {
            TelbevoDatabaseManager manager = CreateManager("wrong key");
            Assert.False(manager.CanConnect());
            Assert.False(manager.SaveForm(WriteFormFile(new byte[] { 1 })));
            // A rejected key gives an empty list rather than an exception.
            Assert.Empty(manager.GetFormInfos(60).Result);
        }

        [Fact]
        public void MissingFileOrForm_Fails()
        {
            TelbevoDatabaseManager manager = CreateManager();
            Assert.False(manager.SaveForm(Path.Combine(Path.GetTempPath(), "no_such_form.gdf")));
            // No form has the id int.MaxValue, and .Result wraps the task's HttpRequestException
            // in an AggregateException.
            var exception = Assert.ThrowsAny<AggregateException>(() => manager.DownloadFormFile(int.MaxValue).Result);
            Assert.IsType<HttpRequestException>(exception.InnerException);
        }
    }
}
