/*
 * Drives the ConfluenceAPI client end to end against the in-process Confluence server replacement.
 * xUnit builds ConfluenceServerFixture once for this class, so all its tests share one server and
 * its stored pages. That is why titles, space keys and macro names are made unique with a GUID:
 * pages created by other tests then cannot match a search. The fixture writes the server address
 * into the static confluenceSettings fields, which Api reads to build every request URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ConfluenceAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    // Starts the Confluence server replacement on a free loopback port and points the client at it.
    public class ConfluenceServerFixture : IDisposable
    {
        readonly ConfluenceServer.Server server;

        public ConfluenceServerFixture()
        {
            // Binding to port 0 makes the system pick a free loopback port. The probe is stopped
            // so that the server can listen on that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // These credentials match the ones that SignedIn and SignsIn sign in with.
            server = new ConfluenceServer.Server(port, "tester:secret");
            server.Start();
            confluenceSettings.baseConfluenceServer = "http://127.0.0.1:" + port + "/";
            confluenceSettings.baseConfluenceAPIUri = confluenceSettings.baseConfluenceServer + "rest/api/content/";
        }

        public void Dispose() { server.Dispose(); }
    }

    public class ConfluenceTests : IClassFixture<ConfluenceServerFixture>
    {
        static string Api { get { return confluenceSettings.baseConfluenceAPIUri; } }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens or spaces, so a space key or macro
        /// name built from it fits the server's \S+ CQL patterns.
        /// </summary>
        static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N"); }

        static Confluence SignedIn()
        {
            Confluence confluence = new Confluence("tester", "secret");
            // An empty string from FillCookieJar means the sign-in worked.
            Assert.Equal("", confluence.FillCookieJar());
            return confluence;
        }

        static string NewPage(Confluence confluence, string space, string title, string body)
        {
            return confluence.createPage(Api, new ConfluencePageCreation
            {
                type = "page",
                title = title,
                space = new Dictionary<string, string> { { "key", space } },
                body = new BodyStorage { storage = new Dictionary<string, string> { { "value", body }, { "representation", "storage" } } }
            });
        }

        // the server's version number of an attachment, which grows each time its data is sent
        static int SentCount(Confluence confluence, string pageId, string name)
        {
            // The title query keeps only the attachment with exactly that name. If there is none,
            // the result is 0, meaning its data was never sent.
            JToken found = JObject.Parse(confluence.getPage(Api + pageId + "/child/attachment?title=" + name))["results"].FirstOrDefault();
            return found == null ? 0 : (int)found["version"]["number"];
        }

        [Fact]
        public void SignsIn()
        {
            Assert.Equal("", new Confluence("tester", "secret").FillCookieJar());

            Confluence wrong = new Confluence("tester", "wrong");
            // A wrong password is expected to give error text containing 401, after which getPage
            // returns null. A client built with no credentials is expected to fail the same way.
            Assert.Contains("401", wrong.FillCookieJar());
            Assert.Null(wrong.getPage(Api));
            Assert.Contains("401", new Confluence().FillCookieJar());
        }

        [Fact]
        public void CreatesAndReadsPage()
        {
            Confluence confluence = SignedIn();
            string title = Unique("Page ");
            string id = NewPage(confluence, "DOC", title, "<p>hello</p>");

            ConfluencePage page = confluence.RetrievePageByID(id);
            Assert.Equal(new object[] { id, title, "page", 1, "<p>hello</p>" },
                new object[] { page.id, page.title, page.pageType, page.version, page.body.DocumentNode.OuterHtml });
            Assert.Empty(page.attachments);

            string json = confluence.getPage(Api + id);
            // The server sends "_links.base", but the text from getPage is expected to carry that
            // key as "basename".
            Assert.Contains("\"basename\":", json);
            Assert.DoesNotContain("\"base\":", json);
            Assert.Equal("<p>hello</p>", confluence.getBodyOfPage(Api + id));
            // An unknown id is expected to give a page object with a null id rather than an
            // exception.
            Assert.Null(confluence.RetrievePageByID("missing").id);
        }

        [Fact]
        public void RetrievesPageByTitle()
        {
            Confluence confluence = SignedIn();
            string title = Unique("Title ");
            string id = NewPage(confluence, "DOC", title, "<p>by title</p>");

            Assert.Equal(id, confluence.RetrievePageByTitle(title).id);
            Assert.Null(confluence.RetrievePageByTitle(Unique("Unknown ")).id);
        }

        [Fact]
        public void UpdatesPageAsNextVersion()
        {
            Confluence confluence = SignedIn();
            string id = NewPage(confluence, "DOC", Unique("Update "), "<p>old</p>");
            ConfluencePage page = confluence.RetrievePageByID(id);

            page.body.LoadHtml("<p>edited</p>");
            confluence.UpdateExistingPage(page);

            ConfluencePage updated = confluence.RetrievePageByID(id);
            Assert.Equal(2, updated.version);
            Assert.Equal("<p>edited</p>", updated.body.DocumentNode.OuterHtml);
        }

        [Fact]
        public void RetrievesPagesWithMacroInSpacePastFirstWindow()
        {
            Confluence confluence = SignedIn();
            string space = Unique("S"), other = Unique("S"), macro = Unique("m");
            string withMacro = "<ac:structured-macro ac:name=\"" + macro + "\"></ac:structured-macro>";
            // 101 matching pages are more than the server's default window of 25 results, so the
            // client must fetch several windows. The expected order is the order of creation.
            List<string> expected = Enumerable.Range(0, 101).Select(i => NewPage(confluence, space, Unique("Macro "), withMacro)).ToList();
            NewPage(confluence, space, Unique("Plain "), "<p>no macro</p>");
            string elsewhere = NewPage(confluence, other, Unique("Other "), withMacro);

            List<ConfluencePage> found = confluence.RetrievePagesWithMacro(space, macro);
            Assert.Equal(expected, found.Select(p => p.id));
            // The plain page checks the macro filter and the page in the other space checks the
            // space filter. An empty space searches every space, so that page is expected last.
            Assert.Equal(expected.Concat(new[] { elsewhere }), confluence.RetrievePagesWithMacro("", macro).Select(p => p.id));
        }

        [Fact]
        public void JsonToAttachmentSendsOnlyNewOrChangedContent()
        {
            Confluence confluence = SignedIn();
            string id = NewPage(confluence, "DOC", Unique("Json "), "<p>data</p>");

            // The first send creates the attachment. The second, with different content, is
            // expected to replace its data rather than add a second attachment.
            confluence.JsonToAttachment(id, "data.json", "{\"a\":1}", "application/json");
            Assert.Equal(1, (int)confluence.GetJsonAttachmentAsJObject(id, "data.json")["a"]);

            confluence.JsonToAttachment(id, "data.json", "{\"a\":2}", "application/json");
            Assert.Equal(2, (int)confluence.GetJsonAttachmentAsJObject(id, "data.json")["a"]);
            Assert.Single(confluence.RetrievePageByID(id).attachments);
            // The server's version of 2 shows that the changed content was sent.
            Assert.Equal(2, SentCount(confluence, id, "data.json"));

            confluence.JsonToAttachment(id, "data.json", "{\"a\":2}", "application/json");
            // Sending identical content is expected to leave the version at 2, because nothing is
            // uploaded.
            Assert.Equal(2, SentCount(confluence, id, "data.json"));
        }

        [Fact]
        public void FileToAttachmentSendsWhenVersionDiffers()
        {
            Confluence confluence = SignedIn();
            string id = NewPage(confluence, "DOC", Unique("File "), "<p>files</p>");
            ConfluencePage page = confluence.RetrievePageByID(id);
            // -1 stands for no attachment of that name on the page.
            Assert.Equal(-1, confluence.GetConfluenceAttachVersion(page, "build.txt"));

            // The last argument acts as a version: sending "changed" with the same "1" leaves the
            // upload count at 1, and the bytes sent with "2" raise it to 2.
            confluence.FileToAttachment(page, "build.txt", null, new List<string> { "one", "two" }, null, "text/plain", "1");
            page = confluence.RetrievePageByID(id);
            Assert.Equal(1, confluence.GetConfluenceAttachVersion(page, "build.txt"));

            confluence.FileToAttachment(page, "build.txt", null, new List<string> { "changed" }, null, "text/plain", "1");
            Assert.Equal(1, SentCount(confluence, id, "build.txt"));

            confluence.FileToAttachment(page, "build.txt", null, null, new byte[] { 1, 2 }, "application/octet-stream", "2");
            page = confluence.RetrievePageByID(id);
            Assert.Equal(2, confluence.GetConfluenceAttachVersion(page, "build.txt"));
            Assert.Equal(2, SentCount(confluence, id, "build.txt"));

            // The lines are expected to be joined into one text, and the é to survive the round
            // trip.
            confluence.FileToAttachment(page, "text.json", null, new List<string> { "{\"name\":", "\"caf\u00e9\"}" }, null, "application/json", "1");
            Assert.Equal("caf\u00e9", (string)confluence.GetJsonAttachmentAsJObject(id, "text.json")["name"]);

            // With neither lines nor bytes there is nothing to send, so no attachment is expected
            // to be created and the count stays 0.
            confluence.FileToAttachment(page, "empty.txt", null, null, null, "text/plain", "1");
            Assert.Equal(0, SentCount(confluence, id, "empty.txt"));
        }

        [Fact]
        public void ReadsJsonAttachmentsBack()
        {
            Confluence confluence = SignedIn();
            string id = NewPage(confluence, "DOC", Unique("Read "), "<p>read</p>");
            confluence.JsonToAttachment(id, "list.json", "[1,2,3]", "application/json");
            confluence.JsonToAttachment(id, "object.json", "{\"name\":\"x\"}", "application/json");

            Assert.Equal(new[] { 1, 2, 3 }, confluence.GetJsonAttachmentAsJArray(id, "list.json").Select(t => (int)t));
            // "OBJECT.json" is expected to find "object.json", so attachment names are matched
            // without regard to case.
            Assert.Equal("x", (string)confluence.GetJsonAttachmentAsJObject(id, "OBJECT.json")["name"]);
            // A missing attachment is expected to give null from both readers rather than an
            // exception.
            Assert.Null(confluence.GetJsonAttachmentAsJObject(id, "missing.json"));
            Assert.Null(confluence.GetJsonAttachmentAsJArray(id, "missing.json"));
        }
    }
}
