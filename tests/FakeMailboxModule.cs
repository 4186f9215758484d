/*
 * FakeMailboxModule is a scriptable mailbox module for the wrapper tests. Most of its members go
 * through Answer, which logs the call name and then throws Failure if a test has set one. Calls
 * therefore shows the order in which the wrapper reached the module, including calls that then
 * failed. SignInAddress is the shared sign-in switch: while it is set, GetParent and GetChildren
 * return it with SignInException, TestConnection reports false and TestPath returns it with no
 * exception. FinishAuthentication with GoodCode clears it, so the wrapper's retry succeeds.
 * TransferSuccessful sets the flag of the transfer events, which are raised synchronously.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using De.Lantavo.Common;
using De.Lantavo.Common.FileSystem;

namespace De.MidaNor.Tests
{
    /// <summary>
    /// An in-memory mailbox module, as the wrapper's caller would hand one in. It records every
    /// call, throws Failure when that is set, and asks for sign-in at SignInAddress until
    /// FinishAuthentication gets GoodCode.
    /// </summary>
    internal sealed class FakeMailboxModule : ILantavoServerMailboxModule
    {
        /// <summary>
        /// The only authorization code that signs in. Any other value, null included, is refused.
        /// </summary>
        public const string GoodCode = "good";

        /// <summary>
        /// Filled in call order, each entry added before Failure is checked. A call that throws is
        /// still listed.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly MidaNorObject[] Objects = { new MidaNorObject(), new MidaNorObject() };
        public readonly MidaNorUploadHelper UploadHelper = new MidaNorUploadHelper(false, null, "note.txt", "/inbox/note.txt", 7);
        /// <summary>
        /// The same instance every time, so a test can check by reference that the wrapper passed
        /// the module's exception through. Its mailbox id 7 matches MailboxInfo.Id.
        /// </summary>
        public readonly MidaNorException SignInException = new MidaNorException(MidaNorExceptionType.Error, "Sign-in needed.", 7);
        /// <summary>
        /// When set, every call routed through Answer throws it. Initialize and
        /// FinishAuthentication are not routed through Answer.
        /// </summary>
        public Exception Failure;
        /// <summary>
        /// Null means signed in. Tests set it before building the wrapper to make the first browse
        /// need sign-in.
        /// </summary>
        public Uri SignInAddress;
        public bool TransferSuccessful = true;

        /// <summary>
        /// The property is get-only, but the object stays mutable. The wrapper's UpdateMailboxInfo
        /// and the tests change its properties in place.
        /// </summary>
        public MidaNorInfo MailboxInfo { get; } = new MidaNorInfo { Id = 7, DisplayName = "Inbox", MailboxTypeId = 2 };
        public LantavoDeviceType DeviceType { get { return default(LantavoDeviceType); } }
        /// <summary>
        /// Stays false until Initialize runs, which is how a test sees that Initialize reached the
        /// module.
        /// </summary>
        public bool Initialized { get; private set; }
        public bool UseSecureFileShredding { get; set; }

        public event EventHandler<LantavoAuthenticationNeededEventArgs> AuthenticationNeeded { add { } remove { } }
        public event EventHandler<LantavoDownloadFinishedEventArgs> DownloadFinished;
        public event EventHandler<LantavoUploadFinishedEventArgs> UploadFinished;
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public Tuple<bool, string, string> FinishAuthentication(Guid requestId, string authorizationCode, bool canceled)
        {
            // A refused or cancelled answer keeps SignInAddress, so later calls still ask for
            // sign-in, and gives null secret and token. The wrapper tests expect those to be saved
            // as empty strings.
            if (canceled || authorizationCode != GoodCode)
            {
                return Tuple.Create(false, (string)null, (string)null);
            }

            // Clearing the address is what makes the wrapper's next attempt succeed.
            SignInAddress = null;
            return Tuple.Create(true, "secret", "token");
        }

        public MidaNorObject GetRoot(Guid customId)
        {
            // GetRoot ignores SignInAddress, so it never needs sign-in. A queued GetRoot succeeds
            // even while a sign-in is pending.
            return Answer("GetRoot", Objects[0]);
        }

        public Tuple<MidaNorObject, Uri, MidaNorException> GetParent(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId)
        {
            // Objects[1] is returned even when sign-in is needed. The exception is present exactly
            // when the address is.
            return Answer("GetParent", Tuple.Create(Objects[1], SignInAddress, SignInAddress == null ? null : SignInException));
        }

        public Tuple<IEnumerable<MidaNorObject>, Uri, MidaNorException> GetChildren(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId)
        {
            // Returns the Objects array itself, which lets the tests use Assert.Same on what the
            // wrapper gives back.
            return Answer("GetChildren", Tuple.Create((IEnumerable<MidaNorObject>)Objects, SignInAddress, SignInAddress == null ? null : SignInException));
        }

        public string GetServerFullPath(ILantavoFileInfoBasic sourceFileInfoBasic)
        {
            return Answer("GetServerFullPath", "/inbox");
        }

        public void DownloadFile(MidaNorRequest mailboxRequest, Guid? interactionId, Action<bool> callbackProcessTransferNeeded)
        {
            Answer("DownloadFile", mailboxRequest);
            // Raised only after Answer, so a set Failure throws before any DownloadFinished. The
            // callback argument is ignored.
            DownloadFinished(this, new LantavoDownloadFinishedEventArgs(mailboxRequest, TransferSuccessful));
        }

        public MidaNorUploadHelper PrepareFileUpload(string fileDestinationFolder, string fileName, string outputFileTypeExtension, bool doIncrementFileName)
        {
            return Answer("PrepareFileUpload", UploadHelper);
        }

        public void UploadFile(MidaNorRequest mailboxRequest)
        {
            Answer("UploadFile", mailboxRequest);
            // Raised synchronously with TransferSuccessful. Like DownloadFinished, it is not
            // raised when Failure throws first.
            UploadFinished(this, new LantavoUploadFinishedEventArgs(mailboxRequest, TransferSuccessful));
        }

        public void Initialize()
        {
            // Not routed through Answer, so it is not logged and Failure does not stop it.
            Initialized = true;
        }

        public void EmptyMailbox()
        {
            // Answer is called only to log the call and throw Failure; the 0 is discarded.
            Answer("EmptyMailbox", 0);
        }

        public void DeleteMailbox()
        {
            Answer("DeleteMailbox", 0);
        }

        public bool ZipMailbox(string destinationArchiveName)
        {
            // The archive name is part of the log entry, so a test can check that the argument
            // arrived unchanged.
            return Answer("ZipMailbox " + destinationArchiveName, true);
        }

        public Tuple<bool, Uri, MidaNorException> TestConnection(MidaNorRequest mailboxRequest)
        {
            // Success is simply that no sign-in is pending; the address is passed along when one
            // is.
            return Answer("TestConnection", Tuple.Create(SignInAddress == null, SignInAddress, (MidaNorException)null));
        }

        public Tuple<bool, string, Uri, MidaNorException, string, string, int> TestPath(MidaNorRequest mailboxRequest)
        {
            // Fixed answer of seven values. ConnectionAndPathPassTheModulesAnswersOn expects the
            // wrapper to drop the Uri and return the other six.
            return Answer("TestPath", Tuple.Create(true, "/inbox", SignInAddress, (MidaNorException)null, "Inbox", "folder", 3));
        }

        /// <summary>
        /// Logs first and then throws Failure if it is set, otherwise hands back value unchanged.
        /// </summary>
        private T Answer<T>(string call, T value)
        {
            Calls.Add(call);
            if (Failure != null)
            {
                throw Failure;
            }

            return value;
        }
    }
}
