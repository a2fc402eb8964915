// Stand-in for the IDE host framework: progress of the plug-in licence checks.
using System;

namespace PELTELOR.ElreVia.Core.Licensing
{
    public class LicenseProgressEventArgs : EventArgs
    {
        public LicenseProgressEventArgs(string stComponentName, int nCompletedJobs, int nTotalJobs)
        {
            ComponentName = stComponentName;
            CompletedJobs = nCompletedJobs;
            TotalJobs = nTotalJobs;
        }

        public string ComponentName { get; }
        public int CompletedJobs { get; }
        public int TotalJobs { get; }
    }
}
