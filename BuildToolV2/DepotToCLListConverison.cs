using System;

namespace BuildToolV2
{
    /// <summary>
    /// Holds a depot directory paired with a changelist branch name.
    /// </summary>
    public class DepotToCLListConverison
    {
        // instance variables
        private String depotDirectory { get; set; }
        private String clBranchName { get; set; }

        // constructor;
        public DepotToCLListConverison() { }
        public DepotToCLListConverison(String _depotDirectory, String _clDirectory)
        {
            depotDirectory = _depotDirectory;
            clBranchName = _clDirectory;
        }

        // function to return the depot directory field
        public String getdepotDirectory() { return this.depotDirectory; }

        // function to return the change list branch directory field
        public String getCLDirectory() { return this.clBranchName; }

        // function to set the value of the object
        public void setObject(String _depotDirectory, String _clDirectory)
        {
            depotDirectory = _depotDirectory;
            clBranchName = _clDirectory;
        }

    }
}
