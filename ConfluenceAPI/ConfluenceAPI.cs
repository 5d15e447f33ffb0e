using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using HtmlAgilityPack;
using System.Text;

namespace ConfluenceAPI
{
    public static class confluenceSettings
    {
        public static string baseConfluenceServer = "https://wiki.example/";
        public static string baseConfluenceAPIUri = baseConfluenceServer + "rest/api/content/";
        public static System.Net.SecurityProtocolType currentSPT = System.Net.SecurityProtocolType.Tls12;
    }
    public class Confluence
    {
        private CookieContainer cookies { get; set; }
        private string credential = "";
        public Confluence()
        {
            cookies = new CookieContainer();
        }
        public Confluence(string cred)
        {
            cookies = new CookieContainer();
            credential = cred;
        }
        public Confluence(string user, string pass)
        {
            cookies = new CookieContainer();
            credential = EncodeCredentials(user, pass);
        }

        private string EncodeCredentials(string user, string pass)
        {
            var toEncode = System.Text.Encoding.UTF8.GetBytes(user + ":" + pass);

            return Convert.ToBase64String(toEncode);
        }
        
        private bool isAttachment(JObject input, string toCompare)
        {
            JArray resultsArray = JArray.Parse(input.Property("results").Value.ToString());
            foreach (JToken result in resultsArray)
            {
                JObject tempObj = (JObject)result;
                string objTitle = tempObj.Property("title").Value.ToString();
                if (objTitle.ToLower() == toCompare.ToLower())
                {
                    return true;
                }
            }
            return false;
        }


        //Checks if the version of the output in confluence is older than the version of the attachmentName
        private bool isOlder(JObject input, string attachment, string version)
        {
            JArray resultsArray = JArray.Parse(input.Property("results").Value.ToString());
            foreach (JToken result in resultsArray)
            {
                JObject tempObj = (JObject)result;
                if (tempObj.Property("title").Value.ToString() == attachment)
                {
                    string Extensions = tempObj.Property("extensions").Value.ToString();
                    string tempVersion = JObject.Parse(Extensions).Property("comment").Value.ToString();
                    if (tempVersion == version)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        private string getDownloadLocation(JObject response)
        {
            return (string)response["results"][0]["_links"]["download"];
        }
        private string getDownloadId(JObject response)
        {
            return (string)response["results"][0]["id"];
        }
        private string PerformConnection(string action, string pageUri)
        {
            //send the api request
            HttpWebRequest request = WebRequest.Create(pageUri) as HttpWebRequest;
            // The shared protocol setting is process-wide on ServicePointManager; it is set before
            // the request is sent, so the TLS version used comes from
            // confluenceSettings.currentSPT.
            SetConnectionProtocols();
            request.CookieContainer = cookies;
            request.ContentType = "application/json";
            request.Method = action;

            string output = "";
            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //get the response
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        output = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException)
            {
                #region Error handling
                // Any WebException, including HTTP error statuses, becomes null here, and callers
                // treat null as "request failed".
                output = null;
                #endregion
            }

            return output;
        }

        private string PerformConnection(string action, string pageUri, string streamString)
        {
            //send the api request
            HttpWebRequest request = WebRequest.Create(pageUri) as HttpWebRequest;
            System.Net.ServicePointManager.SecurityProtocol = confluenceSettings.currentSPT;
            request.CookieContainer = cookies;
            request.ContentType = "application/json";
            request.Method = action;

            //enter the input json
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(streamString);
            }

            string output = "";
            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //get the response
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        output = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                #region Error handling
                Console.WriteLine("[ERROR] {0}", ex.Message);
                #endregion
            }
            return output;
        }

        private string PutPage(string pageUri, string inputJson)
        {
            return PerformConnection("PUT", pageUri, inputJson);
        }
        
        private void SetConnectionProtocols()
        {
            System.Net.ServicePointManager.SecurityProtocol = confluenceSettings.currentSPT;
        }

        private byte[] LoadFileIntoMemory(string file)
        {
            byte[] toReturn = null;
            //load file into memory
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                toReturn = new byte[fs.Length];
                // A single Read for the whole length; the cast to int limits files to 2 GB.
                fs.Read(toReturn, 0, (int)fs.Length);
            }
            return toReturn;
        }
        private byte[] ConvertContentsToByteArray(IList<string> toConvert)
        {
            byte[] toReturn = null;
            //Convert contents of JSON to a byte array
            toReturn = System.Text.Encoding.UTF8.GetBytes(string.Join(string.Empty, toConvert));

            return toReturn;
        }

