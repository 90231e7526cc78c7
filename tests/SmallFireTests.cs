using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalloutAPI;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Xunit;

namespace SmallFire.Tests
{
    // One class, so that the tests, which share the stand-ins' player and fires, run one at a time.
    public class SmallFireTests
    {
        private const string FireDept = "San Andreas Fire Department";

        /// <summary>Rolls the given index, kept within the range that the callout asks for.</summary>
        private class PickRandom : Random
        {
            private readonly int index;
            public PickRandom(int index) => this.index = index;
            /// <summary>
            /// Clamps the fixed index into the requested range; for Next(0, 6), index -1 gives 0
            /// and 99 gives 5, so those two rolls pick the first and last choice. Only this
            /// overload is overridden, so other Random methods still roll normally.
            /// </summary>
            public override int Next(int minValue, int maxValue) => Math.Clamp(index, minValue, maxValue - 1);
        }

        /// <summary>Counts the callout's async void loops that have started and not yet ended.</summary>
        private class LoopCounter : SynchronizationContext
        {
            public int Running;
            /// <summary>
            /// Async void methods call OperationStarted and OperationCompleted on the context
            /// current when they begin, so Running is their net count; Interlocked is used because
            /// a loop can end on a pool thread.
            /// </summary>
            public override void OperationStarted() => Interlocked.Increment(ref Running);
            public override void OperationCompleted() => Interlocked.Decrement(ref Running);
        }

        private static SmallFire Accepting(string department, int? index = null)
        {
            PlayerData.OnDuty.Department = department;
            SmallFire callout = new SmallFire();
            if (index != null)
            {
                // Replaces the private random field before Init runs, so the rolls made while
                // accepting use PickRandom; GetField returns null if the field is missing, and the
                // call then throws.
                typeof(SmallFire).GetField("random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(callout, new PickRandom(index.Value));
            }
            return callout;
        }

        /// <summary>What the callout prints while it does the given step.</summary>
        private static async Task<string> Seen(Func<Task> step)
        {
            TextWriter console = Console.Out;
            StringWriter seen = new StringWriter();
            // Console.SetOut is process-wide, so anything printed during the step, even from other
            // threads, lands in seen.
            Console.SetOut(seen);
            try
            {
                await step();
            }
            finally
            {
                // Restored in finally so a failing step cannot leave later tests writing into this
                // buffer.
                Console.SetOut(console);
            }
            return seen.ToString();
        }

        private static Task<string> Accept(SmallFire callout) => Seen(callout.Init);

        private static int FiresNear(Vector3 point, float radius) => API.GetNumberOfFiresInRange(point.X, point.Y, point.Z, radius);

        private static async Task<bool> Within10s(Func<bool> condition)
        {
            // At most 500 polls of 20 ms, about ten seconds; the condition is checked once more at
            // the end, so one met on the last wait still counts.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(20);
            }
            return condition();
        }

        [Fact]
        public void HostFindsTheCalloutByItsPropertiesAndReadsItsCard()
        {
            Type found = typeof(SmallFire).Assembly.GetTypes().Single(t => t.GetCustomAttribute<CalloutPropertiesAttribute>() != null);
            CalloutPropertiesAttribute properties = found.GetCustomAttribute<CalloutPropertiesAttribute>();
            Callout callout = (Callout)Activator.CreateInstance(found);

            Assert.Equal(("Small Fire", "Brisavo", "1.0", Probability.Medium), (properties.Name, properties.Author, properties.Version, properties.Probability));
            Assert.Equal(("Small Fire", 3, 50f), (callout.ShortName, callout.ResponseCode, callout.StartDistance));
            Assert.StartsWith("A small fire has been reported, but could spread.", callout.CalloutDescription);
        }

        [Theory]
        [InlineData("San Andreas Park Rangers", 0, 5, false, false)]
        [InlineData("Blaine County Sheriffs Office", 0, 7, false, false)]
        [InlineData("Los Santos Police Department", 8, 12, false, false)]
        [InlineData(FireDept, 0, 12, true, false)]
        [InlineData("Los Santos Fire Brigade", 0, 12, false, true)]
        public async Task EachDepartmentIsSentOnlyToItsOwnPlaces(string department, int first, int last, bool fireDept, bool unknown)
        {
            // Roll -1 clamps to the lowest pick and 99 to the highest, so each row checks the
            // first and last place the department can draw, for example jobCoords[8] and
            // jobCoords[12] for the police department.
            foreach ((int roll, int expected) in new[] { (-1, first), (99, last) })
            {
                SmallFire callout = Accepting(department, roll);
                string seen = await Accept(callout);
                callout.OnCancelBefore();

                Assert.Equal(callout.jobCoords[expected], callout.Location);
                Assert.Equal(fireDept, seen.Contains("PD not notified."));
                Assert.Equal(unknown, seen.Contains("LANTAVO: Department name not recognised"));
            }
        }

