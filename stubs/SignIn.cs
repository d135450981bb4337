// Stand-in for the sign-in service that the calling program points the helper at.
// Run with: dotnet run stubs/SignIn.cs
#:property Nullable=disable
using System;
using System.Net;
using System.Text;

namespace weldebex
{
    //----------------------------------------------------------
    // SignIn
    //----------------------------------------------------------
    public class SignIn
    {
        public static void Main()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8400/");
            listener.Start();
            Console.WriteLine("Sign-in stand-in on http://localhost:8400/authorize");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string page;
                if (context.Request.Url.AbsolutePath == "/authorize")
                {
                    // The markers come first after "?", and another parameter follows the code
                    page = "<a href=\"/callback?code=" + Guid.NewGuid() + "&state=1\">Sign in</a><br>"
                         + "<a href=\"/callback?error=access_denied&error_description=Denied\">Deny</a>";
                }
                else
                {
                    page = "Done. You may close this window.";
                }

                byte[] body = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
