// Stand-in for the IDE host framework: notifications from outside the IDE process (dongle changes).
using System;

namespace PELTELOR.ElreVia.Core.External
{
    public class DongleWatcherEventArgs : EventArgs { }
}
