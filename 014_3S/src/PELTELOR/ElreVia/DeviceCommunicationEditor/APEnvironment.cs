/*
 * Gives the device communication editor the host's engine and message service.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    internal static class APEnvironment
    {
        internal static IEngine Engine => SystemInstances.Engine;

        internal static IMessageService MessageService => SystemInstances.MessageService;
    }
}
