using System.Collections.Generic;
using System.Xml;

namespace ELREVIA.PLCopenXMLCommon
{
	/// <summary>Reads the vendor data blocks ("addData/data") and formatted text of PLCopenXML elements.</summary>
	internal static class TextObjectHelper
	{
		internal const string PPX_NAMESPACE = "http://www.3s-software.com/plcopenxml";

		/// <summary>The content elements of the element's "addData/data" blocks named PPX_NAMESPACE + stSuffix.</summary>
		internal static IEnumerable<XmlElement> GetPPXDataElements(XmlElement element, string stSuffix)
		{
			if (element?["addData"] == null)
				yield break;
			foreach (XmlNode data in element["addData"].ChildNodes)
			{
				if (data is XmlElement d && d.Name == "data" && d.GetAttribute("name") == PPX_NAMESPACE + stSuffix)
				{
					foreach (XmlNode content in d.ChildNodes)
					{
						if (content is XmlElement e)
							yield return e;
					}
				}
			}
		}

		/// <summary>The text of a formatted text element (its "xhtml" child or plain content).</summary>
		internal static string ReadPPXFormattedText(XmlElement element)
		{
			XmlElement xhtml = element["xhtml"] ?? element["xhtml", "http://www.w3.org/1999/xhtml"];
			return (xhtml ?? element).InnerText;
		}
	}
}
