/*
 * Describes one named source for a report: file or directory paths, plus a flag telling the
 * archive builders to add them as directories.
 */
namespace BugReporter
{
    public class Report
    {
        public string name { get; set; }
        public string[] files { get; set; }
        public bool directory { get; set; } = false;

        public Report(string name, string[] files, bool directory = false)
        {
            this.name = name;
            this.files = files;
            this.directory = directory;
        }

        public Report()
        {

        }
        public Report(string name)
        {
            this.name = name;
        }

        public Report(string[] files)
        {
            this.files = files;
        }
    }
}
