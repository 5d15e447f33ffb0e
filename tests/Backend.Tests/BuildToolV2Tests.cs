/*
 * Checks BuildToolV2's XML, regex and command helpers against one small settings document. xUnit
 * builds a new class instance for each test, so each test gets its own temporary file, written
 * from Config in the constructor and deleted in Dispose, and a test that writes cannot affect
 * another. Child loads the file from disk again for each check, so the asserts see what the
 * writers actually saved. The last two tests run a shell command: one through RunAsyncPattern, and
 * one through a delegate's BeginInvoke with StoreValueFromCmdExecution as the completion callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BuildToolV2;
using Xunit;

namespace Backend.Tests
{
    public class BuildToolV2Tests : IDisposable
    {
        /// <summary>
        /// Paths and Saved share the child Root, but only Paths has Branch and only Saved has
        /// Other, and the copy test depends on that. The second Tag carries an extra attribute that
        /// the attribute reader is expected to leave out.
        /// </summary>
        const string Config =
            "<Settings>" +
            "<Paths><Root>x:/depot</Root><Branch>dev</Branch></Paths>" +
            "<Saved><Root>old</Root><Other>keep</Other></Saved>" +
            "<Tag name=\"a\" value=\"1\" /><Tag name=\"b\" value=\"2\" extra=\"3\" />" +
            "</Settings>";

        readonly string file = Path.GetTempFileName();
        readonly XMLOperators xml = new XMLOperators();
        readonly RegexOperatorCommands regex = new RegexOperatorCommands();

        public BuildToolV2Tests() { File.WriteAllText(file, Config); }

        public void Dispose() { File.Delete(file); }

        string Child(string parent, string element)
        {
            return XDocument.Load(file).Root.Element(parent).Element(element)?.Value;
        }

        [Fact]
        public void ReadsConfig()
        {
            // An empty parent searches the whole document, and a missing element is expected to
            // give "" rather than null.
            Assert.Equal("dev", xml.GetElementFromXMLFile("Branch", "", file));
            Assert.Equal("old", xml.GetElementFromXMLFile("Root", "Saved", file));
            Assert.Equal("", xml.GetElementFromXMLFile("Missing", "", file));
            Assert.Equal(new[] { "x:/depot", "dev" }, xml.GetListOfTagContents("Paths", file));
            Assert.Equal(new[] { "Root", "Other" }, xml.GetListOfChildrenfromParent("Saved", file));
            Assert.Equal(new[] { "Root=x:/depot", "Branch=dev" },
                xml.GetListOfChildrenAndDatafromParent("Paths", file).Select(e => e.element + "=" + e.data));
            // The attribute reader takes an open StreamReader rather than a path, and is expected
            // to pair each Tag's name and value attributes.
            Assert.Equal(new[] { "a=1", "b=2" },
                xml.GetListOfChildrenAndAttributesfromParent("Tag", new StreamReader(file)).Select(e => e.element + "=" + e.data));
        }

        [Fact]
        public async Task WritesConfig()
        {
            xml.WriteStringToElement("Branch", "Paths", "main", file);
            Assert.Equal("main", Child("Paths", "Branch"));

            Assert.True(await xml.WriteStringToElementAsync("Root", "Paths", "y:/depot", file));
            Assert.Equal("y:/depot", Child("Paths", "Root"));
            // An element that is not under the parent is expected to give false, not an exception.
            Assert.False(await xml.WriteStringToElementAsync("Missing", "Paths", "z", file));
        }

        [Fact]
        public void CopiesOnlyChildrenInBothParents()
        {
            // Paths and Saved share only Root, so Root becomes x:/depot, Other keeps "keep", and
            // Branch is not added to Saved.
            xml.WriteChildrenfromParentToParent("Paths", "Saved", file);

            Assert.Equal("x:/depot", Child("Saved", "Root"));
            Assert.Equal("keep", Child("Saved", "Other"));
            Assert.Null(Child("Saved", "Branch"));
        }

        [Fact]
        public void ReadsBugLists()
        {
            Assert.Equal("<BugIds><id>1</id><id>2</id></BugIds>", xml.ListToXMLString(new List<string> { "1", "2" }));

            string bugs = "<bugs>" +
                "<bug><id>1</id><summary>crash</summary><category>code</category><projectId>p1</projectId><state>Open</state></bug>" +
                "<bug><id>2</id><summary>typo</summary><state>Closed</state></bug>" +
                "<bug><id>x</id><state>Open</state></bug>" +
                "<bug><id>4</id><state>Open</state></bug>" +
                "</bugs>";
            // With "Closed" passed in, only bug 1 is expected back: bug 2 has that state, bug x
            // has an id that is not a number, and bug 4 lacks summary, category and projectId.
            List<Bug> read = xml.GetFieldValuesfromXMLList(bugs, new List<Bug>(), "Closed");

            Bug bug = Assert.Single(read);
            Assert.Equal(new object[] { 1, "crash", "code", "p1", "Open" },
                new object[] { bug.id, bug.summary, bug.category, bug.projectId, bug.state });
        }

        [Fact]
        public void RegexHelpers()
        {
            // In "aBc bd", a case-sensitive b\w would first match "bd". The expected "Bc" means
            // the first match is returned and matching ignores case.
            Assert.Equal("Bc", regex.RegexText(@"b\w", "aBc bd"));
            Assert.Equal("", regex.RegexText(@"\d", "abc"));
            // "1a2b1c3" has the digits 1, 2, 1, 3, so the expected {1, 2, 3} means repeated
            // matches are dropped and first-seen order is kept.
            Assert.Equal(new[] { "1", "2", "3" }, regex.RegexTextAndReturnList(@"\d", "1a2b1c3"));
            // (_\w+) matches "_Element" in "Parent_Element", and removing '_' from that match
            // leaves "Element".
            Assert.Equal("Element", regex.RegexAndRemoveChar("Parent_Element", @"(_\w+)", '_'));
            // Every match is removed, so both "abc" are cut from "abc-123-abc". Input with no
            // match comes back unchanged.
            Assert.Equal("-123-", regex.RegexAndRemoveMatch("abc-123-abc", "abc"));
            Assert.Equal("abc", regex.RegexAndRemoveMatch("abc", @"\d"));
        }

        [Fact]
        public void RunsCommand()
        {
            // echo's output ends in a line break, hence the Trim.
            Assert.Equal("hello", new RunAsyncPattern().ExecuteCommandUsingCallback("echo hello").Trim());
        }

        [Fact]
        public void StoreValueFromCmdExecutionEndsCommandAsCallback()
        {
            RunAsyncPattern pattern = new RunAsyncPattern();
            AsyncExecuteCommandSyncDelegate del = FileOperators.ExecuteCommandSyncDelegate;
            ManualResetEvent done = new ManualResetEvent(false);
            Exception error = null;
            object command = "echo done";

            // BeginInvoke runs the command on another thread and passes its IAsyncResult to the
            // callback. Any exception is stored so that the test thread can assert on it, and done
            // is set in finally so that a failing callback still releases the wait.
            IAsyncResult result = del.BeginInvoke(ref command, r =>
            {
                try { pattern.StoreValueFromCmdExecution(r); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, "state");

            // Waits at most 30 seconds, so a callback that never runs fails the test instead of
            // hanging it.
            Assert.True(done.WaitOne(30000));
            Assert.Null(error);
            // the callback has ended the call, so it cannot be ended again
            Assert.Throws<InvalidOperationException>(() => del.EndInvoke(ref command, result));
        }
    }
}
