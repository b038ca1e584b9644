/*
 * Exports the contacts of the group given by the id query parameter as a contacts.xml download. It
 * loads a DataSet with GROUPS and CONTACTS tables, turns it into XML bytes and writes them to the
 * response.
 */
using System;
using HelpersAutoprov;
using AutoprovConsts;
using HelpersObnorelPublic;
using System.Data;
using Microsoft.VisualBasic;
using System.Web;

public partial class contacts : System.Web.UI.Page
{
	public contacts()
	{
		this.Init += new EventHandler(Page_Init);
	}

	protected void Page_Init(object sender, EventArgs e)
	{
		try
		{
			string p_groupid = Request.QueryString["id"];
			if ( string.IsNullOrEmpty(p_groupid) ) return;

			DataSet ds = Queries2.Contacts.GetContacts(p_groupid, "GROUPS", "CONTACTS");

			if (ds == null) return;

			byte[] xmlfile = HelpersAutoprov.Contacts.Export.XML(ds, "GROUPS", "CONTACTS");


			// An empty export still answers with an empty attachment, so the client gets a file
			// instead of no response.
			if (xmlfile == null || xmlfile.Length == 0)
			{
				HTTP.ResponseBYTE("", "contacts.xml", HTTP.ResponseType.AttachmentBinary, null, false);
				return;
			}

			HTTP.ResponseBYTE(xmlfile, "contacts.xml", HTTP.ResponseType.Download_KillSession, null, true);
		}
		catch (Exception ex)
		{
			// Any failure is only logged, so the client then gets no file at all.
			HelpersAutoprov.Log.WriteLog("contacts.aspx", ex.Message);
		}
	}
}
