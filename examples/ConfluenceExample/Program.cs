/*
 * Runs one Confluence round trip from the command line against the space named by the last
 * argument. The two static addresses on confluenceSettings are set first from the server argument,
 * and only then is the client made and signed in. FillCookieJar gives an empty string on success
 * and error text otherwise, and any error ends the run with exit code 1. The page id from
 * createPage is then used for the rest: the page is found by its title, its parsed body is edited
 * and sent as an update, it is read again by id, it gets an attachment, and it is listed among the
 * space's pages with the toc macro.
 */
using System;
using System.Collections.Generic;
using ConfluenceAPI;
using Newtonsoft.Json;

namespace ConfluenceExample
{
    /// <summary>
    /// Signs in to a Confluence server, creates a page holding a macro, finds it by title, updates
    /// its body, attaches a JSON text and reads it back, then lists the space's pages with that
    /// macro.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: mono ConfluenceExample.exe <server address> <user> <password> <space key>");
                return 1;
            }
            confluenceSettings.baseConfluenceServer = args[0].TrimEnd('/') + "/";
            confluenceSettings.baseConfluenceAPIUri = confluenceSettings.baseConfluenceServer + "rest/api/content/";
            Confluence confluence = new Confluence(args[1], args[2]);

            string signIn = confluence.FillCookieJar();
            Console.WriteLine("sign-in: " + (signIn == "" ? "ok" : signIn));
            if (signIn != "")
            {
                return 1;
            }

            // The timestamp runs to milliseconds so that each run makes a new title, which
            // RetrievePageByTitle needs in order to find this page and not an older one.
            string title = "Build report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string id = confluence.createPage(confluenceSettings.baseConfluenceAPIUri, new ConfluencePageCreation
            {
                type = "page",
                title = title,
                space = new Dictionary<string, string> { { "key", args[3] } },
                body = new BodyStorage
                {
                    storage = new Dictionary<string, string>
                    {
                        { "value", "<ac:structured-macro ac:name=\"toc\"></ac:structured-macro><p>First build.</p>" },
                        { "representation", "storage" }
                    }
                }
            });
            Console.WriteLine("created page " + id + ": " + title);

            ConfluencePage page = confluence.RetrievePageByTitle(title);
            Console.WriteLine("found by title: page " + page.id + ", version " + page.version);

            // Appends a paragraph to the body's current HTML and parses it again.
            // UpdateExistingPage then sends the edited document, and the page is read again by id
            // to show its new version and body.
            page.body.LoadHtml(page.body.DocumentNode.OuterHtml + "<p>Second build.</p>");
            confluence.UpdateExistingPage(page);
            page = confluence.RetrievePageByID(id);
            Console.WriteLine("updated to version " + page.version + ": " + page.body.DocumentNode.OuterHtml);

            confluence.JsonToAttachment(id, "report.json", "{\"builds\":2,\"passed\":true}", "application/json");
            Console.WriteLine("attachment read back: " + confluence.GetJsonAttachmentAsJObject(id, "report.json").ToString(Formatting.None));

            foreach (ConfluencePage withMacro in confluence.RetrievePagesWithMacro(args[3], "toc"))
            {
                Console.WriteLine("page with macro toc: " + withMacro.id + " " + withMacro.title);
            }
            return 0;
        }
    }
}
