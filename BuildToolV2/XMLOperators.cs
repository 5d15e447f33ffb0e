/*
 * Reads and writes settings in XML files, and turns bug id lists into XML and bug XML into Bug
 * objects. Single values are read with a forward-only reader. The list and write methods load the
 * whole file and compare only direct children of the root against the given parent name. Writes
 * change one element in memory, wait while fileOps reports the file locked, and then save the
 * whole document. The static listOfElementAndData is shared by every instance and is replaced by
 * each call that returns ElementData lists.
 */
using System;
using System.Collections;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.IO;
namespace BuildToolV2
{
    /// <summary>
    /// In the results, element holds a child's name (or a first attribute value) and data holds its
    /// text (or a second attribute value).
    /// </summary>
    public class ElementData
    {
        public string element { get; set; }
        public string data { get; set; }
        
        public ElementData()
        {
        }

        public ElementData(string _element, string _data)
        {
            element = _element;
            data = _data;
        } 

        public void SetElementAndData(string _element, string _data)
        {
            element = _element;
            data = _data;
        }
    }

    public class XMLOperators
    {
        /// <summary>
        /// A list returned earlier keeps its contents, but this field then refers to the newest
        /// call's list, for every instance.
        /// </summary>
        public static List<ElementData> listOfElementAndData = new List<ElementData>();
        public FileOperators fileOps = new FileOperators();

        public string GetElementFromXMLFile(string elementName, string parentName, string xmlFile)  // get XML element from any config file specified
        {
            string elementContents = "";
            
            XmlTextReader xmlr = new XmlTextReader(xmlFile);
            // With a null resolver the reader does not fetch external DTDs or entities that the
            // file refers to.
            xmlr.XmlResolver = null;
            try
            {
                if(parentName != "")
                {
                    // ReadToFollowing does not stop at the parent's end tag, so it finds the first
                    // element of that name after the parent's start, wherever that element lies.
                    xmlr.ReadToDescendant(parentName);
                    if (xmlr.ReadToFollowing(elementName))
                    {
                        // ReadElementContentAsString expects text-only content and throws
                        // XmlException if the element has child elements; the finally block closes
                        // the reader and the exception reaches the caller.
                        elementContents = xmlr.ReadElementContentAsString();
                    }
                }
                else
                {
                    // With no parent, an empty element name skips the search and returns an empty
                    // string.
                    if (elementName != "" && xmlr.ReadToDescendant(elementName))
                    {
                        elementContents = xmlr.ReadElementContentAsString();
                    }
                }
            }
            finally
            {
                xmlr.Close();
            }
            return elementContents;
        }

        // return a list of the contents of a specified parent tag
        public List<string> GetListOfTagContents(string parentName, string xmlFile)
        {
            List<string> elementList = new List<string>();
            XDocument doc = new XDocument();
            using (StreamReader reader = new StreamReader(xmlFile))
            {
                doc = XDocument.Load(reader);
            }
            // A parent nested below the root's children is never found; if several root children
            // share the name, all of them contribute, in document order.
            IEnumerable<XElement> settings = doc.Root.Elements();
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XElement> elements = group.Elements();

                    foreach (XElement elem  in elements)
                    {
                        // Value joins the text of all descendants, so a child with nested elements
                        // gives their texts run together.
                        elementList.Add(elem.Value);
                    }
                }
            }

