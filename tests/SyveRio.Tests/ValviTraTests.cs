/*
 * Unit tests for ValviTra pieces that need no device or server: buffer conversions, the
 * settings-file and embedded-resource loaders, RSA-based encrypt/decrypt, StateContext with
 * conditions and a SignalCoordinator, timeout and chain helpers, and Throttle. Each test builds
 * its own objects. Only the loader test touches disk, under a product folder named with a fresh
 * Guid and removed in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Control;
using ValviTra.Encryption;
using ValviTra.Event;
using ValviTra.Stateful;
using ValviTra.Stateful.Condition;
using ValviTra.Stateful.Impl;
using ValviTra.Utility;
using Xunit;

namespace SyveRio.Tests
{
    public class ValviTraTests
    {
        [Fact]
        public void BufferUtility_RoundTripsTextBytesAndNumbers()
        {
            // "ü" is a multi-byte character, so this checks that non-ASCII text survives the round
            // trip.
            var text = BufferUtility.GetBuffer("OD:15.2 ü");
            Assert.Equal("OD:15.2 ü", BufferUtility.ReadString(text));

            // ASCII maps the bytes 0, 0, 1, 2, 3 one to one, so the buffer holds exactly those
            // five bytes.
            var bytes = BufferUtility.CopyBuffer(BufferUtility.GetBuffer(Encoding.ASCII.GetString(new byte[] { 0, 0, 1, 2, 3 })));
            // The first four bytes read big-endian are 0, 0, 1, 2, which gives 1 × 256 + 2 = 258.
            // Read in little-endian pairs, (0,0) gives 0 and (1,2) gives 0x0201 = 513, and the
            // fifth byte is ignored.
            Assert.Equal(258, BufferUtility.ReadInt32(bytes));              // big-endian
            Assert.Equal(new ushort[] { 0, 0x0201 }, BufferUtility.ReadUInt16Array(bytes)); // little-endian, odd byte dropped
            Assert.Equal(7, BufferUtility.ReadByte(BufferUtility.GetBuffer((byte)7)));
            // Two bytes are too few for an Int32, so the read throws.
            Assert.ThrowsAny<Exception>(() => BufferUtility.ReadInt32(BufferUtility.GetBuffer("ab")));
        }

        [Fact]
        public void Loaders_ReadSettingsFileAndEmbeddedResource_AndReportWhatIsMissing()
        {
            // A Guid suffix keeps this product folder apart from real settings and from other
            // runs.
            var product = "SyveRioTests-" + Guid.NewGuid().ToString("N");
            var path = AppSettingsContext.GetPath(product, "UserSettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                File.WriteAllText(path, "{\"FileName\":\"exam\"}");
                var file = new AppSettingsFileLoader(product, "UserSettings.json").Load();
                Assert.Equal(AccessStatus.Success, file.Status);
                Assert.Equal("{\"FileName\":\"exam\"}", BufferUtility.ReadString(file.Result));
            }
            finally
            {
                // Deleting the whole product folder means the next Load finds no file.
                Directory.Delete(AppSettingsContext.GetAppSettingsPath(product), true);
            }
            var missingFile = new AppSettingsFileLoader(product, "UserSettings.json").Load();
            Assert.Equal(AccessStatus.Failure, missingFile.Status);
            // A failed load carries an error object as well as the Failure status.
            Assert.NotNull(missingFile.Err);

            var assembly = typeof(ValviTraTests).Assembly;
            // A resource name that the assembly lacks yields Failure, not an exception.
            var resource = new ResourceFileLoader(assembly, "SyveRio.Tests.Embedded.json").Load();
            Assert.Equal("{\"DeviceName\":\"TonoVera ü\"}", BufferUtility.ReadString(resource.Result).Trim());
            Assert.Equal(AccessStatus.Failure, new ResourceFileLoader(assembly, "SyveRio.Tests.None.json").Load().Status);
        }

        [Fact]
        public async Task EncryptDefault_IsReadBackByDecryptDefault_OnlyWithThePrivateKey()
        {
            string privateXml, publicXml;
            // One 2048-bit key pair is exported twice as XML, once with and once without the
            // private parameters.
            using (var rsa = RSA.Create(2048))
            {
                privateXml = rsa.ToXmlString(true);
                publicXml = rsa.ToXmlString(false);
            }
            var data = Encoding.UTF8.GetBytes("<Sequence>OD 15.2</Sequence>");

            var encrypted = await EncryptDefault.Create(publicXml, 256, 128).EncryptAsync(data);
            Assert.Equal(AccessStatus.Success, encrypted.Status);
            Assert.NotEqual(data, encrypted.Result.Skip(8 + 512).ToArray());

            var decrypted = await DecryptDefault.Create(privateXml).DecryptAsync(encrypted.Result);
            Assert.Equal(data, decrypted.Result);

            string otherKey;
            using (var other = RSA.Create(2048)) otherKey = other.ToXmlString(true);
            // A key from another pair cannot decrypt the data. This is reported as a Failure
            // status, not thrown.
            Assert.Equal(AccessStatus.Failure, (await DecryptDefault.Create(otherKey).DecryptAsync(encrypted.Result)).Status);
        }

        [Fact]
        public async Task StateContext_EntersAndLeavesStates_AndRaisesTheirEventsOnce()
        {
            var context = new StateContext();
            State connected = new State("Connected"), paired = new State("Paired"), busy = new State("Busy");
            var changes = 0;
            State sender = null;
            connected.OnStatusChanged += (s, e) => { changes++; sender = s; };

            // Entering the same state again does not raise its event a second time, so the count
            // stays at 1 after the duplicate Enter.
            await context.EnterAsync(connected);
            context.Enter(connected);
            context.Enter(paired);
            Assert.Equal(1, changes);
            Assert.Same(connected, sender);
            Assert.Equal(StateStatus.Entered, connected.CurStatus);
            Assert.True(context.HasAll(new[] { connected, paired }));
            Assert.False(context.HasAll(new[] { connected, busy }));
            // HasAnyAsync is true if at least one of its states is entered, here paired.
            Assert.True(await context.HasAnyAsync(busy, paired));

            // Leaving connected raises its event once more, and paired, the excepted state, stays
            // entered.
            await context.LeaveAllExceptForAsync(paired);
            Assert.Equal(2, changes);
            Assert.Equal(StateStatus.NotEntered, connected.CurStatus);
            Assert.True(context.Has(paired));
            // Leaving a state that is not entered raises nothing.
            context.Leave(connected);
            Assert.Equal(2, changes);
        }

        [Fact]
        public async Task Conditions_CombineAndOr_AndSignalCoordinatorFollowsTheStates()
        {
            var context = new StateContext();
            State a = new State("A"), b = new State("B"), c = new State("C");

            // The groups nest as a or (b or c). Splitting on "Has(A)" and subtracting 1 counts how
            // often it occurs in the text, which must be once.
            var or = StaticConditionMethods.HasC(a).OrC(StaticConditionMethods.HasC(b).OrC(StaticConditionMethods.HasC(c)));
            Assert.Equal(1, or.PrettyText.Split("Has(A)").Length - 1);
            // None of the states has been entered yet, so the or is not satisfied.
            Assert.False(await or.IsSatisfiedAsync());
            context.Enter(c);
            Assert.True(await or.IsSatisfiedAsync());

            // A group of the other kind becomes one child of the new group, on either side.
            Assert.False(await StaticConditionMethods.HasC(a).OrC(StaticConditionMethods.HasC(b)).AndC(StaticConditionMethods.HasC(c)).IsSatisfiedAsync());
            Assert.False(await StaticConditionMethods.HasC(b).AndC(StaticConditionMethods.HasC(a).OrC(StaticConditionMethods.HasC(c))).IsSatisfiedAsync());
            // (a and b) or c is satisfied through c.
            Assert.True(await StaticConditionMethods.HasC(a).AndC(StaticConditionMethods.HasC(b)).OrC(StaticConditionMethods.HasC(c)).IsSatisfiedAsync());
            Assert.True(await StaticConditionMethods.HasC(c).OrC(StaticConditionMethods.HasC(a).AndC(StaticConditionMethods.HasC(b))).IsSatisfiedAsync());

            var and = StaticConditionMethods.HasC(a).AndC(StaticConditionMethods.HasC(b));
            // c is entered in the attached context, so HasAll(c) holds and its NotC is false.
            Assert.False(await StaticConditionMethods.NotC(StaticConditionMethods.HasAllC(c)).WithStateTrackerIfNotSet(context).IsSatisfiedAsync());

            // The coordinator follows a and b. Disposing it at the end of the using block releases
            // it.
            using (var signal = new SignalCoordinator(and) { Name = "ready" })
            {
                var raised = new TaskCompletionSource<bool>();
                signal.OnReadinessChanged += (s, e) => raised.TrySetResult(e.Args);
                context.Enter(a);
                // With only a entered, the and is still unmet.
                Assert.False(signal.Signaled);
                context.Enter(b);
                // Entering b raises the event with true. The 5-second wait fails the test instead
                // of hanging it.
                Assert.True(await raised.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                // Re-evaluating after invalidation keeps the signal, because both states are still
                // entered.
                await signal.InvalidateAsync();
                Assert.True(signal.Signaled);
            }
        }

        [Fact]
        public async Task TimeoutsAndChains_ReportTheirOutcome()
        {
            // This task never completes, so only the timeout or cancellation can end the waits.
            var never = new TaskCompletionSource<int>().Task;
            // Without a token, the result exposes TimedOut. With a token, as on the next line, it
            // is an AccessResult with a status.
            Assert.True((await never.WithTimeout(20)).TimedOut);
            Assert.Equal(AccessStatus.Timeout, (await never.WithTimeout(20, CancellationToken.None)).Status);
            Assert.Equal(AccessStatus.Success, (await Task.FromResult(3).WithTimeout(5000, CancellationToken.None)).Status);
            // A faulted task becomes a Failure status, for both the generic and the non-generic
            // overloads.
            Assert.Equal(AccessStatus.Failure, (await Task.FromException<int>(new IOException()).WithTimeout(5000, CancellationToken.None)).Status);
            Assert.Equal(AccessStatus.Failure, (await Task.FromException(new IOException()).WithTimeout(5000, CancellationToken.None)).Status);
            using (var cancel = new CancellationTokenSource())
            {
                var waiting = never.WithTimeout(60000, cancel.Token);
                var waitingPlain = ((Task)never).WithTimeout(60000, cancel.Token);
                // Cancelling before the 60-second timeout makes both waits end with Cancelled.
                cancel.Cancel();
                Assert.Equal(AccessStatus.Cancelled, (await waiting.WaitAsync(TimeSpan.FromSeconds(5))).Status);
                Assert.Equal(AccessStatus.Cancelled, (await waitingPlain.WaitAsync(TimeSpan.FromSeconds(5))).Status);
            }
#pragma warning disable CS0612
            // An exception thrown inside ExecuteAsync reaches the caller with its own type.
            await Assert.ThrowsAsync<IOException>(() => new CriticalSection().ExecuteAsync<int>(async () => { await Task.Yield(); throw new IOException(); }));
#pragma warning restore CS0612

            var steps = 0;
            // The second step returns Disconnected, which stops the chain, so the third step never
            // runs and steps stays 1.
            var chain = new CancellableExecutionChain<int>(CancellationToken.None)
                .Chain(ctx => { steps++; return Task.FromResult(new AccessResult(AccessStatus.Success)); })
                .Chain(ctx => Task.FromResult(new AccessResult(AccessStatus.Disconnected)))
                .Chain(ctx => { steps++; return Task.FromResult(new AccessResult(AccessStatus.Success)); });
            Assert.Equal(AccessStatus.Disconnected, (await chain.ExecuteAsync()).Status);
            Assert.Equal(1, steps);

            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // A token cancelled before ExecuteAsync makes the chain report Cancelled.
            var stopped = new CancellableExecutionChain<int>(cancelled.Token).Chain(ctx => Task.FromResult(new AccessResult(AccessStatus.Success)));
            Assert.Equal(AccessStatus.Cancelled, (await stopped.ExecuteAsync()).Status);

            var cleanups = 0;
            // The loop runs for i = 0, 1, 2 and stops at 3. Finally runs once, after all the
            // iterations.
            var loop = new CancellableExecutionChain(CancellationToken.None)
                .ChainFor(0, i => i < 3, i => i + 1, i => Task.FromResult(new AccessResult(AccessStatus.Success)))
                .Finally(() => { cleanups++; return Task.FromResult(new AccessResult(AccessStatus.Success)); });
            Assert.Equal(AccessStatus.Success, (await loop.ExecuteAsync()).Status);
            Assert.Equal(1, cleanups);
        }

        [Fact]
        public async Task Throttle_PassesAnActionsErrorToItsCaller_AndRunsTheNextAction()
        {
            var throttle = new Throttle();
            // The action's exception comes back through the task that ScheduleAsync returns.
            await Assert.ThrowsAsync<InvalidOperationException>(() => throttle.ScheduleAsync(new Action(() => throw new InvalidOperationException())).WaitAsync(TimeSpan.FromSeconds(5)));
            var ran = false;
            // A failed action does not block the next one scheduled.
            await throttle.ScheduleAsync(new Action(() => ran = true)).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(ran);
            await throttle.Cleanup();
        }
    }
}
