/*
 * Holds the server's upload reply; empty strings mean no message.
 */
namespace BugReporter
{
    public class ReportResponse
    {
        public string error { get; set; } = "";
        public string success { get; set; } = "";
        public ReportResponse() { }
    }
}