            return elementList;
        }

        // return a list of the names of the children of a specified parent tag
        public List<string> GetListOfChildrenfromParent(string parentName, string xmlFile)
        {
            List<string> elementList = new List<string>();
            XDocument doc = new XDocument();
            using (StreamReader reader = new StreamReader(xmlFile))
            {
                doc = XDocument.Load(reader);
            }
            IEnumerable<XElement> settings = doc.Root.Elements();
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XElement> elements = group.Elements();

                    foreach (XElement elem in elements)
                    {
                        elementList.Add(elem.Name.ToString());
                    }
                }
            }

            return elementList;
        }

        // return a list of the names and values of the children of a specified parent tag
        public List<ElementData> GetListOfChildrenAndDatafromParent(string parentName, string xmlFile)
        {
            listOfElementAndData = new List<ElementData>();
            
            XDocument doc = new XDocument();
            using (StreamReader reader = new StreamReader(xmlFile))
            {
                doc = XDocument.Load(reader);
            }
            IEnumerable<XElement> settings = doc.Root.Elements();
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XElement> elements = group.Elements();

                    foreach (XElement elem in elements)
                    {
                        listOfElementAndData.Add(new ElementData(elem.Name.ToString(), elem.Value));
                    }
                }
            }

            return listOfElementAndData;
        }

        // return a list of the first two attribute values of each matching tag
        public List<ElementData> GetListOfChildrenAndAttributesfromParent(string parentName, StreamReader dataStream)
        {
            listOfElementAndData = new List<ElementData>();

            XDocument doc = new XDocument();
            // The using block disposes the caller's StreamReader after loading, so the caller
            // cannot read from it again.
            using (StreamReader reader = dataStream)
            {
                doc = XDocument.Load(reader);
            }
            IEnumerable<XElement> settings = doc.Root.Elements();
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XAttribute> atts = group.Attributes();
                    
                        // Takes the first two attributes in document order; a matching element
                        // with fewer than two makes ElementAt throw ArgumentOutOfRangeException.
                        listOfElementAndData.Add(new ElementData(atts.ElementAt(0).Value, atts.ElementAt(1).Value));
                    
                }
            }

            return listOfElementAndData;
        }

        // write string to element in XML file
        public void WriteStringToElement(string elementName, string parentName, string writeData, string xmlFile)
        {
            XDocument xDoc = new XDocument();
            using (StreamReader sr = new StreamReader(xmlFile))
            {
                xDoc = XDocument.Load(sr);
            }

            IEnumerable<XElement> settings = xDoc.Root.Elements();
            // Only the first element of that name, under the first parent that has one, is
            // written; if nothing matches, nothing is saved.
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XElement> elements = group.Elements();

                    foreach (XElement elem in elements)
                    {
                        if (elem.Name.ToString() == elementName)
                        {
                            elem.SetValue(writeData);
                            // Polls with 1 ms sleeps for as long as fileOps.IsFileLocked reports
                            // the file locked, blocking the calling thread.
                            while (fileOps.IsFileLocked(new System.IO.FileInfo(xmlFile)))
                            {
                                Thread.Sleep(1);
                            }
                            // Save the new value
                            xDoc.Save(xmlFile);
                            return;
                        }
                    }
                }
            }
        }

        

        // write string to element in XML file
        public async Task<bool> WriteStringToElementAsync(string elementName, string parentName, string writeData, string xmlFile)
        {
            XDocument xDoc = new XDocument();
            // Stays false unless an element was written, so the result tells the caller whether
            // anything was saved.
            bool successful = false;
            using (StreamReader sr = new StreamReader(xmlFile))
            {
                xDoc = XDocument.Load(sr);
            }

            IEnumerable<XElement> settings = xDoc.Root.Elements();
            foreach (XElement group in settings)
            {
                if (group.Name.ToString() == parentName)
                {
                    IEnumerable<XElement> elements = group.Elements();

                    foreach (XElement elem in elements)
                    {
                        if (elem.Name.ToString() == elementName)
                        {
                            elem.SetValue(writeData);
                            while (fileOps.IsFileLocked(new System.IO.FileInfo(xmlFile)))
                            {
                                Thread.Sleep(1);
                            }
                            // Save the new value
                            xDoc.Save(xmlFile);
                            successful = true;
                            // break leaves only the element loop; a later root child with the same
                            // parent name is still searched, and may be written and saved again.
                            break;
                        }
                    }
                }
            }

            // Task.Delay(0) is already complete, so the await does not yield: all loading, waiting
            // and saving runs on the caller's thread before the task is returned.
            await Task.Delay(0).ConfigureAwait(false);
            return successful;
        }

        // Write the value of each element in Parent1 to the element of the same name in Parent2
        public void WriteChildrenfromParentToParent(string Parent1, string Parent2, string xmlFile)
        {
            
            List<string> Parent1Contents = new List<string>();
            List<string> Parent2Contents = new List<string>();

            // Each name found in both parents is read through GetElementFromXMLFile and written
            // through WriteStringToElement, which reloads and saves the file, so n shared names
            // mean n saves. For Parent1 {a,b} and Parent2 {b,c}, only b is copied.
            Parent1Contents = GetListOfChildrenfromParent(Parent1, xmlFile);
            Parent2Contents = GetListOfChildrenfromParent(Parent2, xmlFile);

            foreach (string s in Parent1Contents)
            {
                foreach (string d in Parent2Contents)
                {
                    if(s == d)
                       WriteStringToElement(d, Parent2, GetElementFromXMLFile(s, Parent1, xmlFile), xmlFile);
                }
            }
        }

        // converts a list of strings to an xml string format
        public string ListToXMLString(List<string> strList)
        {
             string returnValue = "";
             // Ids 12 and 34 give <BugIds><id>12</id><id>34</id></BugIds>, and an empty list gives
             // <BugIds></BugIds>; ids are inserted as given.
             returnValue = "<BugIds>";
            foreach (string id in strList)
            {
                returnValue += "<id>" + id + "</id>";
            }

            returnValue +="</BugIds>";
            return returnValue;
        }

        // function to retrieve bugs from xml string, skipping bugs whose state matches the filter
        public List<Bug> GetFieldValuesfromXMLList(string xmlString, List<Bug> BugListRef, string StatusFilter)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(xmlString);

                // Bug elements are found at any depth; fields come from each bug's direct
                // children, and a repeated field name keeps its last value.
                XmlNodeList xmlNodeList = xmlDoc.GetElementsByTagName("bug");

                foreach (XmlElement bugElement in xmlNodeList)
                {
                    string localid = "";
                    string localsummary = "";
                    string localcategory = "";
                    string localprojectId = "";
                    string localstate = "";
                    foreach (XmlElement field in bugElement.ChildNodes)
                    {
                        if (field.Name == "id") { localid = field.InnerText; }
                        if (field.Name == "summary") { localsummary = field.InnerText; }
                        if (field.Name == "category") { localcategory = field.InnerText; }
                        if (field.Name == "projectId") { localprojectId = field.InnerText; }
                        if (field.Name == "state") { localstate = field.InnerText; }

                    }

                    // The comparison is exact and case-sensitive; a bug without a state element
                    // has an empty state, so an empty filter skips it.
                    if (localstate != StatusFilter)
                    {
                        // Convert.ToInt32 throws FormatException for a missing or non-numeric id.
                        // Like any other exception here, it is caught below, which ends parsing,
                        // but bugs already added stay in the list.
                        Bug bug = new Bug(Convert.ToInt32(localid), localsummary, localcategory, localprojectId, localstate);

                        BugListRef.Add(bug);
                    }
                }
            }
            catch (Exception exception) { Console.WriteLine(exception); }

            // Returns the list the caller passed in, with the new bugs added after any it already
            // held.
            return BugListRef;
        }
    }
}
