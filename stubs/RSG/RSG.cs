// Stand-in for the host framework that BuildToolV2 runs inside: only the members DepotDirectory
// reads (the application's command options and their branch and project names). Not the real
// framework; nothing here loads or parses a real branch configuration.
namespace RSG.Configuration
{
    public class Project
    {
        public string Name { get; set; }
    }

    public class Branch
    {
        public string Name { get; set; }
        public Project Project { get; set; }
    }

    public class CommandOptions
    {
        public Branch Branch { get; set; }
    }
}

namespace RSG.Editor.Controls
{
    public class RsApplication : System.Windows.Application
    {
        public RSG.Configuration.CommandOptions CommandOptions { get; set; }
    }
}
