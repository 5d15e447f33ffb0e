/*
 * Holds an environment variable name and a depot path, and works out from the path the higher
 * directory that a project looks in. GetDepotDirectory reads the branch and project from the
 * running application's command options. It then cuts trailing '/'-separated segments off the
 * path, depending on which keywords the path contains or ends with, and for one project applies a
 * second trim. Both name getters return the same stored value.
 */
using System;
using System.Collections.Generic;
using RSG.Configuration;
using RSG.Editor.Controls;
using System.Windows;
namespace BuildToolV2
{
    public class DepotDirectory
    {
        // variables
        private string environmentVariableName { get; set; }
        private string depotDirectory { get; set; }

        // constructor
        public DepotDirectory(string _environmentVariableName, string _depotDirectory)
        {
            environmentVariableName = _environmentVariableName;
            depotDirectory = _depotDirectory;
        }

        // function to return the environment variable name
        public string GetDepotEnvironmentVariableName() { return environmentVariableName; }

        // function to return the depot directory, moved up the tree to the level the project looks in
        public string GetDepotDirectory()
        {
            // Branch and project come from the running application's command options, so this only
            // works while Application.Current is an RsApplication.
            CommandOptions options = (Application.Current as RsApplication).CommandOptions;
            string testString = "";
            string branchname = "";
            // Contains is ordinal and case-sensitive, so a path with a capitalised keyword falls
            // through to the data/anim handling below.
            if (depotDirectory.Contains("gametext") || depotDirectory.Contains("lang")) // find the language
            {
                    if (string.Equals(options.Branch.Project.Name.ToString(), "gta5", StringComparison.OrdinalIgnoreCase)) // find the branch
                     {
                           // Title-update branch names are mapped to the branch folder that
                           // appears in the depot path (titleupdate_ng becomes dev_ng); other
                           // names are used as they are.
                           branchname = options.Branch.Name;
                            if (branchname == "titleupdate_ng") { branchname = "dev_ng"; }
                            if (branchname == "dev_temp") { branchname = "dev_temp"; }
                            if (branchname == "titleupdate_gen9_sga") { branchname = "dev_gen9_sga"; }
                            if (branchname == "titleupdate_gen9_sga_live") { branchname = "dev_gen9_sga_live"; }
                            if (branchname == "titleupdate_gen9_sga_merge") { branchname = "dev_gen9_sga_merge"; }
                            if (branchname == "titleupdate_japanese_gen9_sga_") { branchname = "japanese_gen9_sga"; }
                            if (!depotDirectory.EndsWith(branchname)) // for text and french we have to go up the branch provided in the command line so we dont end up at the arch
                            {
                                testString = depotDirectory;
                                // For branch dev_ng and path //depot/x/dev_ng/assets/gametext, the
                                // loop removes /gametext and then /assets, leaving
                                // //depot/x/dev_ng. EndsWith compares characters, not whole
                                // segments.
                                while (!testString.EndsWith(branchname) && testString.Length > 0)
                                    testString = testString.Remove(testString.LastIndexOf('/'));

                                // Both paths here return at once, so for this project the later
                                // project-specific trim never applies to text paths.
                                return testString;
                            }
                            else
                            {
                                testString = depotDirectory;
                                return testString;
                            } 
                     }
                    else // gta4
                    {
                        // For any other project, trailing American or scripts segments are
                        // stripped; a path ending in neither passes through this stage unchanged.
                        if (depotDirectory.EndsWith("American"))
                        {
                            testString = depotDirectory;
                            while (testString.EndsWith("American") && testString.Length > 0)
                                testString = testString.Remove(testString.LastIndexOf('/'));
                        }
                        else if (depotDirectory.EndsWith("scripts"))
                        {
                            testString = depotDirectory;
                            while (testString.EndsWith("scripts") && testString.Length > 0)
                                testString = testString.Remove(testString.LastIndexOf('/'));
                        }
                         else
                        { testString = depotDirectory; }// gta4
                    }
                
            }
            else
            {
                // The word metadata also ends with data, so it is excluded explicitly:
                // .../assets/data becomes .../assets, while .../assets/metadata is kept as it is.
                if (depotDirectory.EndsWith("data") && !depotDirectory.EndsWith("metadata")) // cant have data within metadata like any other tagsets!!!!!!!!
                {
                    testString = depotDirectory;
                    while (testString.EndsWith("data") && testString.Length > 0)
                        testString = testString.Remove(testString.LastIndexOf('/'));
                }
                else
                    if (depotDirectory.EndsWith("anim"))
                    {
                        testString = depotDirectory;
                        while (testString.EndsWith("anim") && testString.Length > 0)
                            testString = testString.Remove(testString.LastIndexOf('/'));
                    }
                    else
                    {
                        testString = depotDirectory;
                    }
            }


            // This second trim works on the result of the first stage. For this project, a path
            // containing script but not scripts has trailing dev segments removed, so
            // //depot/a/dev becomes //depot/a.
            if (string.Equals(options.Branch.Project.Name.ToString(), "americas", StringComparison.OrdinalIgnoreCase))
            {
                if (depotDirectory.Contains("script") && !depotDirectory.Contains("scripts"))
                {
                    while (testString.EndsWith("dev") && testString.Length > 0)
                        testString = testString.Remove(testString.LastIndexOf('/'));
                }
            }
            return testString;
        }

        // function to return the environment variable name
        public string GetEnvironmentVariableName() { return environmentVariableName; }
    }


}
