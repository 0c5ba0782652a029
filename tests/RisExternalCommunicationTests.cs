/*
 * Tests the service in two ways. One test starts Program as a separate process under mono and
 * talks to it over a real duplex net.tcp channel. The other tests call the service directly,
 * making RisChannel the current caller through OperationContext.Current. xUnit builds a new class
 * instance for each test, so the service and msg fields start fresh every time.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Velneto.RISr2.Lib;
using Xunit;

namespace RisExternalCommunication.Tests {
    // A RIS client's callback; as a channel it plays the dispatcher's part for the service.
    public class RisChannel : CommunicationObject, IContextChannel, IRisExternalCommunicationCallback {
        /// <summary>
        /// The caller's message is replaced with a new one, so the tests can prove the call arrived
        /// by checking for " done" and the 42 result.
        /// </summary>
        public object DoRisAction(ref RisExternalMessage msg) {
            msg = new RisExternalMessage { Action = msg.Action + " done" };
            return 42;
        }

        /// <summary>
        /// The remaining members are stubs. What the tests change is the Open/Close state that
        /// CommunicationObject tracks.
        /// </summary>
        public bool AllowOutputBatching { get; set; }
        public TimeSpan OperationTimeout { get; set; }
        public IInputSession InputSession => null;
        public IOutputSession OutputSession => null;
        public EndpointAddress LocalAddress => null;
        public EndpointAddress RemoteAddress => null;
        public string SessionId => null;
        public IExtensionCollection<IContextChannel> Extensions => null;
        public T GetProperty<T>() where T : class => null;
        /// <summary>
        /// With zero default timeouts and empty OnOpen/OnClose, calling Open() or Close() with no
        /// arguments finishes at once.
        /// </summary>
        protected override TimeSpan DefaultCloseTimeout => TimeSpan.Zero;
        protected override TimeSpan DefaultOpenTimeout => TimeSpan.Zero;
        protected override void OnAbort() { }
        protected override void OnClose(TimeSpan timeout) { }
        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => null;
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => null;
        protected override void OnEndClose(IAsyncResult result) { }
        protected override void OnEndOpen(IAsyncResult result) { }
    }

    public class RisExternalCommunicationTests {
        private readonly RisExternalCommunication service = new RisExternalCommunication();
        private RisExternalMessage msg = new RisExternalMessage { Action = "open" };

        private long Call(RisChannel channel, Func<long> operation) {
            // Inside the operation, the service sees this channel as the caller on the current
            // thread.
            OperationContext.Current = new OperationContext(channel);
            return operation();
        }

        [Fact]
        public void ProgramHandsExternalActionToConnectedClient() {
            string address = "net.tcp://localhost:18523/Ris";
            // The assembly path is quoted so that a path containing spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + address) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start)) {
                // Reading this first line first means the host is open before the client connects.
                Assert.Equal("Listening on " + address, program.StandardOutput.ReadLine());
                var client = DuplexChannelFactory<IRisExternalCommunication>.CreateChannel(
                    new RisChannel(), new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
                // No client has connected yet, so the action is expected to fail with -1.
                Assert.Equal(-1, client.DoExternalAction(ref msg));
                Assert.Equal(0, client.Connect());
                // 42 comes from the RisChannel callback on this side, after a round trip through
                // the other process.
                Assert.Equal(42, client.DoExternalAction(ref msg));
                Assert.Equal("open done", msg.Action);
                ((ICommunicationObject)client).Abort();
                // Closing standard input ends ReadLine in Program, letting it close the host and
                // exit within the 30-second wait.
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(30000));
            }
        }

        [Fact]
        public void ConnectReplacesClientAndOnlyTheSavedOneDisconnects() {
            // Only second is opened; first is left unopened.
            RisChannel first = new RisChannel(), second = new RisChannel();
            second.Open();
            Assert.Equal(0, Call(first, service.Connect));
            Assert.Equal(0, Call(second, service.Connect));
            // first was replaced by second's Connect, so its Disconnect is expected to fail with
            // -1.
            Assert.Equal(-1, Call(first, service.Disconnect));
            // 42 shows that second is still the saved client.
            Assert.Equal(42, service.SendRisAction(ref msg));
            Assert.Equal(0, Call(second, service.Disconnect));
            Assert.Equal(-1, service.SendRisAction(ref msg));
        }

        [Fact]
        public void SendRisActionNeedsAnOpenClient() {
            Assert.Equal(-1, service.SendRisAction(ref msg));
            RisChannel ris = new RisChannel();
            ris.Open();
            Call(ris, service.Connect);
            Assert.Equal(42, service.SendRisAction(ref msg));
            Assert.Equal("open done", msg.Action);
            // Closing the channel is expected to stop forwarding on its own, without a Disconnect.
            ris.Close();
            Assert.Equal(-1, service.SendRisAction(ref msg));
        }

        [Fact]
        public void DoExternalActionGoesToTheHandler() {
            // With no handler subscribed, the expected result is 0.
            Assert.Equal(0, service.DoExternalAction(ref msg));
            service.OnMessage += new RisChannel().DoRisAction;
            Assert.Equal(42, service.DoExternalAction(ref msg));
            Assert.Equal("open done", msg.Action);
            // An exception thrown by the later handler is expected to surface from
            // DoExternalAction rather than become a result value.
            service.OnMessage += (ref RisExternalMessage m) => throw new InvalidOperationException();
            Assert.Throws<InvalidOperationException>(() => service.DoExternalAction(ref msg));
        }
    }
}
