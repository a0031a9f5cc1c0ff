using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;

namespace PelleTo
{
    /// <summary>
    /// Class that manage local downloaded articles
    /// </summary>
    class Articles
    {
        private string _code;
        private string _token;
        private string _localFolder;
        private string _list;
        List<Article> _articles;
        List<Article> _download;
        List<Article> _archive;

        public Articles(string code, string token, string localFolder)
        {
            _token = token;
            _code = code;
            _localFolder = localFolder + Path.DirectorySeparatorChar;
        }
        public string status { get; set; }
        public string complete { get; set; }
        public object list
        {
            get
            {
                return JsonConvert.DeserializeObject<Article>(_list);
            }
            set
            {
                _list = value.ToString();
            }
        }
        public string since { get; set; }
        /// <summary>
        /// Return new articles to download
        /// </summary>
        public List<Article> listToDownload
        {
            get
            {
                return _download;
            }
        }
        /// <summary>
        /// Return info about local articles that are readed on remote
        /// </summary>
        public List<Article> listToArchive
        {
            get
            {
                return _archive;
            }
        }
        /// <summary>
        /// Return info about articles in remote means Unreaded
        /// </summary>
        public List<Article> listOnRemote
        {
            get
            {
                return _articles;
            }
        }
        /// <summary>
        /// Prepare local artcicles
        /// </summary>
        public void PrepareSync(DirectoryInfo dir)
        {

            List<string> localFolders = new List<string>();
            List<string> localFileNames = new List<string>();
            _download = new List<Article>();
            _archive = new List<Article>();

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                localFolders.Add(subDir.Name);
            }

            foreach (FileInfo file in dir.GetFiles("*.html"))
            {
                localFileNames.Add(file.Name);
            }

            foreach (Article article in _articles)
            {
                if (localFolders.Contains(article.item_id))
                {
                    if (!localFileNames.Contains(RemoveBadChars(article.given_title) + ".html"))
                    {
                        _archive.Add(article);
                    }
                }
                else
                {
                    _download.Add(article);
                }
            }
        }

        /// <summary>
        /// Return all un-readed articles (Unread).
        /// </summary>
        public void GetRemoteList()
        {


            oAuth Oa = new oAuth(this._code, this._token);
            Oa.detailType = "complete";
            Oa.state = "unread";
            Articles a = Oa.Operation(oAuth.server + "/v3/get", Oa);

            var results = JsonConvert.DeserializeObject<Dictionary<string, object>>(a._list);
            _articles = new List<Article>();
            Article art;

            foreach (var v in results.Values)
            {
                art = JsonConvert.DeserializeObject<Article>(v.ToString());
                _articles.Add(art);
            }
            Console.WriteLine("{0} unreaded items found in GetPocket.", _articles.Count);
        }

        /// <summary>
        /// Send to reader the info about articles readed
        /// </summary>
        public void UpdatePocket()
        {
            Console.WriteLine("Marking {0} items as readed in Pocket...", this.listToArchive.Count);
            oAuth Oa = new oAuth(this._code, this._token);
            foreach (Article art in this.listToArchive)
            {
                Action a = new Action("archive", art.item_id);
                Oa.actions.Add(a);
            }

            oAuth response = Oa.Archive(oAuth.server + "/v3/send", Oa);
            if (response.status == "0")
            {
                Console.WriteLine("Something went wrongr while marking items as readed.");
            }
            Console.WriteLine("...Marking finished.");
        }

