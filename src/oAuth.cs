using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System.Web;

namespace PelleTo
{
    class oAuth
    {

        private string _code;
        private string _access_token;

        public string consumer_key
        {
            get { return "YOUR_CONSUMER_KEY"; }
        }
        public static string server
        {
            get { return Environment.GetEnvironmentVariable("POCKET_SERVER") ?? "https://getpocket.com"; }
        }
        public string redirect_uri { get; set; }
        public string state { get; set; }
        public string code
        {
            get { return _code; }
            set { _code = value; }
        }
        public string detailType { get; set; }
        public string access_token
        {
            get { return _access_token; }
            set { _access_token = value; }
        }

        public string tag { get; set; }

        private List<Action> _actions = new List<Action>();
        public List<Action> actions
        {
            get { return _actions; }
            set { _actions = value; }
        }
        public string item_id { get; set; }
        public string status { get; set; }

        [JsonConstructor]
        public oAuth(bool init = false)
        {
            if (init)
            {
                GetAuthorization();
            }
        }
        public oAuth(string code, string access_token)
        {
            _access_token = access_token;
            _code = code;
        }

        /// <summary>
        /// Obtain the Code and Token by requesting Authorization in Get Pocket
        /// </summary>
        public void GetAuthorization()
        {
            string redirectURLOnGetPocket = "symelio:authorizationFinished";
            string redirectURLOnWinPocket = "http://redirect.example";

            oAuth oa = new oAuth(false);
            oa.redirect_uri = redirectURLOnGetPocket;

            oa = Petition(server + "/v3/oauth/request", oa);
            this._code = oa.code;

            string uri = string.Format("{0}/auth/authorize?request_token={1}&redirect_uri={2}", server, _code, redirectURLOnWinPocket);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = uri;
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = true;
            Process p = new Process();
            p.StartInfo = startInfo;
            p.Start();
            Console.WriteLine("Press Enter once you have authorized PelleTo in your browser.");
            Console.ReadLine();

            oa = Petition(server + "/v3/oauth/authorize", oa);

            this._access_token = oa.access_token;
        }

        /// <summary>
        /// Do a petition of Get access token or Authorization.
        /// </summary>
        /// <param name="url">URI of petition</param>
        /// <param name="oa">As input parameter only uses redirect_uri, the rest of parameters are not necessary</param>
        /// <returns>The code and the token that you have to save to not to ask it again in any other petition</returns>
        private oAuth Petition(string url, oAuth oa)
        {
            string serialized = JsonConvert.SerializeObject(oa);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(serialized);
            }

            var result = string.Empty;
            using var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpResponse.GetResponseStream();
            using (var reader = new StreamReader(responseStream))
            {
                result = reader.ReadToEnd();
            }

            return JsonConvert.DeserializeObject<oAuth>(ParseResponse(result));

        }
        /// <summary>
        /// Makes a reformat of the string.
        /// From:   code=a1981d02-a385-c401-b8d7-a37790".
        /// To:     {"code":"a1981d02-a385-c401-b8d7-a37790"}
        /// </summary>
        private string ParseResponse(string response)
        {
            if (response.Contains("&"))
            {
                response = response.Split('&')[0];
            }

            return @"{'" + response.Replace("=", @"':'") + @"'}";
        }

        /// <summary>
        /// Do a petition to Get Articles or to Send Information
        /// </summary>
        /// <param name="url">URI of petition</param>
        /// <param name="oa">Request parameters, serialized as the body of the petition</param>
        /// <returns>The articles returned by the petition</returns>
        public Articles Operation(string url, oAuth oa)
        {
            string serialized = JsonConvert.SerializeObject(oa);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(serialized);
            }

            using var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream responseStream = httpResponse.GetResponseStream();
            using var streamReader = new StreamReader(responseStream);

            return JsonConvert.DeserializeObject<Articles>(streamReader.ReadToEnd());

        }

        /// <summary>
        /// Euqivalent to Operation, but using GET ?_=fgfgfgfg method. Unsople, but is mandatory to do Archive.
        /// </summary>
        public oAuth Archive(string url, oAuth oa)
        {
            oa.status = "1";

            string serialized = JsonConvert.SerializeObject(oa);
            if (oa.actions.Count > 0)
            {
                //http://getpocket.com/v3/send?actions=[{"action":"archive","item_id":xxxxx}]&access_token=yyyyyy&consumer_key=zzzzz
                string actions = @"actions=%5B";//Correct
                foreach (Action actual in oa.actions)
                {
                    actions += (HttpUtility.UrlEncode(@"{" + "\"action\"" + ":" + "\"archive\"" + "," + "\"item_id\"" +  ":"+  actual.item_id + @"}" + ",", System.Text.Encoding.UTF8));
                }
                actions = actions.Remove(actions.Length - 3, 3);
                actions += "%5D&access_token=" + oa.access_token + "&consumer_key=" + oa.consumer_key;
                url = url + "?" + actions;
                WebClient webClient = new WebClient();
                serialized = webClient.DownloadString(url);
            }
            return JsonConvert.DeserializeObject<oAuth>(serialized);

        }
    }
}
