/*
 * Declares what a mailbox module offers: walking a server tree from a root, downloading and
 * uploading files, emptying, deleting or zipping the whole mailbox, and testing a connection or a
 * path. Observable state is reported through INotifyPropertyChanged. The need to authenticate and
 * finished transfers are signalled through events rather than return values, so callers subscribe
 * to these events before starting work. Authentication is completed separately through
 * FinishAuthentication, which takes the request id, an authorization code and a canceled flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using De.Lantavo.Common;
using De.Lantavo.Common.FileSystem;

namespace De.MidaNor
{
    public interface ILantavoServerMailboxModule : INotifyPropertyChanged
    {
        MidaNorInfo MailboxInfo { get; }
        LantavoDeviceType DeviceType { get; }
        bool Initialized { get; }
        bool UseSecureFileShredding { get; set; }

        event EventHandler<LantavoAuthenticationNeededEventArgs> AuthenticationNeeded;
        event EventHandler<LantavoDownloadFinishedEventArgs> DownloadFinished;
        event EventHandler<LantavoUploadFinishedEventArgs> UploadFinished;

        /// <summary>
        /// The outcome comes back as a bool plus two strings packed in a tuple, not as an
        /// exception.
        /// </summary>
        Tuple<bool, string, string> FinishAuthentication(Guid requestId, string authorizationCode, bool canceled);

        MidaNorObject GetRoot(Guid customId);
        /// <summary>
        /// Tuple results carry the value, a Uri and a MidaNorException, so failures are returned
        /// rather than thrown.
        /// </summary>
        Tuple<MidaNorObject, Uri, MidaNorException> GetParent(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId);
        Tuple<IEnumerable<MidaNorObject>, Uri, MidaNorException> GetChildren(ILantavoFileInfoBasic sourceFileInfoBasic, Guid customId);

        string GetServerFullPath(ILantavoFileInfoBasic sourceFileInfoBasic);

        /// <summary>
        /// Returns void, so any result of the transfer can reach the caller only through the
        /// callback or an event.
        /// </summary>
        void DownloadFile(MidaNorRequest mailboxRequest, Guid? interactionId, Action<bool> callbackProcessTransferNeeded);
        /// <summary>
        /// Returns a MidaNorUploadHelper holding the temporary and final paths, file name and
        /// mailbox id for an upload. doIncrementFileName is passed through to the implementation.
        /// </summary>
        MidaNorUploadHelper PrepareFileUpload(string fileDestinationFolder, string fileName, string outputFileTypeExtension, bool doIncrementFileName);
        void UploadFile(MidaNorRequest mailboxRequest);

        void Initialize();
        void EmptyMailbox();
        void DeleteMailbox();
        bool ZipMailbox(string destinationArchiveName);

        Tuple<bool, Uri, MidaNorException> TestConnection(MidaNorRequest mailboxRequest);
        /// <summary>
        /// Extends TestConnection's bool, Uri and exception with a leading string, two trailing
        /// strings and an int.
        /// </summary>
        Tuple<bool, string, Uri, MidaNorException, string, string, int> TestPath(MidaNorRequest mailboxRequest);
    }
}
