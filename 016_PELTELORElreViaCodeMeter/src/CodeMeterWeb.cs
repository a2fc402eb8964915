using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using WibuLcGatewayApi.JsonGetTicketInformation;

namespace PELTELOR.ElreVia.CodeMeter
{
	/// <summary>
	/// Client of the licence gateway: each call posts its form fields to one gateway URL; the answer is
	/// the JSON ticket information or the text of an update file. A refusal (an HTTP error) carries
	/// the gateway's reason as its text.
	/// </summary>
	public static class CodeMeterWeb
	{
		internal static string Post(string stUrl, NameValueCollection fields)
		{
			using (var client = new WebClient())
				return Encoding.UTF8.GetString(client.UploadValues(stUrl, "POST", fields));
		}

		/// <summary>The gateway's reason for a failed call, or the transport error.</summary>
		internal static string GetError(WebException ex)
		{
			if (ex.Response == null)
				return ex.Message;
			using (var sr = new StreamReader(ex.Response.GetResponseStream()))
			{
				string stText = sr.ReadToEnd();
				return string.IsNullOrEmpty(stText) ? ex.Message : stText;
			}
		}

		static NameValueCollection Fields(string stTicketId, uint nFirmCode, string stContext, IEnumerable<int> licenseIds)
		{
			var fields = new NameValueCollection { { "ticketId", stTicketId }, { "firmCode", nFirmCode.ToString() }, { "context", stContext } };
			if (licenseIds != null)
				fields.Add("licenseIds", string.Join(",", licenseIds));
			return fields;
		}

		static bool TryPost(string stUrl, NameValueCollection fields, out string stResult, out string stError)
		{
			stResult = null;
			stError = null;
			try
			{
				stResult = Post(stUrl, fields);
				return true;
			}
			catch (WebException ex)
			{
				stError = GetError(ex);
				return false;
			}
		}

		/// <summary>Gets the update file for the given licences of a ticket; on failure stLicenseContent holds the reason.</summary>
		public static bool PerformLicenseActivation(string stTicketId, IEnumerable<int> licenseIds, uint nFirmCode, string stRemoteContext, string stUrl, out string stResultContext, out string stLicenseContent)
		{
			bool bOk = TryPost(stUrl, Fields(stTicketId, nFirmCode, stRemoteContext, licenseIds), out stResultContext, out string stError);
			stLicenseContent = bOk ? stResultContext : stError;
			return bOk;
		}

		/// <summary>Gets the update file for the first licence the gateway picks; a refusal throws the WebException.</summary>
		public static string PerformUpdate(string stTicketId, uint nFirmCode, string stRemoteContext, string stUrl, bool bSingleLicense)
		{
			var fields = Fields(stTicketId, nFirmCode, stRemoteContext, null);
			fields.Add("singleLicense", bSingleLicense ? "1" : "0");
			return Post(stUrl, fields);
		}

		public static bool ReturnLicense(string stTicketId, IList<int> licenseIds, uint nFirmCode, string stRemoteContext, string stUrl, out string stResultUpdateFile, out string stResultError) =>
			TryPost(stUrl, Fields(stTicketId, nFirmCode, stRemoteContext, licenseIds), out stResultUpdateFile, out stResultError);

		public static bool ConfirmLicenseUpdate(string stTicketId, IList<int> licenseIds, uint nFirmCode, string stRemoteContext, string stUrl, out string stError) =>
			TryPost(stUrl, Fields(stTicketId, nFirmCode, stRemoteContext, licenseIds), out _, out stError);

		/// <summary>The ticket's information, or null with the reason in stError.</summary>
		public static ITicketInformation GetTicketInformation(string stTicketId, string stUrl, out string stError)
		{
			if (!TryPost(stUrl, new NameValueCollection { { "ticketId", stTicketId } }, out string stJson, out stError))
				return null;
			try
			{
				return new TicketInformation(JsonConvert.DeserializeObject<JsonGetTicketInformationResult>(stJson));
			}
			catch (JsonException ex)
			{
				stError = ex.Message;
				return null;
			}
		}
	}

	/// <summary>
	/// The licence gateway as one configured server: Initialize names the gateway folder URL, the calls
	/// append their script names. Failures throw with the gateway's reason.
	/// </summary>
	public static class CodeMeterWebCommunicationManager
	{
		private static string s_stUrl;

		static string Combine(string stUrl, string stScript) => stUrl.TrimEnd('/') + "/" + stScript;

		public static void Initialize(string stUrl, Func<string, string> getTemporaryAbsoluteFilename)
		{
			s_stUrl = stUrl;
		}

		public static ITicketInformation GetTicketInformation(string stTicketId)
		{
			if (string.IsNullOrEmpty(s_stUrl))
				throw new InvalidOperationException("The licence server is not initialized.");
			var info = CodeMeterWeb.GetTicketInformation(stTicketId, Combine(s_stUrl, "getTicketInformation.php"), out string stError);
			if (info == null)
				throw new InvalidOperationException(stError);
			return info;
		}

		/// <summary>Gets the last update file of the ticket for that container again; null when the gateway refuses.</summary>
		public static void GetContextUpdateFileAgain(string stTicketId, string stCmBoxSerial, string stUrl, out string stUpdateFile)
		{
			try
			{
				stUpdateFile = CodeMeterWeb.Post(Combine(stUrl, "getContextUpdateFileAgain.php"), new NameValueCollection { { "ticketId", stTicketId }, { "cmBoxSerial", stCmBoxSerial } });
			}
			catch (WebException)
			{
				stUpdateFile = null;
			}
		}
	}
}
