using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PelleTo.Tests
{
    /// <summary>
    /// Starts the GetPocket stand-in and runs the program once on a new folder: it authorizes and downloads.
    /// That folder is left as the first run made it; tests work on copies of it.
    /// </summary>
    public class PocketFixture : IDisposable
    {
        public readonly string Server;
        /// <summary>
        /// This folder is both the stub's working folder and the folder the first run saves into.
        /// </summary>
        public readonly string First = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Holds each console line of the stub, which are "Listening on …" and then one "METHOD
        /// path" per request. It is locked because output events arrive on another thread.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        readonly Process _stub;
        readonly HttpClient _http = new HttpClient();

        public PocketFixture()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once so the
            // stub can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server = "http://127.0.0.1:" + port;
            // The sample and one more article, whose page links a stylesheet and then an image at an address that can't be read.
            string sample = Copy(Path.Combine(Runner.Stubs, "sample"));
            JArray items = JArray.Parse(File.ReadAllText(Path.Combine(sample, "items.json")));
            items.Add(new JObject(new JProperty("item_id", "1004"), new JProperty("given_url", "pages/broken.html"), new JProperty("given_title", "Broken"), new JProperty("status", "0")));
            File.WriteAllText(Path.Combine(sample, "items.json"), items.ToString());
            File.WriteAllText(Path.Combine(sample, "pages", "broken.html"), "<html><head><link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"></head><body><img src=\"http://\"></body></html>");
            // A null server keeps POCKET_SERVER unset for the stub. Its arguments are the port and
            // the folder it serves.
            _stub = Process.Start(Runner.Info("PocketStub.dll", First, null, port.ToString(), sample));
            _stub.OutputDataReceived += (s, e) => { lock (Requests) { Requests.Add(e.Data); } };
            _stub.BeginOutputReadLine();
            // Waits for the stub's "Listening" line so that the program's first request is not
            // refused.
            while (!Requests.Any(r => r != null && r.StartsWith("Listening")))
            {
                Thread.Sleep(100);
            }
            // The browser only notes the authorize page; the reader opens it when the program asks, however late.
            string browser = Directory.CreateTempSubdirectory().FullName;
            // The script writes to a .part file and then renames it, so the loop below only ever
            // sees a complete .url file.
            File.WriteAllText(Path.Combine(browser, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"$0.part\"\nmv \"$0.part\" \"$0.url\"\n");
            File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            ProcessStartInfo info = Runner.Info("PelleTo.dll", First, Server, First);
            // Info has already put the stubs folder first on PATH; prepending this folder makes
            // this fake xdg-open the one found.
            info.Environment["PATH"] = browser + Path.PathSeparator + info.Environment["PATH"];
            info.RedirectStandardInput = true;
            using (Process first = Process.Start(info))
            {
                string line;
                // Skips output up to the "Press Enter" prompt. If the program exits first,
                // ReadLine returns null and the loop ends.
                while ((line = first.StandardOutput.ReadLine()) != null && !line.StartsWith("Press Enter"))
                {
                }
                while (!File.Exists(Path.Combine(browser, "xdg-open.url")))
                {
                    Thread.Sleep(100);
                }
                // Loading the noted authorize page makes the stub approve the request token. Only
                // after that does Enter let the program exchange the token for an access token.
                _http.GetStringAsync(File.ReadAllText(Path.Combine(browser, "xdg-open.url")).Trim()).Wait();
                first.StandardInput.WriteLine();
                first.StandardOutput.ReadToEnd();
                first.WaitForExit();
            }
        }

        public string Token
        {
            // Read anew from First's auth.conf on each use, as the access_token field of its JSON.
            get { return (string)JObject.Parse(File.ReadAllText(Path.Combine(First, "auth.conf")))["access_token"]; }
        }

        public static string Copy(string from)
        {
            // Copies every file under the source folder, keeping relative paths. Empty folders are
            // not copied, because only files are listed.
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        public IEnumerable<string> Unread()
        {
            // In the stub, state "unread" selects items with status "0". The result is the item
            // ids, which are the keys of "list".
            string body = new JObject(new JProperty("consumer_key", "test"), new JProperty("access_token", Token), new JProperty("state", "unread")).ToString();
            HttpResponseMessage response = _http.PostAsync(Server + "/v3/get", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
            return ((JObject)JObject.Parse(response.Content.ReadAsStringAsync().Result)["list"]).Properties().Select(p => p.Name);
        }

        public void Archive(string itemId)
        {
            // The stub marks each archived item status "1", so later Unread calls and program runs
            // no longer see it.
            string actions = Uri.EscapeDataString("[{\"action\":\"archive\",\"item_id\":\"" + itemId + "\"}]");
            _http.GetStringAsync(Server + "/v3/send?actions=" + actions + "&access_token=" + Token + "&consumer_key=test").Wait();
        }

        public void Dispose()
        {
            _stub.Kill();
        }
    }

    public class SyncTests : IClassFixture<PocketFixture>
    {
        readonly PocketFixture _pocket;
        readonly string _sample = Path.Combine(Runner.Stubs, "sample");

        public SyncTests(PocketFixture pocket)
        {
            _pocket = pocket;
        }

        [Fact]
        public void FirstRunKeepsIssuedTokenAndLaterRunsReuseIt()
        {
            // A non-empty list shows that the stub accepts the token saved in auth.conf. The later
            // run must finish without asking for a new token. Requests spans every run so far, and
            // Assert.Single requires exactly one matching entry in it.
            Assert.NotEmpty(_pocket.Unread());
            string folder = PocketFixture.Copy(_pocket.First);
            Assert.Contains("Process completed.", Runner.Run(folder, _pocket.Server, folder));
            lock (_pocket.Requests)
            {
                Assert.Single(_pocket.Requests, "POST /v3/oauth/request");
            }
        }

        [Fact]
        public void SavesEveryUnreadArticleWithItsFiles()
        {
            string pages = Path.Combine(_sample, "pages");
            foreach (JObject item in JArray.Parse(File.ReadAllText(Path.Combine(_sample, "items.json"))))
            {
                string id = (string)item["item_id"];
                // Drops the characters the platform forbids in file names, because the saved page
                // is named after its title. On Linux only '/' and NUL are dropped.
                string title = new string(((string)item["given_title"]).Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
                string html = File.ReadAllText(Path.Combine(_pocket.First, title + ".html"));
                // Each sample page links style.css, picture.png and script.js. These are expected
                // under the item's folder as 1.css, 2.png and 3.js, and the page must point at
                // "./<id>/<n>.<ext>".
                string[][] files = { new[] { "1.css", "style.css" }, new[] { "2.png", "picture.png" }, new[] { "3.js", "script.js" } };
                foreach (string[] file in files)
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(pages, file[1])), File.ReadAllBytes(Path.Combine(_pocket.First, id, file[0])));
                    Assert.Contains("\"./" + id + "/" + file[0] + "\"", html);
                }
                // The link to another page stays as it was rather than being rewritten to a saved
                // file.
                Assert.Contains("href=\"about.html\"", html);
            }
            // The broken article gets no folder, even though its stylesheet could be read.
            Assert.False(Directory.Exists(Path.Combine(_pocket.First, "1004")));
        }

        [Fact]
        public void DeletedPageIsArchivedAndItsFolderDeleted()
        {
            // Works on a copy so that First keeps the state of the first run for the other tests.
            string folder = PocketFixture.Copy(_pocket.First);
            // Deleting the saved page marks the article as read. The run must archive 1001 at the
            // stub and remove its folder, while other articles and the still-unread 1004 stay.
            File.Delete(Path.Combine(folder, "Reading offline.html"));
            Runner.Run(folder, _pocket.Server, folder);
            Assert.DoesNotContain("1001", _pocket.Unread());
            Assert.Contains("1004", _pocket.Unread());
            Assert.False(Directory.Exists(Path.Combine(folder, "1001")));
            Assert.True(File.Exists(Path.Combine(folder, "Tabs  spaces.html")));
            Assert.True(Directory.Exists(Path.Combine(folder, "1002")));
        }

        [Fact]
        public void ArticleArchivedElsewhereIsDeletedLocally()
        {
            // Archiving 1003 directly at the stub acts as archiving from elsewhere. The next run
            // must delete its page and folder and keep the rest.
            _pocket.Archive("1003");
            string folder = PocketFixture.Copy(_pocket.First);
            Runner.Run(folder, _pocket.Server, folder);
            Assert.False(File.Exists(Path.Combine(folder, "Baking bread.html")));
            Assert.False(Directory.Exists(Path.Combine(folder, "1003")));
            Assert.True(File.Exists(Path.Combine(folder, "Tabs  spaces.html")));
            Assert.True(Directory.Exists(Path.Combine(folder, "1002")));
        }
    }
}
