/*
 * xUnit tests that drive a Node fixture built from a named setup. Each test starts the service,
 * then checks its log and its HTTP replies. One test checks the CORS preflight headers and the
 * start and stop log lines. One renames the MySQL service entry in the node's registry files
 * before start, so the service must find the database by its service name. One checks the console
 * page and the 404 for an unknown route.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSAssist.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsAnswersPreflightAndStopsOnSigterm()
        {
            using (var node = new Node("bare"))
            {
                node.StartService();
                Assert.Contains("DS Monitor Service Started", node.Log);

                // The OPTIONS request goes to an arbitrary post path, so the test expects the
                // preflight headers and body without the route existing.
                var reply = node.Send(new HttpRequestMessage(HttpMethod.Options, node.Url("post/anything")));
                Assert.Equal("*", reply.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("Origin, X-Requested-With, Content-Type, Accept", reply.Headers.GetValues("Access-Control-Allow-Headers").Single());
                Assert.Equal("GET,POST", reply.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.StartsWith("\"CORS OPTIONS REQUEST ALLOWED ", reply.Content.ReadAsStringAsync().Result);

                node.StopService();
                Assert.Contains("DS Monitor Service Stopped", node.Log);
            }
        }

        [Fact]
        public void MySqlServiceOfAnotherNameIsFoundByItsServiceName()
        {
            using (var node = new Node("custommysql"))
            {
                // SetUp must come before the shell edit so the registry directory exists, and
                // StartService after it so the service reads the renamed entry.
                node.SetUp();
                // The database service as another installer leaves it: named MySQL57, shown as "MySQL 5.7".
                var services = node.Dir + "/registry/LocalMachine/system/currentcontrolset/services/";
                node.Shell("mv '" + services + "mysql(dual)' " + services + "mysql57 && sed -i 's/>MySQL(Dual)</>MySQL 5.7</' " + services + "mysql57/values.xml", false);
                node.StartService();
                // Detection is awaited by polling the log rather than asserted once.
                Node.WaitFor(() => node.Log.Contains("Found Custom MySQL Installation : mysql57"), 30, "the service to find MySQL");
                // The database counts as found only once the status_db field of get/status reads
                // Running.
                Node.WaitFor(() => (string)JObject.Parse(node.Get("get/status"))["status_db"] == "Running", 30, "MySQL's status");
            }
        }

        [Fact]
        public void ConsolePageIsServedAndUnknownRoutesAreNotFound()
        {
            using (var node = new Node("bare"))
            {
                node.StartService();
                // The console root is addressed by a literal URL instead of node.Url.
                var page = node.Send(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8097/"));
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                Assert.Contains("DualShield Assistant", page.Content.ReadAsStringAsync().Result);
                Assert.Equal(404, (int)node.Send(new HttpRequestMessage(HttpMethod.Get, node.Url("get/nothing"))).StatusCode);
            }
        }
    }
}
