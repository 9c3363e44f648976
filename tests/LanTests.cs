/*
 * Checks LAN play between real sessions on the loopback address, each feeding its own Race. Until
 * pumps every session each 16 ms, polling for incoming data and sending its state, until a
 * condition holds or 15 s pass. The tests cover seating a guest and carrying the start and finish
 * across, a returning guest whose ticket no longer holds its seat, and joins that fail.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Regatta.Tests
{
    public class LanTests
    {
        readonly Race hostRace = new Race(), guestRace = new Race(), otherRace = new Race();
        readonly Command[] hostInputs = new Command[8], guestInputs = new Command[8];

        /// <summary>
        /// A null session is skipped, so one side can be pumped alone. The condition is checked
        /// once more after the loop, so the result reflects the final state even when the time runs
        /// out.
        /// </summary>
        bool Until(Lan host, Lan guest, System.Func<bool> done, Lan other = null)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 15000)
            {
                host?.Poll(hostRace, hostInputs); host?.Send(hostRace, default);
                guest?.Poll(guestRace, guestInputs); guest?.Send(guestRace, default);
                other?.Poll(otherRace, guestInputs); other?.Send(otherRace, default);
                Thread.Sleep(16);
            }
            return done();
        }

        [Fact]
        public void StartAndFinishReachHostAndGuest()
        {
            using var host = new Lan { PlayerName = "Anne" };
            using var guest = new Lan { PlayerName = "Bo" };
            host.Host();
            Assert.Null(host.Error);
            guest.Join("127.0.0.1");
            // The guest must become player 1 on its side while the host sees a human in seat 1
            // under the guest's name.
            Assert.True(Until(host, guest, () => guest.Local == 1 && host.Human(1)), guest.Error ?? "guest not seated");
            Assert.Equal("Bo", host.Name(1));

            hostRace.Party.Begin(hostRace);
            Assert.True(Until(host, guest, () => !guestRace.Lobby && guestRace.Round == hostRace.Round), "start did not reach the guest");

            // Only the host's race is stepped, capped at 60000 steps. The guest learns of the
            // finish over the network, and the finish values of the first four ships must match on
            // both sides.
            for (int step = 0; step < 60000 && !hostRace.Done; step++) hostRace.Step(hostInputs);
            Assert.True(hostRace.Done);
            Assert.True(Until(host, guest, () => guestRace.Done), "finish did not reach the guest");
            for (int i = 0; i < 4; i++) Assert.Equal(hostRace.Ships[i].Finish, guestRace.Ships[i].Finish);
        }

        [Fact]
        public void GuestReturningAfterItsReservationLapsedGetsAFreeNumber()
        {
            using var host = new Lan { JoinInProgress = true };
            host.Host();
            var leaving = new Lan();
            leaving.Join("127.0.0.1");
            Assert.True(Until(host, leaving, () => host.Human(1)));
            hostRace.Party.Begin(hostRace);
            // The race has begun and the guest holds a return ticket when it leaves. The host must
            // then see seat 1 empty before a newcomer preferring ship 2 joins.
            Assert.True(Until(host, leaving, () => leaving.CanReturn && !guestRace.Lobby));
            byte[] ticket = leaving.ReturnTicket;
            leaving.Dispose();
            Assert.True(Until(host, null, () => !host.Human(1)));
            hostRace.Start(true);

            using var newcomer = new Lan { PreferredShip = 2 };
            newcomer.Join("127.0.0.1");
            Assert.True(Until(host, newcomer, () => host.Human(2)));
            using var back = new Lan { RequestedTicket = ticket };
            back.Join("127.0.0.1");
            // The newcomer keeps being pumped while the returning guest joins with its old ticket,
            // so both stay connected while the host seats the returner.
            Assert.True(Until(host, back, () => host.Human(1), newcomer), back.Error);
            // The returner must not end up sharing a player number with the newcomer.
            Assert.NotEqual(host.PlayerNumber(2), host.PlayerNumber(1));
        }

        [Fact]
        public void JoinWithoutHostOrAddressFails()
        {
            using var guest = new Lan();
            // An unparsable address fails at once with a message and never reaches the network.
            guest.Join("not an address");
            Assert.Equal("Enter the host's IPv4 address.", guest.Error);
            guest.Join("127.0.0.1");
            // With no host listening, the join must eventually fail with an error, and the guest
            // stays unseated with Local at -1.
            Assert.True(Until(null, guest, () => guest.Error != null));
            Assert.Equal(-1, guest.Local);
        }
    }
}
