// Stand-in for the host application's application tracking API.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }

    public enum ApplicationStatus
    {
        Active,
        Private
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }

        public string Title { get; set; }
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public int ProcessId { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }

        public int ProcessId { get; set; }
    }
}