        [Fact]
        public async Task AFireDepartmentRunLeavesNoFireBriefingForTheNextDepartment()
        {
            SmallFire callout = Accepting(FireDept);
            await Accept(callout);
            callout.OnCancelBefore();
            // Accepting the same instance again under another department checks that fire
            // department text from the first run does not carry over.
            PlayerData.OnDuty.Department = "San Andreas Park Rangers";
            string seen = await Accept(callout);
            callout.OnCancelBefore();

            Assert.DoesNotContain("PD not notified", seen);
        }

        [Fact]
        public async Task AcceptBriefsThePlaceLightsTheFireBelowItAndGivesAFreshExtinguisher()
        {
            // Removing and giving 500 rounds leaves a partly filled extinguisher; Give keeps
            // rounds a ped already has, so 2000 afterwards shows that accepting refilled it.
            Game.PlayerPed.Weapons.Remove(WeaponHash.FireExtinguisher);
            Game.PlayerPed.Weapons.Give(WeaponHash.FireExtinguisher, 500, true, false);
            SmallFire callout = Accepting("Los Santos Police Department", 11);

            string seen = await Accept(callout);
            Vector3 point = callout.jobCoords[11];
            // Looks for exactly one fire 0.87 m below the listed point, within 0.01 m.
            int firesBelow = FiresNear(new Vector3(point.X, point.Y, point.Z - 0.87f), 0.01f);
            callout.OnCancelBefore();

            Assert.Contains("[subtitle, 5000 ms] [CONTROL] Small fire reported, FD haven't been notified at this time.", seen);
            Assert.EndsWith("\nMultiple calls on this now, it appears to be a bin on the beachfront that is alight.", callout.CalloutDescription);
            Assert.Equal(1, firesBelow);
            Assert.Equal(2000, Game.PlayerPed.Weapons.Rounds[WeaponHash.FireExtinguisher]);
        }

        [Fact]
        public async Task FireSpreadsToFourFlamesAndOncePutOutStaysOutAndLeavesTheList()
        {
            SmallFire callout = Accepting(FireDept);
            await Accept(callout);
            Vector3 point = callout.Location;
            // Reads the private ActiveFires list as an IList to watch the callout drop fires that
            // have gone out.
            IList fires = (IList)typeof(SmallFire).GetField("ActiveFires", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(callout);

            Assert.True(await Within10s(() => FiresNear(point, 6f) == 4));
            await Task.Delay(500);
            // Still four within 50 m after another half second shows the spread stopped at four.
            Assert.Equal(4, FiresNear(point, 50f));

            API.StopFireInRange(point.X, point.Y, point.Z, 6f);
            // The game's fires are put out directly, so the list can only empty through the
            // callout noticing they are gone.
            Assert.True(await Within10s(() => fires.Count == 0));
            await Task.Delay(500);
            callout.OnCancelBefore();
            Assert.Equal(0, FiresNear(point, 50f));
        }

        [Fact]
        public async Task EveryAssignedPlayerArrivesWithAnExtinguisherInHand()
        {
            SmallFire callout = Accepting(FireDept);
            await Accept(callout);
            Ped partner = new Ped();
            // The partner is added only after accepting, so OnStart must arm every assigned
            // player, not only the one passed in.
            callout.AssignedPlayers.Add(partner);

            callout.OnStart(Game.PlayerPed);
            callout.OnCancelBefore();

            foreach (Ped player in new[] { Game.PlayerPed, partner })
            {
                Assert.Equal(2000, player.Weapons.Rounds[WeaponHash.FireExtinguisher]);
                Assert.Equal(WeaponHash.FireExtinguisher, player.Weapons.InHand);
            }
        }

        [Fact]
        public async Task EndPutsOutEveryFireOfTheCalloutAndStopsItsLoop()
        {
            SmallFire callout = Accepting(FireDept);
            SynchronizationContext host = SynchronizationContext.Current;
            LoopCounter loops = new LoopCounter();
            // The counter is current only while Accept runs its synchronous part, so loops
            // launched during Init register with it; the host context is restored before awaiting
            // so the test's own continuations are not counted.
            SynchronizationContext.SetSynchronizationContext(loops);
            Task accepting = Accept(callout);
            SynchronizationContext.SetSynchronizationContext(host);
            await accepting;
            Vector3 point = callout.Location;
            Assert.True(await Within10s(() => FiresNear(point, 6f) > 1));

            string seen = await Seen(() => { callout.OnCancelBefore(); return Task.CompletedTask; });

            Assert.Equal(0, FiresNear(point, 50f));
            Assert.Contains("LANTAVO: Fires cleared. Active Fires:0", seen);
            // Zero means every loop started under the counter has returned after the cancel.
            Assert.True(await Within10s(() => loops.Running == 0));
        }
    }
}
