/*
 * Hooks the ASP.NET application and session lifecycle: DataCollector is initialized when the
 * application starts and closed when it ends, and each new session starts with empty,
 * unauthenticated defaults.
 */
using System;
using System.Web;
namespace ASP {
    public class global_asax : System.Web.HttpApplication {
        private void Application_Start(object sender, System.EventArgs e) {
            DataCollector.Initializer();
        }

        private void Application_End(object sender, System.EventArgs e) {
            // Pairs with the Initializer call in Application_Start.
            DataCollector.Close();
        }

        private void Application_Error(object sender, System.EventArgs e) {

        }

        private void Session_Start(object sender, System.EventArgs e) {

            // Each key is seeded so later reads find a value, with -1 meaning no user or server
            // yet.
            HttpContext.Current.Session["Username"] = string.Empty;
            HttpContext.Current.Session["Nonce"] = string.Empty;
            HttpContext.Current.Session["UserId"] = -1;
            HttpContext.Current.Session["ServerId"] = -1;
            HttpContext.Current.Session["UserData"] = null;
            HttpContext.Current.Session["IsAuthenticated"] = false;
        }

        private void Session_End(object sender, System.EventArgs e) {

        }
    }
}
