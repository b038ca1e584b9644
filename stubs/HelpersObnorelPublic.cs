// Stand-in for HelpersObnorelPublic, the maker's shared web helpers: HTTP.ResponseBYTE sends content as a file.
using System.Text;
using System.Web;

namespace HelpersObnorelPublic
{
	public static class HTTP
	{
		public enum ResponseType
		{
			AttachmentBinary,
			Download,
			Download_KillSession
		}

		public static void ResponseBYTE(byte[] content, string fileName, ResponseType type)
		{
			ResponseBYTE(content, fileName, type, null, true);
		}

		public static void ResponseBYTE(string content, string fileName, ResponseType type, string contentType, bool endResponse)
		{
			ResponseBYTE(Encoding.UTF8.GetBytes(content), fileName, type, contentType, endResponse);
		}

		public static void ResponseBYTE(byte[] content, string fileName, ResponseType type, string contentType, bool endResponse)
		{
			HttpContext context = HttpContext.Current;
			HttpResponse response = context.Response;
			response.ClearContent();
			response.ContentType = contentType ?? "application/octet-stream";
			response.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
			response.BinaryWrite(content);
			if (type == ResponseType.Download_KillSession && context.Session != null)
				context.Session.Abandon();
			if (!endResponse) return;
			// ends the response without Response.End()'s ThreadAbortException: the page's markup is not sent after it
			response.Flush();
			response.SuppressContent = true;
			context.ApplicationInstance.CompleteRequest();
		}
	}
}
