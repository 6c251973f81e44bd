// Replaces the maker's Logging library: the status that a trace carries for the dashboard's status bar.
namespace Logging
{
    public class StatusInformation
    {
        public enum StatusInformationType
        {
            eNone,
            eWorkingInProgress,
            eErrorOccured
        }

        public StatusInformationType Type { get; set; }

        public string Hint { get; set; }

        public string Content { get; set; }

        public string Error { get; set; }
    }
}
