/*
 * Holds one bug's id, summary, category, projectId and state; the constructor only copies its five
 * arguments into the matching settable properties, with no checks.
 */
namespace BuildToolV2
{
    /// <summary>
    /// One bug read from a bug list.
    /// </summary>
    public class Bug
    {
        public int id { get; set; }
        public string summary { get; set; }
        public string category { get; set; }
        public string projectId { get; set; }
        public string state { get; set; }

        public Bug(int _id, string _summary, string _category, string _projectId, string _state)
        {
            id = _id;
            summary = _summary;
            category = _category;
            projectId = _projectId;
            state = _state;
        }
    }
}
