/*
 * Hosts the web console on port 8097 for any host name, serving static pages and the ApiControl
 * Web API through one static EmbedIO server.
 */
using System;
using System.Collections.Generic;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;

namespace DSAssist
{
    public static class HTTPServer
    {
        /// <summary>
        /// Both prefixes, with and without a trailing slash, are passed to the server.
        /// </summary>
        public static string[] url = {"http://*:8097/", "http://*:8097"};
        public static string[] command;
        public static WebServer server = new WebServer(url, RoutingStrategy.Wildcard);
        public static CorsModule cors;

        public static void serverStart()
        {
            try
            {
                server.RegisterModule(new LocalSessionModule());
                // Pages are served from the web folder under the application base directory and
                // are cached in RAM.
                server.RegisterModule(new StaticFilesModule(AppDomain.CurrentDomain.BaseDirectory + "\\web", null, null, false));
                server.WithWebApiController<ApiControl>();
                server.Module<StaticFilesModule>().UseRamCache = true;
                server.Module<StaticFilesModule>().DefaultExtension = ".html";
                // CORS allows any origin, header and method.
                cors = new CorsModule("*", "*", "*");
                server.RegisterModule(cors);
                // RunAsync is not awaited, so only failures during setup reach the catch, which
                // logs them and exits the process with code 1.
                server.RunAsync();
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error Starting Web Server: " + e.Message + " :: " + e.InnerException + " :: " +
                                   e.StackTrace);
                DataStore.WriteLog("Exiting..");
                Environment.Exit(1);
            }
        }
    }
}
