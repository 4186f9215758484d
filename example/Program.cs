/*
 * Main runs the library once, as a host application would, against a small in-memory mailbox. It
 * builds the wrapper with two callbacks. The sign-in callback prints the address and answers
 * FinishAuthentication from a background task 200 ms later. The update callback prints the mailbox
 * info the wrapper reports and hands it straight back through UpdateMailboxInfo. Main then lists
 * children, which first needs that sign-in, and uploads, waiting for the wrapper's UploadFinished.
 * It reads a canned OAuth2 token reply, checks its expiry and disposes the wrapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using De.Lantavo.Common;
using De.Lantavo.Common.FileSystem;
using De.MidaNor.OAuth2;

namespace De.MidaNor.Example
{
    /// <summary>
    /// Uses the library as its caller would: hands a module to the wrapper, answers its sign-in
    /// and saves what it reports.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            // Declared as null first because the lambdas below use wrapper, and C# rejects
            // capturing a local in its own initializer while it is still unassigned; the callbacks
            // only read it after the constructor has returned.
            MidaNorModuleWrapper wrapper = null;
            // The trailing 5000 is the sign-in wait. The tests pass 200 to see a sign-in that
            // never answers end as AuthenticationCancelled, and 5000 to leave room for an answer
            // that comes 200 ms late, as here.
            wrapper = new MidaNorModuleWrapper(
                new InMemoryMailboxModule(),
                (clientId, request, address) =>
                {
                    Console.WriteLine("Sign in at {0}", address);
                    // A sign-in page answers later, from another thread, while the wrapper waits.
                    Task.Run(() =>
                    {
                        Thread.Sleep(200);
                        // Any non-empty code that is not cancelled signs the module in, so "code"
                        // makes it return true, "secret" and "token-for-code". The tests expect
                        // the wrapper to report the last two as UserName and Password through the
                        // update callback.
                        wrapper.FinishAuthentication(request.RequestId, "code", false);
                    });
                },
                (mailboxInfo, ignoreId) =>
                {
                    // Prints the password in clear only because this is a demo of what the wrapper
                    // reports.
                    Console.WriteLine("Saved user name '{0}', password '{1}', status {2}", mailboxInfo.UserName, mailboxInfo.Password, mailboxInfo.Status);
                    // Passing the info back makes the module's MailboxInfo take the new values.
                    // With ignoreId true, the tests show the module keeps its own Id.
                    wrapper.UpdateMailboxInfo(mailboxInfo, ignoreId);
                },
                5000);

            // Blocks on Result. The module has not signed in yet, so its first GetChildren answers
            // with a sign-in address instead of objects. The tests show that the wrapper then
            // calls the sign-in callback, waits for FinishAuthentication and asks again, which
            // here gives the three objects.
            var children = wrapper.GetChildren(null, Guid.NewGuid(), new MidaNorRequest { RequestId = Guid.NewGuid() }).Result;
            Console.WriteLine("GetChildren returned {0} objects", children.Item1.Count());

            var uploadRequest = new MidaNorRequest { RequestId = Guid.NewGuid() };
            // The wrapper's UploadFinished may come from another thread, so Main waits on this
            // event rather than assuming it has already fired when UploadFile returns.
            var uploaded = new ManualResetEventSlim();
            // Subscribed before UploadFile is called, so an event raised at once is not missed.
            wrapper.UploadFinished += (sender, e) =>
            {
                // Compares references: MidaNorRequest does not override equality, so True means
                // the wrapper handed back the very request object it was given.
                Console.WriteLine("UploadFinished for the same request: {0}, successful: {1}", e.Request == uploadRequest, e.Successful);
                uploaded.Set();
            };
            wrapper.UploadFile(uploadRequest);
            // Waits at most 5 s. A lost event only lets Main carry on; it does not hang it.
            uploaded.Wait(5000);

            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"access_token\":\"abc\",\"expires_in\":3600,\"token_type\":\"Bearer\"}")
            };
            // TryDeserializeResponse maps the snake_case JSON fields onto TokenResponse, as
            // OAuth2Tests checks field by field.
            var token = HttpClientHelpers.TryDeserializeResponse<TokenResponse>(response);
            // The reply carries no issue time, so it is stamped here; IsExpired measures from
            // Issued.
            token.Issued = DateTime.UtcNow;
            // Issued now with expires_in 3600, the token is only treated as expired from 3540 s
            // on, 60 s early, so this prints False.
            Console.WriteLine("Token {0} expired: {1}", token.AccessToken, token.IsExpired(DateTime.UtcNow));

            // After Dispose the wrapper refuses further calls with ObjectDisposedException, as
            // DisposedWrapperRefusesCalls shows.
            wrapper.Dispose();
            return 0;
        }
    }

    /// <summary>
    /// A mailbox of three objects that asks for sign-in until FinishAuthentication gets a code.
    /// </summary>
    internal sealed class InMemoryMailboxModule : ILantavoServerMailboxModule
    {
        /// <summary>
        /// The same array is returned on every signed-in GetChildren call.
        /// </summary>
        private readonly MidaNorObject[] _folder = { new MidaNorObject(), new MidaNorObject(), new MidaNorObject() };
        /// <summary>
        /// Set and cleared only by FinishAuthentication. GetChildren and UploadFile read it,
        /// possibly on a thread other than the one that wrote it.
        /// </summary>
        private bool _signedIn;

        public MidaNorInfo MailboxInfo { get; } = new MidaNorInfo { Id = 1, DisplayName = "Inbox" };
        /// <summary>
        /// LantavoDeviceType has no named members, so this is its zero value.
        /// </summary>
        public LantavoDeviceType DeviceType { get { return default(LantavoDeviceType); } }
        public bool Initialized { get { return true; } }
        public bool UseSecureFileShredding { get; set; }

        /// <summary>
        /// Accessors that drop every handler, so a subscriber to this event is never called;
        /// DownloadFinished and PropertyChanged below work the same way.
        /// </summary>
        public event EventHandler<LantavoAuthenticationNeededEventArgs> AuthenticationNeeded { add { } remove { } }
        public event EventHandler<LantavoDownloadFinishedEventArgs> DownloadFinished { add { } remove { } }
        public event EventHandler<LantavoUploadFinishedEventArgs> UploadFinished;
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public Tuple<bool, string, string> FinishAuthentication(Guid requestId, string authorizationCode, bool canceled)
        {
            // A cancelled or empty answer signs the module out again, even after an earlier
            // sign-in succeeded.
            _signedIn = !canceled && !string.IsNullOrEmpty(authorizationCode);
            // Returns "secret" and "token-for-" plus the code even when sign-in failed.
            // FakeMailboxModule returns nulls in that case.
            return Tuple.Create(_signedIn, "secret", "token-for-" + authorizationCode);
        }

        public Tuple<IEnumerable<MidaNorObject>, Uri, MidaNorException> GetChildren(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId)
        {
            if (!_signedIn)
            {
                // Not signed in: no objects and no exception, only the address, which the wrapper
                // takes as the cue to start sign-in.
                return Tuple.Create((IEnumerable<MidaNorObject>)null, new Uri("https://login.example.org/authorize"), (MidaNorException)null);
            }

            // Signed in: the objects with no address, so no further sign-in is asked for.
            return Tuple.Create((IEnumerable<MidaNorObject>)_folder, (Uri)null, (MidaNorException)null);
        }

        public void UploadFile(MidaNorRequest mailboxRequest)
        {
            // Raised synchronously, before UploadFile returns, with Successful equal to the
            // current sign-in state; after Main's sign-in that is true.
            UploadFinished(this, new LantavoUploadFinishedEventArgs(mailboxRequest, _signedIn));
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Everything from here on throws NotSupportedException. Main never calls these members, so
        /// only the ones above are exercised.
        /// </summary>
        public MidaNorObject GetRoot(Guid customId) => throw new NotSupportedException();
        public Tuple<MidaNorObject, Uri, MidaNorException> GetParent(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId) => throw new NotSupportedException();
        public string GetServerFullPath(ILantavoFileInfoBasic sourceFileInfoBasic) => throw new NotSupportedException();
        public void DownloadFile(MidaNorRequest mailboxRequest, Guid? interactionId, Action<bool> callbackProcessTransferNeeded) => throw new NotSupportedException();
        public MidaNorUploadHelper PrepareFileUpload(string fileDestinationFolder, string fileName, string outputFileTypeExtension, bool doIncrementFileName) => throw new NotSupportedException();
        public void EmptyMailbox() => throw new NotSupportedException();
        public void DeleteMailbox() => throw new NotSupportedException();
        public bool ZipMailbox(string destinationArchiveName) => throw new NotSupportedException();
        public Tuple<bool, Uri, MidaNorException> TestConnection(MidaNorRequest mailboxRequest) => throw new NotSupportedException();
        public Tuple<bool, string, Uri, MidaNorException, string, string, int> TestPath(MidaNorRequest mailboxRequest) => throw new NotSupportedException();
    }
}
