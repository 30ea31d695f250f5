using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SolbeTec.Library.Operations;
using Xunit;

namespace SolbeTec.Tests
{
    /// <summary>
    /// The data under Data/ was made once with openssl: test.pfx holds a self-signed certificate
    /// and its key (legacy PBE-SHA1-3DES, password "test"); document.pdf.pkcs7 is the signed text
    /// "Offer document of E1 Firma.\n" encrypted for it, altered.pdf.pkcs7 the same with its
    /// signed content changed, ski.pdf.pkcs7 the bare text encrypted for it named by its subject key
    /// identifier, data.p7 that text as a CMS data message, certsonly.p7 a signed message with
    /// the certificate and no signer, D412345678.zip.pkcs7 a signed zip (D412345678.htm,
    /// "E1 Firma/angebot.txt") encrypted for it twice, and folders.zip.pkcs7 a signed zip with the
    /// folders "E1 Firma/" and "E1 Firma/Nebenangebot/" (neben.txt) and the file
    /// "E1 Firma/Anlagen/preise.txt" without its folder, encrypted for it once.
    /// </summary>
    internal static class TestData
    {
        internal const string DocumentText = "Offer document of E1 Firma.\n";

        internal static string DataFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

        internal static X509Certificate2 Certificate() => new X509Certificate2(DataFile("test.pfx"), "test");

        /// <summary>
        /// Writes a zip whose entries are named by the pairs' names; an entry ending in "/" is a
        /// folder, any other holds the content given, or its own name.
        /// </summary>
        internal static string Zip(string path, params (string Name, byte[] Content)[] entries)
        {
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (var (name, content) in entries)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    if (!name.EndsWith("/"))
                    {
                        var bytes = content ?? Encoding.UTF8.GetBytes(name);
                        zip.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return path;
        }

        internal static (string, byte[]) Entry(string name, byte[] content = null) => (name, content);

        /// <summary>
        /// Starts the operation as OperationManager does and waits for its Completed event.
        /// </summary>
        internal static AsyncCompletedEventArgs Run<T>(BaseOperation<T> operation) where T : class, IOperationItem
        {
            // Completion is posted to the thread pool, not to the test runner's own threads.
            SynchronizationContext.SetSynchronizationContext(null);
            AsyncCompletedEventArgs result = null;
            using (var completed = new ManualResetEventSlim())
            {
                operation.Completed += (sender, e) => { result = e; completed.Set(); };
                operation.ExecuteAsync(1);
                Assert.True(completed.Wait(TimeSpan.FromMinutes(1)), "The operation did not complete.");
            }
            return result;
        }
    }

    /// <summary>
    /// A folder of its own for each test, deleted afterwards.
    /// </summary>
    public abstract class FolderTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolbeTec.Tests", Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
