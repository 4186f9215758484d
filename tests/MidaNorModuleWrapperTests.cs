/*
 * MidaNorModuleWrapperTests drives the wrapper against FakeMailboxModule. xUnit builds a new
 * instance for each test, so the module, request, recorded updates and wrapper are never shared
 * between tests. CreateWrapper connects Authenticate as the sign-in callback and appends each
 * mailbox update the wrapper reports to updates. Authenticate stands in for the sign-in page: it
 * records its arguments and, when authorizationCode is set, answers FinishAuthentication 200 ms
 * later from another thread. Finished waits at most 5 s for a task, so a wrapper that never
 * answers fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using De.Lantavo.Common;
using Xunit;

namespace De.MidaNor.Tests
{
    public class MidaNorModuleWrapperTests : IDisposable
    {
        private readonly FakeMailboxModule module = new FakeMailboxModule();
        private readonly MidaNorRequest request = new MidaNorRequest { RequestId = Guid.NewGuid() };
        private readonly Guid clientId = Guid.NewGuid();
        private readonly List<Tuple<MidaNorInfo, bool>> updates = new List<Tuple<MidaNorInfo, bool>>();
        private Tuple<Guid, MidaNorRequest, Uri> authentication;
        private string authorizationCode;
        private MidaNorModuleWrapper wrapper;

        /// <summary>
        /// xUnit calls this after each test. Tests that replace wrapper dispose the old one
        /// themselves. DisposedWrapperRefusesCalls disposes before this runs, so a second Dispose
        /// must not throw.
        /// </summary>
        public void Dispose()
        {
            wrapper.Dispose();
        }

        [Fact]
        public void BrowseReturnsTheModulesObjectsInQueueOrder()
        {
            CreateWrapper(5000);

            var children = wrapper.GetChildren(null, clientId, request);
            var parent = wrapper.GetParent(null, clientId, request);
            var root = wrapper.GetRoot(clientId);

            // Assert.Same checks that the wrapper passes the module's own objects through rather
            // than copies.
            Assert.Same(module.Objects, Finished(children).Item1);
            Assert.Same(module.Objects[1], Finished(parent).Item1);
            Assert.Same(module.Objects[0], Finished(root));
            Assert.Equal(new[] { "GetChildren", "GetParent", "GetRoot" }, module.Calls);
        }

        [Fact]
        public void SignInOnDemandSavesSecretAndTokenAndRetries()
        {
            var address = new Uri("https://login.example.org/authorize");
            module.SignInAddress = address;
            authorizationCode = FakeMailboxModule.GoodCode;
            CreateWrapper(5000);

            var children = wrapper.GetChildren(null, clientId, request);
            var root = wrapper.GetRoot(clientId);

            Assert.Same(module.Objects[0], Finished(root));
            // The callback gets the caller's client id and request together with the module's
            // address.
            Assert.Equal(Tuple.Create(clientId, request, address), authentication);
            // The module's secret and token become UserName and Password, reported with ignoreId
            // true.
            Assert.Equal("secret", updates[0].Item1.UserName);
            Assert.Equal("token", updates[0].Item1.Password);
            Assert.True(updates[0].Item2);
            // The wrapper's GetChildren result has two values, objects and exception, without the
            // module's Uri.
            Assert.Equal(Tuple.Create((IEnumerable<MidaNorObject>)module.Objects, (MidaNorException)null), Finished(children));
            // GetChildren is logged twice: once when it asked for sign-in and once for the retry.
            Assert.Equal(new[] { "GetChildren", "GetChildren", "GetRoot" }, module.Calls);
        }

        [Fact]
        public void SignInThatDoesNotFinishGivesNoObject()
        {
            module.SignInAddress = new Uri("https://login.example.org/authorize");
            CreateWrapper(200);

            var cancelled = Finished(wrapper.GetParent(null, clientId, request));

            Assert.Null(cancelled.Item1);
            Assert.Equal(MidaNorExceptionType.AuthenticationCancelled, cancelled.Item2.ExceptionType);
            // TestPath's result has its exception in third place, hence Item3.
            Assert.Equal(MidaNorExceptionType.AuthenticationCancelled, Finished(wrapper.TestPath(clientId, request)).Item3.ExceptionType);
            Assert.Empty(updates);

            // The first wrapper is disposed here because the class Dispose only reaches the last
            // one.
            wrapper.Dispose();
            updates.Clear();
            // "refused" is not GoodCode, so the fake returns false with null secret and token and
            // keeps asking for sign-in.
            authorizationCode = "refused";
            CreateWrapper(5000);

            var refused = Finished(wrapper.GetChildren(null, clientId, request));

            // The null secret and token are expected to be reported as empty strings, exactly
            // once.
            Assert.Equal(string.Empty, updates[0].Item1.UserName);
            Assert.Equal(string.Empty, updates[0].Item1.Password);
            Assert.Null(refused.Item1);
            // The refused sign-in surfaces as the module's own SignInException, compared by
            // reference.
            Assert.Same(module.SignInException, refused.Item2);
            Assert.Single(updates);
        }

        [Fact]
        public async Task ConnectionAndPathPassTheModulesAnswersOn()
        {
            CreateWrapper(5000);

            // No sign-in is pending, so the module reports a working connection.
            Assert.True(Finished(wrapper.TestConnection(clientId, request)).Item1);
            // The module answers with seven values; the expected tuple has six, because the
            // wrapper drops the Uri.
            Assert.Equal(Tuple.Create(true, "/inbox", (MidaNorException)null, "Inbox", "folder", 3), Finished(wrapper.TestPath(clientId, request)));
            // A null request is expected to come back as a task faulted with
            // ArgumentNullException, not as a synchronous throw.
            await Assert.ThrowsAsync<ArgumentNullException>(() => wrapper.TestConnection(clientId, null));

            wrapper.Dispose();
            module.SignInAddress = new Uri("https://login.example.org/authorize");
            // A sign-in that finishes before the callback returns must still wake the request.
            wrapper = new MidaNorModuleWrapper(module, (id, signInRequest, address) => wrapper.FinishAuthentication(signInRequest.RequestId, FakeMailboxModule.GoodCode, false), (info, ignoreId) => { }, 1000);
            Assert.True(Finished(wrapper.TestConnection(clientId, request)).Item1);
        }

        [Fact]
        public void TransfersEndInTheWrappersOwnEvents()
        {
            CreateWrapper(5000);
            // TaskCompletionSource lets the test wait for events raised on any thread. SetResult
            // throws on a second call, so each event may fire only once.
            var uploaded = new TaskCompletionSource<LantavoUploadFinishedEventArgs>();
            var downloaded = new TaskCompletionSource<LantavoDownloadFinishedEventArgs>();
            wrapper.UploadFinished += (sender, e) => uploaded.SetResult(e);
            wrapper.DownloadFinished += (sender, e) => downloaded.SetResult(e);

            // The wrapper returns the module's own upload helper.
            Assert.Same(module.UploadHelper, Finished(wrapper.PrepareFileUpload("/inbox", "note", ".txt", true)));
            wrapper.UploadFile(request);
            // A null interaction id and a null callback are accepted; the fake ignores the
            // callback.
            wrapper.DownloadFile(request, null, null);

            Assert.Same(request, Finished(uploaded.Task).Request);
            Assert.True(Finished(uploaded.Task).Successful);
            Assert.Same(request, Finished(downloaded.Task).Request);
            Assert.True(Finished(downloaded.Task).Successful);
        }

        [Fact]
        public void UnsuccessfulTransferClearsTheAuthenticatedStatus()
        {
            // The mailbox starts out authenticated, and TransferSuccessful makes the module report
            // a failed download.
            module.MailboxInfo.Status = MidaNorStatus.IsAuthenticated;
            module.TransferSuccessful = false;
            CreateWrapper(5000);
            var downloaded = new TaskCompletionSource<LantavoDownloadFinishedEventArgs>();
            wrapper.DownloadFinished += (sender, e) => downloaded.SetResult(e);

            wrapper.DownloadFile(request, null, null);

            Assert.False(Finished(downloaded.Task).Successful);
            // The failure is expected to be reported as the same info with IsAuthenticated removed
            // (None) and ignoreId false.
            Assert.Equal(MidaNorStatus.None, updates[0].Item1.Status);
            Assert.False(updates[0].Item2);
        }

        [Fact]
        public void MaintenanceReachesTheModule()
        {
            CreateWrapper(5000);

            // The returned tasks are not awaited. The order in Calls holds only because the module
            // runs queued work in order and Finished waits for the ZipMailbox queued after them.
            wrapper.EmptyMailboxAsync();
            wrapper.DeleteMailboxAsync();
            Assert.True(Finished(wrapper.ZipMailbox("inbox.zip")));
            Assert.Equal(new[] { "EmptyMailbox", "DeleteMailbox", "ZipMailbox inbox.zip" }, module.Calls);
        }

        [Fact]
        public void MailboxInfoAndSettingsReachTheModule()
        {
            CreateWrapper(5000);
            var changed = new List<string>();
            wrapper.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // With ignoreId true, the module keeps Id 7 and takes DisplayName "Archive" and type
            // 5, as the asserts below check.
            wrapper.UpdateMailboxInfo(new MidaNorInfo { Id = 99, DisplayName = "Archive", MailboxTypeId = 5 }, true);
            wrapper.SetUseSecureFileShredding(true);
            wrapper.Initialize();
            // Setting IsBusy to true twice and then to false gives two notifications, so repeating
            // the current value raises nothing.
            wrapper.IsBusy = true;
            wrapper.IsBusy = true;
            wrapper.IsBusy = false;

            Assert.Equal(7, module.MailboxInfo.Id);
            Assert.Equal("Archive", module.MailboxInfo.DisplayName);
            Assert.Equal(5, wrapper.GetMailboxTypeId());
            Assert.True(module.UseSecureFileShredding);
            Assert.True(module.Initialized);
            Assert.Equal(new[] { MidaNorModuleWrapper.IsBusyPropertyName, MidaNorModuleWrapper.IsBusyPropertyName }, changed);
        }

        [Fact]
        public void DisposedWrapperRefusesCalls()
        {
            CreateWrapper(5000);

            wrapper.Dispose();

            // After Dispose even a synchronous call such as Initialize throws
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => wrapper.Initialize());
        }

        [Fact]
        public void ModuleThatThrowsGivesErrorsInsteadOfObjects()
        {
            // Every call the fake routes through Answer now throws after logging itself.
            module.Failure = new InvalidOperationException("Mailbox is gone.");
            CreateWrapper(5000);

            var children = Finished(wrapper.GetChildren(null, clientId, request));
            // Kept as a task and checked later, to see that a failing GetRoot still completes,
            // with null.
            var root = wrapper.GetRoot(clientId);
            var path = Finished(wrapper.TestPath(clientId, request));
            var helper = wrapper.PrepareFileUpload("/inbox", "note", ".txt", true);
            // DeleteMailboxAsync is expected to fault, so Wait throws an AggregateException around
            // the module's exception.
            var deleted = wrapper.DeleteMailboxAsync();

            Assert.Null(children.Item1);
            Assert.Equal(MidaNorExceptionType.Error, children.Item2.ExceptionType);
            // A module exception becomes a MidaNorException of type Error that keeps the module's
            // message and the mailbox id 7.
            Assert.Equal("Mailbox is gone.", children.Item2.Message);
            Assert.Equal(7, children.Item2.MailboxId);
            Assert.Null(Finished(root));
            // The same failure in TestPath is reported as InputError instead.
            Assert.Equal(MidaNorExceptionType.InputError, path.Item3.ExceptionType);
            Assert.Null(Finished(helper));
            Assert.Throws<AggregateException>(() => deleted.Wait(5000));
            // Once Failure is cleared, ZipMailbox succeeds, so the earlier failures left the
            // wrapper's queue working.
            module.Failure = null;
            Assert.True(Finished(wrapper.ZipMailbox("inbox.zip")));
        }

        /// <summary>
        /// The number is passed as the wrapper's sign-in wait: 200 to let an unanswered sign-in end
        /// as cancelled, 5000 to leave room for Authenticate's 200 ms answer.
        /// </summary>
        private void CreateWrapper(int mailboxAuthenticationTimer)
        {
            // Each reported update is kept in order with its ignoreId flag for the asserts.
            wrapper = new MidaNorModuleWrapper(module, Authenticate, (info, ignoreId) => updates.Add(Tuple.Create(info, ignoreId)), mailboxAuthenticationTimer);
        }

        /// <summary>
        /// Plays the sign-in page: it answers FinishAuthentication from another thread while the
        /// wrapper waits, or not at all when no code is set.
        /// </summary>
        private void Authenticate(Guid authenticationClientId, MidaNorRequest authenticationRequest, Uri address)
        {
            // Only the latest call's arguments are kept.
            authentication = Tuple.Create(authenticationClientId, authenticationRequest, address);
            if (authorizationCode != null)
            {
                // Copies the wrapper that is asking, so the answer reaches that wrapper even after
                // the test replaces the field with a new one.
                var answering = wrapper;
                Task.Run(async () =>
                {
                    // The delay lets the wrapper start waiting before the answer arrives, on a
                    // thread other than the caller's.
                    await Task.Delay(200);
                    answering.FinishAuthentication(authenticationRequest.RequestId, authorizationCode, false);
                });
            }
        }

        private static T Finished<T>(Task<T> task)
        {
            // Wait returns false after 5 s, which fails the assert instead of hanging. A faulted
            // task makes Wait throw AggregateException.
            Assert.True(task.Wait(5000));
            return task.Result;
        }
    }
}
