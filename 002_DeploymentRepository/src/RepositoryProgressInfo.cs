/*
 * Immutable progress report with a process-wide sequence number; Received 50 against Total 200
 * gives PercentDone 25, and a null or zero Total gives 0.
 */
using System;
using System.Threading;

namespace Deployment.Repository
{
    [System.Diagnostics.DebuggerDisplay("Sequence={Sequence} Received={Received} Total={Total} Unit={Unit}")]
    public class RepositoryProgressInfo
    {
        /// <summary>
        /// Shared by all instances on all threads; Interlocked.Increment gives each new report a
        /// distinct number in creation order, wrapping to negative after Int32.MaxValue.
        /// </summary>
        private static int s_sequence = 0;

        public RepositoryProgressInfo(Int64 received, Int64? total, RepositoryProgressUnit unit)
        {
            Sequence = Interlocked.Increment(ref s_sequence);
            Received = received;
            Total = total;
            Unit = unit;
        }

        public Int32 Sequence { get; }

        public Int64 Received { get; }

        public Int64? Total { get; }

        public RepositoryProgressUnit Unit { get; }

        /// <summary>Percent received, 0 while the total is unknown.</summary>
        public Int32 PercentDone => Total is > 0 ? (Int32)(Received * 100 / Total.Value) : 0;
    }
}
