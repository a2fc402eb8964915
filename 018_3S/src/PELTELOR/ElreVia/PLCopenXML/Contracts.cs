using System;
using System.Xml;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.PLCopenXML
{
	public enum PLCopenXMLObjectType { DataType, DUT, Union, Interface, POU, Method, Property, Action, Transition, LibMan, Libraries }

	public interface IPLCopenXMLImportObject
	{
		IPLCopenXMLImportObject Parent { get; }
		IPLCopenXMLImportObject[] Children { get; }
		PLCopenXMLObjectType Type { get; }
		string Name { get; }
		bool AcceptsParentObject(IObject obj);
	}

	public interface IPLCopenXMLExportObject
	{
		IPLCopenXMLExportObject Parent { get; }
		IPLCopenXMLExportObject[] Children { get; }
		PLCopenXMLObjectType Type { get; }
		string Name { get; }
		bool RequiresParentObject { get; }
	}

	public interface IPLCopenXMLImportReporter
	{
		void ReportError(string stMessage);
		void ReportWarning(string stMessage);
	}

	public interface IPLCopenXMLExportReporter
	{
		void ReportError(int nProjectHandle, Guid objectGuid, string stMessage);
		void ReportWarning(int nProjectHandle, Guid objectGuid, string stMessage);
	}

	public interface IPLCopenXMLExportSettings
	{
		bool ExportDeclarationsAsPlainText { get; }
		bool ExportFolderStructure { get; }
	}

	/// <summary>Adds a plug-in's own object properties to a POU's "addData" (opening it when the flag is still false).</summary>
	public interface IPLCopenXMLObjectPropertyProvider
	{
		void ExportProperties(XmlWriter writer, IObject obj, ref bool bPPXAddDataWritten);
	}
}

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>A variable read from a PLCopen variable list: its name, type and initial value as text.</summary>
	public interface IData
	{
		string Name { get; }
		string Type { get; }
		string InitialValue { get; }
	}

	/// <summary>A plug-in's own data of an object, kept in a vendor "data" block named DataName.</summary>
	public interface IPLCopenXMLCustomerDataProvider
	{
		string DataName { get; }
		bool HasData(IObject obj, PLCopenXMLObjectType type);
		void Export(XmlWriter writer, IObject obj, PLCopenXMLObjectType type);
		void Import(XmlElement data, IObject obj, PLCopenXMLObjectType type);
	}
}
