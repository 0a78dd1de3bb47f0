using System;
using System.Text;
using System.Net;
using System.IO;

namespace PelvoLia
{
    static class Utilities
    {
        #region HtmlStream Writer

        internal static void WriteHtmlStream(HttpWebRequest request, string postData, string userName, string password)
        {
            request.PreAuthenticate = true;
            // use the given username and password since it's in the right format.
            if (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password))
            {
                request.Credentials = new NetworkCredential(userName, password);
            }

            request.MaximumAutomaticRedirections = 4;
            request.KeepAlive = true;

            // use basic authentication
            request.PreAuthenticate = true;
            request.Method = "Post";

            // Percent signs are encoded first so that the %xx sequences added after them are not
            // encoded a second time.
            postData = postData.Replace("%", "%25");
            postData = postData.Replace("+", "%2B");
            postData = postData.Replace("-", "%2D");
            postData = postData.Replace("$", "%24");
            postData = postData.Replace("#", "%23");
            postData = postData.Replace("/", "%2F");
            // Newlines become a CR LF pair as form encoding expects; a CR LF pair, as a text box
            // gives, is first reduced to its LF so that no raw CR stays in the body.
            postData = postData.Replace("\r\n", "\n");
            postData = postData.Replace("\n", "%0d%0a");
            // Spaces are turned into plus signs last, after literal plus signs have already been
            // encoded as %2B.
            postData = postData.Replace(" ", "+");

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] data = encoding.GetBytes(postData);

            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be set before GetRequestStream, and it counts the UTF-8 bytes, which
            // can be more than one per character.
            request.ContentLength = data.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
                Console.WriteLine("The value of 'ContentLength' property after sending the data is {0}", request.ContentLength);
            }
        }
        #endregion
    }
}