        private ConfluenceAttachmentInfo GetAttachmentInfo(JObject  attachmentJObject)
        {
            ConfluenceAttachmentInfo attachInfo = new ConfluenceAttachmentInfo();
            attachInfo.attachmentID = null;
            attachInfo.filename = null;
            attachInfo.comment = null;
            
            attachInfo.attachmentID = attachmentJObject["id"].ToString();
            attachInfo.filename  = attachmentJObject["title"].ToString();
            attachInfo.comment = attachmentJObject["extensions"]["comment"].ToString();
            attachInfo.downloadLocation = attachmentJObject["_links"]["download"].ToString();

            return attachInfo;
        }
        private List<ConfluenceAttachmentInfo> GetAttachments(string pageId)
        {
            List<ConfluenceAttachmentInfo> toReturn = new List<ConfluenceAttachmentInfo>();

            // The loop only ends through a break: on a failed request (null), or when a page of
            // 200 comes back with no results. A whitespace-only response breaks neither way, so
            // the next window is requested. With 450 attachments the starts are 0, 200, 400 and
            // 600, and the fourth call returns an empty results array.
            for (int start = 0; start >= 0; start += 200)
            {
                string jsonString = getPage(confluenceSettings.baseConfluenceAPIUri + pageId + string.Format("/child/attachment?limit={0}&start={1}", 200, start));
                if (jsonString == null)
                {
                    break;
                }
                else if (!string.IsNullOrWhiteSpace(jsonString))
                {
                    JObject desJson = jsonString.DeserializeResponse();
                    JArray resultsArray = JArray.Parse(desJson.Property("results").Value.ToString());
                    if(resultsArray.Count == 0)
                    {
                        break;
                    }
                    foreach (JToken attachment in resultsArray)
                    {
                        JObject attachmentJson = (JObject)attachment;
                        ConfluenceAttachmentInfo attachInfo = GetAttachmentInfo(attachmentJson);
                        toReturn.Add(attachInfo);
                    }
                }
            }

            return toReturn;
        }

