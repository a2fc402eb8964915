// Stand-in for the IDE host framework: extensions of generic interfaces (none are provided by this host).
namespace PELTELOR.ElreVia.Core
{
    public interface IGenericInterfaceExtensionProvider
    {
        bool IsFunctionAvailable(string stFunction);
        System.Xml.XmlDocument CallFunction(string stFunction, System.Xml.XmlDocument functionData);
        void RaiseEvent(string stEvent, System.Xml.XmlDocument eventData);
        void AttachToEvent(string stEvent, GenericEventDelegate callback);
        void DetachFromEvent(string stEvent, GenericEventDelegate callback);
    }

    public delegate void GenericEventDelegate(System.Xml.XmlDocument eventData);
}
