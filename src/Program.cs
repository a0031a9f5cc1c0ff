using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using HtmlAgilityPack;

namespace PelleTo
{
    class Program
    {
        static void Main(string[] args)
        {
            DirectoryInfo dir;
            oAuth oa;
            try
            {
                dir = new DirectoryInfo(args[0]);
                if (!dir.Exists)
                {
                    throw new Exception("Invalid path.");
                }
            }
            catch
            {
                Console.WriteLine("This tools needs a valid local path in order to save webpages to disk.");
                Console.WriteLine("You must specify a valid path in the form: C:\\>PelleTo.exe c:\\temp");
                return;
            }

            oa = Authenticate(dir);

            Articles articles = new Articles(oa.code, oa.access_token, dir.FullName);

            articles.GetRemoteList();
            articles.PrepareSync(dir);
            articles.UpdatePocket();
            RemoveReadedLocalItems(articles, dir);
            articles.DownloadNewContent();

            Console.WriteLine("Process completed.");
        }

        /// <summary>
        /// Remove local device, downloaded articles that are readed on Pocket
        /// </summary>
        /// <param name="articles">Pocket articles that are readed</param>
        public static void RemoveReadedLocalItems(Articles articles, DirectoryInfo dir)
        {
            Console.WriteLine("Deleting {0} readed items from local folder.", articles.listToArchive.Count);
            //Delete items readed on Pocket
            foreach (Article art in articles.listToArchive)
            {
                Directory.Delete(Path.Combine(dir.FullName, art.item_id), true);
            }

            

            //Delete items that are not on remote
            List<string> fileToDelete = new List<string>();
            List<string> dirToDelete = new List<string>();
            bool removeFile;
            foreach (FileInfo fileOnLocalDir in dir.GetFiles("*.html"))
            {
                removeFile = true;
                foreach (Article artOnRemote in articles.listOnRemote)
                {
                    if (articles.RemoveBadChars(artOnRemote.given_title) + ".html" == fileOnLocalDir.Name)
                    {
                        removeFile = false;
                    }
                }
                if (removeFile)
                {
                    fileToDelete.Add(fileOnLocalDir.FullName);
                }
            }

            //Delete directories of files that are not on remote
            bool removeDir;
            foreach (DirectoryInfo dirOnLocalDir in dir.GetDirectories())
            {
                removeDir = true;
                foreach (Article artOnRemote in articles.listOnRemote)
                {
                    if (artOnRemote.item_id == dirOnLocalDir.Name)
                    {
                        removeDir = false;
                    }
                }
                if (removeDir)
                {
                    dirToDelete.Add(dirOnLocalDir.FullName);
                }
            }

            foreach (string archivo in fileToDelete)
            {
                File.Delete(archivo);
            }

            foreach (string archivo in dirToDelete)
            {
                Directory.Delete(archivo, true);
            }
        }

        /// <summary>
        /// Tries to load authorization info, if not exits in the filesystem ask to Get Pocket webservices
        /// </summary>
        /// <param name="dir">Path were te authprization is stored</param>
        /// <returns>Autorizatio object</returns>
        public static oAuth Authenticate(DirectoryInfo dir)
        {
            FileInfo wpFile = new FileInfo(Path.Combine(dir.FullName, "auth.conf"));
            oAuth oa;
            if (wpFile.Exists)
            {
                using (StreamReader reader = new StreamReader(wpFile.FullName))
                {
                    oa = JsonConvert.DeserializeObject<oAuth>(reader.ReadToEnd());
                }
            }
            else
            {
                using (StreamWriter writer = new StreamWriter(wpFile.FullName, false))
                {
                    oa = new oAuth(true);
                    writer.WriteLine(JsonConvert.SerializeObject(oa));
                }
            }
            return oa;
        }
    }
}
