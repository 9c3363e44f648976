/*
 * Starts a local relay and checks that a host and a guest can meet through it over both address
 * schemes: the host registers and gets a code, the guest joins with that code, and the guest ends
 * up seated as player 1. Until pumps the sessions each 16 ms for at most 15 s.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Regatta.Tests
{
    public class OnlineTests
    {
        static bool Until(System.Func<bool> done, System.Action step)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 15000) { step(); Thread.Sleep(16); }
            return done();
        }

        [Theory]
        [InlineData("dev://127.0.0.1:{0}")]
        [InlineData("ws://127.0.0.1:{0}")]
        public void HostAndJoinerMeetThroughTheRelay(string address)
        {
            // Derives a different port for each address so the two cases never share a listener:
            // the dev address is 19 characters long, giving port 47719, and the ws address is 18,
            // giving 47718.
            int port = 47700 + address.Length;
            _ = Relay.Listen(port);
            address = string.Format(address, port);
            var hostRace = new Race(); var guestRace = new Race();
            var hostInputs = new Command[8]; var guestInputs = new Command[8];
            using var host = new RelaySession();
            using var guest = new RelaySession();
            host.Host(address);
            Assert.True(Until(() => host.Ready || host.Error != null, () => { host.Poll(hostRace, hostInputs); host.Send(hostRace); }), host.Error);
            // The guest can only join once the host is ready and holds the code the relay
            // assigned.
            guest.Join(address, host.Code);
            Assert.True(Until(() => guest.Ready || guest.Error != null, () =>
            {
                host.Poll(hostRace, hostInputs); host.Send(hostRace);
                guest.Poll(guestRace, guestInputs); guest.Send(guestRace);
            }), guest.Error ?? "guest not seated");
            Assert.Equal(host.Code, guest.Code);
            Assert.Equal(1, guest.Game.Local);
        }
    }
}
