// Stand-in for the IDE host framework: the online help topic of a dialog or command.
using System;

namespace PELTELOR.ElreVia.Core.OnlineHelp
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AssociatedOnlineHelpTopicAttribute : Attribute
    {
        public AssociatedOnlineHelpTopicAttribute(string stTopic) { Topic = stTopic; }

        public string Topic { get; }
    }
}
