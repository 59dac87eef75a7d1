using DSAssist.Models;
using Ionic.Zip;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.Xml.Linq;
using Newtonsoft.Json.Serialization;
using Unosquare.Net;

namespace DSAssist
{
    public class ApiControl : WebApiController
    {
        const string RelativePath = "/api/";

        /// <summary>
        /// Only OPTIONS requests under /api/post/ reach this handler. It answers the browser
        /// preflight before a cross-origin POST.
        /// </summary>
        [WebApiHandler(HttpVerbs.Options, RelativePath + "post/*")]
        public bool optionsCommand(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The wildcard origin lets a page from any site call the API.
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                context.Response.AddHeader("Access-Control-Allow-Methods", "GET,POST");

                // The reply body is a JSON string that echoes the caller's address. Returning
                // false after a failure tells EmbedIO that the request was not handled.
                return context.JsonResponse(JsonConvert.SerializeObject("CORS OPTIONS REQUEST ALLOWED " + context.Request.UserHostAddress));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }
       
    }
}