        public void DownloadNewContent()
        {
            Console.WriteLine("Processing {0} web pages...", this.listToDownload.Count);
            foreach (Article art in this.listToDownload)
            {

                int counter = 0;
                try
                {
                    Console.WriteLine("Processing: {0}", art.given_title);
                    Uri urlToClean = new Uri(art.resolved_url);
                    HtmlWeb web = new HtmlWeb();
                    var doc = web.Load(art.resolved_url);
                    art.given_title = RemoveBadChars(art.given_title);
                    Directory.CreateDirectory(_localFolder + art.item_id);

                    //GET HREF (CSS and JavaScripts and ?)
                    ProcessLink(ref doc, ref counter, urlToClean, "//link[@href]", "href", _localFolder + art.item_id);

                    //GET IMAGES
                    ProcessLink(ref doc, ref counter, urlToClean, "//img[@src]", "src", _localFolder + art.item_id);

                    //GET SRC (Scripts or others)
                    ProcessLink(ref doc, ref counter, urlToClean, "//script[@src]", "src", _localFolder + art.item_id);
                    try
                    {
                        doc.Save(_localFolder + art.given_title + ".html");
                    }
                    catch (Exception)
                    {
                        Directory.Delete(_localFolder + art.item_id, true);
                        Console.WriteLine("Error at saving file: {0}", art.given_title);
                    }
                }
                catch (Exception)
                {
                    if (Directory.Exists(_localFolder + art.item_id))
                    {
                        Directory.Delete(_localFolder + art.item_id, true);
                    }
                    Console.WriteLine("Error downloading file: {0}", art.given_title);
                    continue;
                }
            }
        }

        public string RemoveBadChars(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();

            return new string(fileName.Where(m => !invalidChars.Contains(m)).ToArray());
        }
        /// <summary>
        /// Search HREF elements, download the attachments, repreparing elements
        /// </summary>
        /// <param name="doc">Html Page</param>
        /// <param name="counter">Number of archives processed</param>
        /// <param name="url">Link to save</param>
        /// <param name="xPathElement">Element to search for</param>
        private void ProcessLink(ref HtmlDocument doc, ref int counter, Uri url, string xPathElement, string atributoURL, string outputFolder)
        {
            DirectoryInfo dir = new DirectoryInfo(outputFolder);
            var nodes = doc.DocumentNode.SelectNodes(xPathElement);
            if (nodes == null)
            {
                return;
            }
            foreach (var link in nodes)
            {

                if (link.Attributes.Contains("type") && IsValidType(link.Attributes["type"].Value) || atributoURL == "src")
                {
                    HtmlAttribute att = link.Attributes[atributoURL];
                    Uri urlCorrect;

                    if (att.Value.IndexOf("http") == 0)
                    {
                        urlCorrect = new Uri(att.Value);
                    }
                    else if (att.Value.IndexOf("//") == 0)
                    {
                        urlCorrect = new Uri("http:" + att.Value);
                    }
                    else if (att.Value.IndexOf("/") == 0)
                    {
                        urlCorrect = new Uri(url.Scheme + "://" + url.Authority + att.Value);
                    }
                    else
                    {
                        urlCorrect = new Uri(url.AbsoluteUri.Remove(url.AbsoluteUri.LastIndexOf("/"), url.AbsoluteUri.Length - url.AbsoluteUri.LastIndexOf("/")) + "/" + att.Value);
                    }

                    using WebClient myWebClient = new WebClient();
                    string ext = "";
                    char[] del = { '.' };
                    string[] parts = urlCorrect.ToString().Split(del);
                    foreach (var t in parts)
                    {
                        ext = t;
                    }

                    char[] separators = { '&', '#', '?' };
                    foreach (var a in separators)
                    {
                        if (ext.Contains(a))
                        {
                            ext = ext.Split(a)[0];
                        }
                    }
                    try
                    {
                        counter++;
                        myWebClient.DownloadFile(urlCorrect, Path.Combine(dir.FullName, counter + "." + ext));
                    }
                    catch (Exception)
                    {
                        att.Value = urlCorrect.AbsoluteUri;
                        continue;
                    }
                    att.Value = "./" + dir.Name + @"/" + counter + "." + ext;
                }
            }
        }

        private bool IsValidType(string type)
        {
            bool result = false;
            switch (type.ToLower())
            {
                case @"text/javascript":
                case @"image/x-icon":
                case @"text/css":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }
    }
}
