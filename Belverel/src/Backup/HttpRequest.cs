/*
 * Sends a request to the expanded HttpUrl and returns 0 for an HTTP 200 response, otherwise -1.
 */
using System.Net;

namespace Belverel.Backup
{
    /// <summary>
    /// Fire a HTTP Request to a given Address
    /// </summary>
    [TaskAttribute("HttpRequest")]
    public class HttpRequest : TaskAction
    {
        public HttpRequest() : base()
		{
		}

        public override int Execute(Task task)
        {
			int iResult = -1;
            NV fromAddress = task.FindParameter("HttpUrl");

			// A missing HttpUrl throws here, before the try, so it is not swallowed like request
			// failures.
			if (fromAddress == null)
			{
				throw new NVMissingException("HttpUrl");
			}

            // Any exception, including WebException for error statuses, leaves the result at -1.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ExpandControlCommands(task, fromAddress.GetString()));

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        iResult = 0;
                    }
                    response.Close();
                }
            }
			catch
			{
			}

			return iResult;
        }        
    }
}
