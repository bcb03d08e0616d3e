using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace DalvoLor.Tests
{
    public class SessionBrokerTests
    {
        [Fact]
        public async Task ClientAndTransportExchangeRequestAndReply()
        {
            SessionBrokerRequest received = null; uint receivedPid = 1;
            using (var transport = new SessionBrokerTransport(SessionBrokerProtocol.PipeName, (request, pid, cancel) =>
            {
                received = request; receivedPid = pid;
                return Task.FromResult(new SessionBrokerResponse { Ok = true, Status = "signed_in", AccountId = "a-1", Payload = new Dictionary<string, object> { { "processId", 42 } } });
            }))
            {
                transport.Start();
                var response = await new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "ping", ProductKey = "file-print-assistant", BodyJson = "{\"x\":1}" }, 5000);
                Assert.Equal(1, received.ProtocolVersion);
                Assert.Equal("ping", received.Operation);
                Assert.Equal("file-print-assistant", received.ProductKey);
                Assert.Equal("{\"x\":1}", received.BodyJson);
                // Mono cannot tell the pipe client, and 0 is what no caller check accepts.
                Assert.Equal(Type.GetType("Mono.Runtime") != null ? 0u : (uint)Process.GetCurrentProcess().Id, receivedPid);
                Assert.True(response.Ok);
                Assert.Equal(1, response.ProtocolVersion);
                Assert.Equal("signed_in", response.Status);
                Assert.Equal("a-1", response.AccountId);
                Assert.Equal("", response.Message);
                Assert.Equal(42, response.Payload["processId"]);
            }
        }

        [Fact]
        public async Task DispatchExceptionComesBackAsResponseAndTheBrokerKeepsServing()
        {
            using (var transport = new SessionBrokerTransport(SessionBrokerProtocol.PipeName, (request, pid, cancel) =>
            {
                if (request.Operation == "product-api") throw new UnauthorizedAccessException("产品会话请求来源未通过印广云校验。token=secret");
                return Task.FromResult(new SessionBrokerResponse { Ok = true, Status = "shown" });
            }))
            {
                transport.Start();
                var client = new SessionBrokerClient();
                var rejected = await client.SendAsync(new SessionBrokerRequest { Operation = "product-api" }, 5000);
                Assert.False(rejected.Ok);
                Assert.Equal("rejected", rejected.Status);
                Assert.Equal("产品会话请求来源未通过印广云校验。token=[REDACTED]", rejected.Message);
                Assert.Equal("shown", (await client.SendAsync(new SessionBrokerRequest { Operation = "show-platform" }, 5000)).Status);
            }
        }

        [Fact]
        public async Task CallWithNoBrokerListeningFailsWithinItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            await Assert.ThrowsAsync<TimeoutException>(() => new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "ping" }, 300));
            Assert.True(watch.ElapsedMilliseconds < 3000, "elapsed " + watch.ElapsedMilliseconds);
        }

        [Fact]
        public async Task NoDispatchArrivesAfterDispose()
        {
            int calls = 0;
            var transport = new SessionBrokerTransport(SessionBrokerProtocol.PipeName, (request, pid, cancel) => { calls++; return Task.FromResult(new SessionBrokerResponse { Ok = true }); });
            transport.Start();
            transport.Dispose();
            await Assert.ThrowsAnyAsync<Exception>(() => new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "ping" }, 500));
            Assert.Equal(0, calls);
        }
    }
}
