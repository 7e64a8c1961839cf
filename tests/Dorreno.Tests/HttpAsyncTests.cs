/*
 * Tests GH_Component_HTTPAsync through a small subclass. A GET sent to a loopback port with
 * nothing listening must end in the Error state with a "Request failed" response.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dorreno.Templates;
using Grasshopper.Kernel;
using Xunit;

namespace DorrenoTests
{
    public class HttpAsyncTests
    {
        /// <summary>
        /// Probe registers no parameters and solves nothing. It only exposes the base class's
        /// GETAsync and its request state for the test.
        /// </summary>
        private class Probe : GH_Component_HTTPAsync
        {
            public Probe() : base("Probe", "P", "", "Dorreno", "Test") { }
            public override Guid ComponentGuid => new Guid("4f1c2a10-0000-4000-8000-000000000001");
            protected override void RegisterInputParams(GH_InputParamManager pManager) { }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
            protected override void SolveInstance(IGH_DataAccess DA) { }
            public void Get(string url, string auth) => GETAsync(url, auth, 5000);
            public (RequestState, string) Wait()
            {
                // Waits up to 500 × 10 ms, which is 5 seconds, for the base class to set
                // _shouldExpire, and fails if it never does.
                for (int i = 0; i < 500 && !_shouldExpire; i++) Thread.Sleep(10);
                Assert.True(_shouldExpire);
                return (_currentState, _response);
            }
        }

        /// <summary>
        /// Binding to port 0 makes the system pick a free port. Stopping the listener leaves that
        /// port with nothing accepting connections, so requests to it are refused.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ARefusedPortIsAnError()
        {
            var refused = new Probe();
            refused.Get($"http://127.0.0.1:{FreePort()}/", null);
            var (state, response) = refused.Wait();
            Assert.Equal(RequestState.Error, state);
            Assert.StartsWith("Request failed", response);
        }
    }
}
