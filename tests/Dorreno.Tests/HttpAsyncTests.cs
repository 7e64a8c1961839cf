using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dorreno.Templates;
using Grasshopper.Kernel;
using Xunit;

namespace DorrenoTests
{
    public class HttpAsyncTests
    {
        private class Probe : GH_Component_HTTPAsync
        {
            public Probe() : base("Probe", "P", "", "Dorreno", "Test") { }
            public override Guid ComponentGuid => new Guid("4f1c2a10-0000-4000-8000-000000000001");
            protected override void RegisterInputParams(GH_InputParamManager pManager) { }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
            protected override void SolveInstance(IGH_DataAccess DA) { }
            public void Get(string url, string auth) => GETAsync(url, auth, 5000);
            public void Post(string url, string body, string auth) => POSTAsync(url, body, "application/json", auth, 5000);
            public (RequestState, string) Wait()
            {
                for (int i = 0; i < 500 && !_shouldExpire; i++) Thread.Sleep(10);
                Assert.True(_shouldExpire);
                return (_currentState, _response);
            }
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void GetAndPostReachTheServerWithTheAuthorizationHeaderAndARefusedPortIsAnError()
        {
            string prefix = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var seen = new StringBuilder();
            var server = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    seen.Append($"{ctx.Request.HttpMethod} {ctx.Request.Headers["Authorization"]} {body};");
                    var answer = Encoding.UTF8.GetBytes("echo:" + ctx.Request.HttpMethod + body);
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });
            server.Start();

            var get = new Probe();
            get.Get(prefix + "api/v1/x/schema", "Bearer key1");
            Assert.Equal((RequestState.Done, "echo:GET"), get.Wait());
            var post = new Probe();
            post.Post(prefix + "api/v1/x", "{\"a\":1}", "Bearer key2");
            Assert.Equal((RequestState.Done, "echo:POST{\"a\":1}"), post.Wait());
            server.Join();
            listener.Stop();
            Assert.Equal("GET Bearer key1 ;POST Bearer key2 {\"a\":1};", seen.ToString());

            var refused = new Probe();
            refused.Get($"http://127.0.0.1:{FreePort()}/", null);
            var (state, response) = refused.Wait();
            Assert.Equal(RequestState.Error, state);
            Assert.StartsWith("Request failed", response);
        }
    }
}