        private string wrapInQuotes(string input)
        {
            return "\"" + input + "\"";
        }
        private string EndpointCombine(string prefix, string suffix)
        {
            string toReturn = prefix;
            // Exactly one slash ends up at the join: "a/" + "/b" becomes "a/b", and "a" + "b"
            // becomes "a/b".
            if (toReturn.EndsWith("/") && suffix.StartsWith("/"))
            {
                toReturn = toReturn.TrimEnd('/');//Remove one of the slashes.
            }
            else if (!toReturn.EndsWith("/") && !suffix.StartsWith("/"))
            {
                toReturn = toReturn + "/";
            }

            return toReturn + suffix;
        }
        public string FillCookieJar()
        {
            //New cookie container to hold the session found in confluence uri
            cookies = new CookieContainer();
            
            //create the request
            HttpWebRequest request = WebRequest.Create(confluenceSettings.baseConfluenceAPIUri) as HttpWebRequest;
            SetConnectionProtocols();
            request.CookieContainer = cookies;
            request.ContentType = "application/json";
            request.Method = "GET";

            // An empty or whitespace credential falls back to the Windows identity of the current
            // process instead of Basic authentication.
            if (!string.IsNullOrWhiteSpace(credential))
            {
                request.Headers.Add("Authorization", "Basic " + credential);
            }
            else
            {
                //Use default system credentials.
                request.UseDefaultCredentials = true;
            }


            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                }
            }
            catch (WebException e)
            {
                // On failure the exception message is returned instead of being thrown; an empty
                // string means the session request succeeded.
                return e.Message;
            }

            return "";//No message to return if succeeds.
        }

        public void PostAttachment(string pageUri, ConfluenceAttachment attachmentData)
        {
            try
            {
                //unique separator for multi part data
                string boundary = string.Format("----------{0:N}", Guid.NewGuid());

                //send the api request
                HttpWebRequest request = WebRequest.Create(pageUri) as HttpWebRequest;
                System.Net.ServicePointManager.SecurityProtocol = confluenceSettings.currentSPT;
                request.CookieContainer = cookies;
                //set up request headers. Atlassian Token: no-check is vital for confluence api R.E.S.T.
                request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                // Without this header the server rejects multipart posts as a cross-site request.
                request.Headers.Add("X-Atlassian-Token", "no-check");
                request.Method = "POST";

                //wrap the attachment content in a stream
                Stream stream = new MemoryStream(attachmentData.content);

                MemoryStream requestBody = new MemoryStream();
                StreamWriter writer = new StreamWriter(requestBody);

                writer.WriteLine("--" + boundary);
                writer.WriteLine(@"Content-Disposition: form-data; name=""file""; filename=""" + attachmentData.FileName + @"""");
                writer.WriteLine("Content-Type: " + attachmentData.attachmentType);
                writer.WriteLine();
                // Flushing before CopyTo makes the part headers land in requestBody ahead of the
                // file bytes; skipping it would put the raw content before its headers.
                writer.Flush();

                //then return stream data to request body
                stream.CopyTo(requestBody);

                //then add footer so the resource knows when the current data request (for the attachment) is complete
                writer.WriteLine();
                writer.WriteLine("--" + boundary);
                writer.WriteLine(@"Content-Disposition: form-data; name=""minorEdit""; filename=""minorEdit""");
                writer.WriteLine();
                writer.Write("true");
                writer.Flush();
                // This line break ends the minorEdit value before the next boundary.
                writer.WriteLine();

                writer.WriteLine("--" + boundary);
                writer.WriteLine(@"Content-Disposition: form-data; name=""comment""");
                writer.WriteLine();
                writer.WriteLine(attachmentData.comment);

                //write end of memorystream data.
                writer.WriteLine("--" + boundary + "--");
                writer.Flush();

                //reset after flush
                requestBody.Seek(0, SeekOrigin.Begin);

                //set content length to new length of the stream created.
                request.ContentLength = requestBody.Length;

                //copy the stream data to the request stream data, then close it.
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestBody.CopyTo(requestStream);
                }

                //close the stream to avoid memory leaks
                writer.Dispose();
                stream.Dispose();
                requestBody.Dispose();

                //get the response
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        //read all of the results from the response request
                        string output = reader.ReadToEnd();
                        Console.WriteLine(output);
                    }
                }
            }

            catch (WebException ex)
            {
                //print response to output
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        Console.Write(reader.ReadToEnd());
                    }
                }
                Console.WriteLine("{0}:" + "[WEBEXCEPTION] {1}", DateTime.Now.ToString(), ex.ToString());
            }
        }
        
        //This uses the API to get the entire json response for a page.
        public string getPage(string pageUri)
        {
            string pageData = PerformConnection("GET", pageUri);
            if (pageData != null)
            {
                //replace base key to basename since base is special keyword
                pageData = pageData.Replace(@"""base"":", @"""basename"":");
            }
            return pageData;
        }

        //This is the start of the json -> to attachment process. Determines if the page data exists, or if the attachment exists.
        //then perform the correct action. If the page data exists but the attachment does not exist, call posttoconfluence
        //If the page data does not exist, cause failure.
        public void JsonToAttachment(string confluencePageId, string attachmentName, string content, string contentType)
        {
            string metaData = getPage(confluenceSettings.baseConfluenceAPIUri + confluencePageId + @"/child/attachment?title=" + Uri.EscapeDataString(attachmentName));

            if (metaData == null)
            {
                return;//cause failure
            }
            JObject jsonObject = metaData.DeserializeResponse();

            string uri = confluenceSettings.baseConfluenceAPIUri + confluencePageId + @"/child/attachment/";

            //IF Attachment Exists
            bool bIsAttachment = isAttachment(jsonObject, attachmentName);
            if (bIsAttachment)
            {
                // The first result is taken as the match, which relies on the title filter having
                // narrowed results to that attachment. isAttachment compares names
                // case-insensitively, so a name differing only in case still counts as existing.
                string download_location = getDownloadLocation(jsonObject);
                string download_id = getDownloadId(jsonObject);

                // The download is read as it is: getPage would rename "base" keys inside the content.
                string confluenceDownload = PerformConnection("GET", confluenceSettings.baseConfluenceServer + download_location);
                if (confluenceDownload == null)
                {
                    return;
                }
                if (download_id != "")
                {
                    uri = uri + download_id + @"/data";
                }
                ConfluenceAttachment toSend = new ConfluenceAttachment();
                // Change detection compares the text as a whole string: the downloaded body
                // against the new content, with no normalisation of line endings or encoding.
                if (content != confluenceDownload)
                {
                    Console.WriteLine("Changes Detected. Updating...");

                    toSend.FileName = attachmentName;
                    toSend.attachmentType = contentType;
                    toSend.content = System.Text.Encoding.UTF8.GetBytes(content);
                    //save file attachment.
                    PostAttachment(uri, toSend);
                }
                else
                {
                    //no difference in the file on confluence and the current output
                    Console.WriteLine("No differences detected with existing page attachment.");
                    Console.WriteLine("Nothing new to upload.");
                }
            }
            else
            {
                //handle new file here.
                ConfluenceAttachment newAttachment = new ConfluenceAttachment();

                Console.WriteLine("New file Detected. Sending...");

                newAttachment.FileName = attachmentName;
                // New attachments are always sent as application/octet-stream, whatever
                // contentType was passed; only updates use contentType.
                newAttachment.attachmentType = "application/octet-stream";
                newAttachment.content = System.Text.Encoding.UTF8.GetBytes(content);
                PostAttachment(uri, newAttachment);
            }
        }

        public int GetConfluenceAttachVersion(ConfluencePage curPage, string attachmentName)
        {
            // Returns -1 when the attachment is absent or its comment is not an integer.
            int toReturn = -1;
            string uri = confluenceSettings.baseConfluenceAPIUri + curPage.id + @"/child/attachment/";

            //IF Attachment Exists
            bool bIsAttachment = curPage.isAttachment(attachmentName);
            if (bIsAttachment)
            {
                string version = curPage.GetAttachInfo(attachmentName).comment;
                int parsedValue = -1;
                if (int.TryParse(version, out parsedValue))
                {
                    toReturn = parsedValue;
                }
            }
            return toReturn;
        }
        //Push a file to an attachment, only if its version differs from the version on confluence
        public void FileToAttachment(ConfluencePage curPage, string attachmentName, string fileToAttach, IList<string> stringContents,
            byte[] binaryContents, string contentType, string version)
        {
            string uri = confluenceSettings.baseConfluenceAPIUri + curPage.id + @"/child/attachment/";

            // With both inputs null nothing is sent; when both are given, binaryContents wins.
            bool anyPageInfo = (stringContents != null || binaryContents != null);
            if (!anyPageInfo)
            {
                return;//cause failure
            }//IF Attachment Exists
            byte[] convertedBytes = binaryContents != null ? binaryContents : ConvertContentsToByteArray(stringContents);
            bool bIsAttachment = curPage.isAttachment(attachmentName);
            if (bIsAttachment)
            {
                //Check the version, to see if it differs
                bool newerVersion = curPage.GetAttachInfo(attachmentName).comment != version;
                if (newerVersion)
                {
                    ConfluenceAttachmentInfo toUpdate = curPage.GetAttachInfo(attachmentName);
                    // Without an id, the post goes to the collection uri, which adds an attachment
                    // instead of updating the existing one's data.
                    if (!string.IsNullOrWhiteSpace(toUpdate.attachmentID))
                    {
                        uri = uri + toUpdate.attachmentID + @"/data";
                    }

                    ConfluenceAttachment toSend = new ConfluenceAttachment();
                    toSend.FileName = attachmentName;
                    toSend.attachmentType = contentType;
                    toSend.content = convertedBytes;
                    toSend.comment = version;
                    PostAttachment(uri, toSend);
                }
            }
            else
            {
                //handle new file here.
                ConfluenceAttachment newAttachment = new ConfluenceAttachment();

                Console.WriteLine("New file Detected. Sending...");

                newAttachment.FileName = attachmentName;
                newAttachment.attachmentType = contentType;
                newAttachment.content = convertedBytes;
                newAttachment.comment = version;

                PostAttachment(uri, newAttachment);
            }
        }
        /// <summary>
        /// Creates a confluence page with these important settings.
        /// All other settings will be left default.
        /// </summary>
        /// <param name="uri">The uri for where the confluence page should be created</param>
        /// <param name="pageSettings">All of the settings to be applied to a confluence page</param>
        /// <returns>The new id of the wikipage that was created</returns>
        public string createPage(string uri, ConfluencePageCreation pageSettings)
        {
            string pageData = PerformConnection("POST", uri, pageSettings.ToJson());
            JObject desJson = pageData.DeserializeResponse();
            // Throws if the POST failed, because the error path returns an empty string and this
            // code assumes the response has an "id".
            return (string)((JValue)desJson["id"]).Value;
        }

        //Gets the string that represents the body(json text) for the page
        public string getBodyOfPage(string uri)
        {
            JObject content = getPage(uri + "?expand=body.storage").DeserializeResponse();
            // A missing body or a failed fetch throws here instead of returning null.
            return (string)((JValue)content["body"]["storage"]["value"]).Value;
        }

        //Builds a jobject holding the new body content of a page
        public JObject generateNewJObjectBody(string newBodyContent)
        {
            return JObject.FromObject(new
            {
                body = new
                {
                    storage = new
                    {
                        value = newBodyContent
                    }
                }
            });
        }
        public List<ConfluencePage>RetrievePagesWithMacro(string project, string macroId)
        {
            List<ConfluencePage> toReturn = new List<ConfluencePage>();
            List<string> checkDuplicates = new List<string>();
            // There is no loop condition; paging stops only when a request fails or a window of
            // 100 returns no results. Pages already seen are skipped by id, so a page showing up
            // in two windows is added once.
            for (int start = 0, limit = 100; ; start += limit)
            {
                string proj = "";
                if (!string.IsNullOrWhiteSpace(project))
                {
                    // The space clause and the AND joining it to the macro clause are written
                    // already URL-encoded, while the rest of the CQL is inserted raw, so project
                    // and macroId must not need escaping.
                    proj = @"space = " + project + @"%20AND%20";
                }
                string searchAPIForProjectwithMacro = confluenceSettings.baseConfluenceAPIUri + @"search?cql=" + proj + @"macro = " + macroId + @"&limit=" + limit.ToString() + @"&start=" + start.ToString() + @"&expand=body.storage,version";
                string searchResponse = PerformConnection("GET", searchAPIForProjectwithMacro);
                JObject desJson = searchResponse == null ? null : searchResponse.DeserializeResponse();
                if (desJson == null)
                {
                    break;
                }
                if (desJson["results"].Count() == 0)
                {
                    break;
                }

                foreach (JToken result in desJson["results"])
                {
                    JObject json = (JObject)result;
                    // Only pages whose status is "current" are kept; any other status is skipped
                    // before the body is parsed.
                    if (json["status"].ToString() != "current")
                    {
                        continue;
                    }

                    HtmlDocument body = new HtmlDocument();
                    body.OptionFixNestedTags = true;
                    body.OptionWriteEmptyNodes = true;
                    body.LoadHtml(json["body"]["storage"]["value"].ToString());

                    // Two separate documents are parsed from the same stored value, so changes
                    // made to body leave oldBody as the unedited copy of the page.
                    HtmlDocument oldBody = new HtmlDocument();
                    oldBody.OptionFixNestedTags = true;
                    oldBody.OptionWriteEmptyNodes = true;
                    oldBody.LoadHtml(json["body"]["storage"]["value"].ToString());

                    string representation = json["body"]["storage"]["representation"].ToString();
                    string title = json["title"].ToString();
                    string id = json["id"].ToString();
                    string type = json["type"].ToString();
                    // int.Parse throws if the version number is missing or not numeric, which
                    // aborts the whole search rather than skipping the page.
                    int version = int.Parse(json["version"]["number"].ToString());

                    //find duplicated pages and ignore them.
                    if (checkDuplicates.Contains(id))
                    {
                        continue;
                    }
                    checkDuplicates.Add(id);
                    // Each kept page costs at least one more request to list its attachments, so a
                    // search over N pages makes N extra attachment listings.
                    List<ConfluenceAttachmentInfo> attachList = GetAttachments(id);
                    ConfluencePage newPage = new ConfluencePage
                    {
                        title = title,
                        id = id,
                        body = body,
                        oldBody = oldBody,
                        version = version,
                        representation = representation,
                        pageType = type,
                        attachments = attachList
                    };
                    toReturn.Add(newPage);
                }
            }
            return toReturn;
        }

        //Update and existing page's body using the confluence api.
        public void UpdateExistingPage(ConfluencePage curPage)
        {
            string newData = curPage.body.DocumentNode.OuterHtml;
            JObject submitData = JObject.FromObject(new
            {
                body = new
                {
                    storage = new
                    {
                        value = newData,
                        representation = curPage.representation
                    }
                },
                version = new
                {
                    number = curPage.version + 1 //increment page version by 1
                },
                title = curPage.title,
                type = curPage.pageType
            });
            string uri = confluenceSettings.baseConfluenceAPIUri + curPage.id;
            PutPage(uri, submitData.ToString());
        }
        /***
         Takes in an Id of a page and the name of an attachment and performs a search of that pageId, finding the attachment matching the name of 
         attachName and convert the JSON of that file into a jobject and return it.
         ***/
        public JObject GetJsonAttachmentAsJObject(string curPage, string attachName)
        {
            List<ConfluenceAttachmentInfo> attachmentInfo = GetAttachments(curPage);
            foreach (ConfluenceAttachmentInfo info in attachmentInfo)
            {
                // Only the first case-insensitive filename match is read; a null json from a
                // failed download returns null instead of trying later matches.
                if (info.filename.ToLower() == attachName.ToLower())
                {
                    // downloadLocation is a server-relative path; EndpointCombine makes sure
                    // exactly one slash joins it to the base server.
                    string json = PerformConnection("GET", EndpointCombine(confluenceSettings.baseConfluenceServer, info.downloadLocation));
                    if (json == null)
                    {
                        return null;
                    }
                    JObject jsonObj = json.DeserializeResponse();
                    return jsonObj;
                }
            }

            return null;
        }
        /***
         Takes in an Id of a page and the name of an attachment and performs a search of that pageId, finding the attachment matching the name of 
         attachName and convert the JSON of that file into a jarray and return it.
         ***/

        public JArray GetJsonAttachmentAsJArray(string curPage, string attachName)
        {
            List<ConfluenceAttachmentInfo> attachmentInfo = GetAttachments(curPage);
            foreach (ConfluenceAttachmentInfo info in attachmentInfo)
            {
                if (info.filename.ToLower() == attachName.ToLower())
                {

                    string json = PerformConnection("GET", EndpointCombine(confluenceSettings.baseConfluenceServer, info.downloadLocation));
                    if (json == null)
                    {
                        return null;
                    }
                    JArray jsonArr = json.DeserializeResponseToJArray();
                    return jsonArr;
                }
            }

            return null;
        }
        //Returns the ConfluencePage found by the page id inputted
        public ConfluencePage RetrievePageByID(string pageID)
        {
            //Property for pages in confluence
            ConfluencePage returnPage = new ConfluencePage();
            string uri = confluenceSettings.baseConfluenceAPIUri + pageID + @"?expand=body.storage,version";
            string pageResponse = PerformConnection("GET", uri);
            JObject json = pageResponse == null ? null : pageResponse.DeserializeResponse();
            // A failed fetch returns an empty ConfluencePage with a null id and body, not null, so
            // callers must check the id.
            if (json != null)
            {
                HtmlDocument body = new HtmlDocument();
                body.OptionFixNestedTags = true;
                body.OptionWriteEmptyNodes = true;
                body.LoadHtml(json["body"]["storage"]["value"].ToString());

                HtmlDocument oldBody = new HtmlDocument();
                oldBody.OptionFixNestedTags = true;
                oldBody.OptionWriteEmptyNodes = true;
                oldBody.LoadHtml(json["body"]["storage"]["value"].ToString());

                string representation = json["body"]["storage"]["representation"].ToString();
                string title = json["title"].ToString();
                string type = json["type"].ToString();
                int version = int.Parse(json["version"]["number"].ToString());
                
                List<ConfluenceAttachmentInfo> attachList = GetAttachments(pageID);
                //Fill in data for query.
                returnPage.title = title;
                returnPage.id = pageID;
                returnPage.body =  body;
                returnPage.oldBody = oldBody;
                returnPage.version = version;
                returnPage.representation = representation;
                returnPage.pageType = type;
                returnPage.attachments = attachList;

            }
            return returnPage;
        }

        //Returns the ConfluencePage found by the page title inputted
        public ConfluencePage RetrievePageByTitle(string toFindTitle)
        {
            //Property for pages in confluence
            ConfluencePage returnPage = new ConfluencePage();
            string getPage = confluenceSettings.baseConfluenceAPIUri + @"search?cql=title=""" + Uri.EscapeDataString(toFindTitle.Replace(@"""", @"\""")) + @"""&limit=1&expand=body.storage,version";
            string pageResponse = PerformConnection("GET", getPage);
            JObject json = pageResponse == null ? null : pageResponse.DeserializeResponse();
            // A failed request or no match returns an empty ConfluencePage, the same result as a
            // failed RetrievePageByID.
            if (json == null || json["results"].Count() == 0)
            {
                return returnPage;
            }

            JObject result = (JObject)json["results"][0];
            HtmlDocument body = new HtmlDocument();
            body.OptionFixNestedTags = true;
            body.OptionWriteEmptyNodes = true;
            body.LoadHtml(result["body"]["storage"]["value"].ToString());

            HtmlDocument oldBody = new HtmlDocument();
            oldBody.OptionFixNestedTags = true;
            oldBody.OptionWriteEmptyNodes = true;
            oldBody.LoadHtml(result["body"]["storage"]["value"].ToString());

            string representation = result["body"]["storage"]["representation"].ToString();
            string title = result["title"].ToString();
            string id = result["id"].ToString();
            string type = result["type"].ToString();
            int version = int.Parse(result["version"]["number"].ToString());
            List<ConfluenceAttachmentInfo> attachList = GetAttachments(id);
            //Fill in data for query.
            returnPage.title = title;
            returnPage.id = id;
            returnPage.body = body;
            returnPage.oldBody = oldBody;
            returnPage.version = version;
            returnPage.representation = representation;
            returnPage.pageType = type;
            returnPage.attachments = attachList;

            return returnPage;
        }
    }
    //A Page on confluence.
    public class ConfluencePage
    {
        public string title { get; set; }
        public HtmlDocument body { get; set; }
        public HtmlDocument oldBody { get; set; }
        public string id { get; set; }
        public int version { get; set; }
        public string representation { get; set; }
        public string pageType { get; set; }

        public List<ConfluenceAttachmentInfo> attachments { get; set; }
        
        public ConfluencePage()
        {
            attachments = new List<ConfluenceAttachmentInfo>();
        }

        //checks if a page contains a file specified by name. Returns true if it does.
        public bool isAttachment(string filename)
        {
            foreach (ConfluenceAttachmentInfo attach in attachments)
            {
                // Names are compared case-insensitively, so "A.json" and "a.json" count as the
                // same attachment.
                if (attach.filename.ToLower() == filename.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        //GetsAttachment info by Filename
        public ConfluenceAttachmentInfo GetAttachInfo(string filename)
        {
            foreach (ConfluenceAttachmentInfo attach in attachments)
            {
                if(attach.filename.ToLower() == filename.ToLower())
                {
                    return attach;
                }
            }
            // Returns null when no name matches; callers that read .comment must call isAttachment
            // first.
            return null;
        }
    }

    public class ConfluenceAttachment
    {
        public string FileName { get; set; }
        public byte[] content { get; set; }
        public string attachmentType { get; set; }
        public string comment { get; set; }
    }

    public class ConfluenceAttachmentInfo
    {
        public string filename { get; set; }
        public string attachmentID { get; set; }
        public string comment { get; set; }
        public string downloadLocation { get; set; }
    }

    public class ConfluencePageCreation
    {
        public string type { get; set; }
        public string title { get; set; }
        public Dictionary<string, string> space { get; set; }
        
        //body options
        public BodyStorage body { get; set; }
        public List<ancestorPageInfo> ancestors { get; set; }
    }
    public class BodyStorage
    {
        public Dictionary<string, string> storage { get; set; }
    }

    public class ancestorPageInfo
    {
        public string type { get; set; }
        public string id { get; set; }
    }
    //Json functions to convert different types of data for computation
    public static class JsonHelper
    {
        //Takes a type as a object and performs a json serialization to convert it the inputted type into json.
        public static string ToJson(this object toConvert)
        {
            // Indented formatting only adds whitespace; the server parses it the same as compact
            // JSON.
            return JsonConvert.SerializeObject(toConvert, Formatting.Indented);
        }

        //Takes a string and converts it from json representation into a json object
        //to return for processing.
        public static JObject DeserializeResponse(this string toDeserialize)
        {
            JObject results = JsonConvert.DeserializeObject<JObject>(toDeserialize);
            return results;
        }
        //Takes a string and converts it from json representation into a json arrayobject
        //to return for processing.
        public static JArray DeserializeResponseToJArray(this string toDeserialize)
        {
            JArray results = JsonConvert.DeserializeObject<JArray>(toDeserialize);
            return results;
        }
    }
};
