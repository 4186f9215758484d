/*
 * Wraps a mailbox module so that its queued operations run one at a time on a single background
 * consumer, and can pause while an interactive authentication finishes. Most public methods build
 * an unstarted Task, add it to a blocking queue and return it; the long-running consumer started
 * by the constructor starts each task and waits for it before taking the next. When the module
 * answers with a Uri, the task resets a shared event, hands the Uri to the authentication
 * callback, and waits up to the configured timeout for FinishAuthentication, called from another
 * thread, to set the event before retrying once. Results feed an authenticated flag and stored
 * credentials back through the update callback, and upload and download completion events are
 * relayed. Dispose cancels the consumer and releases the queue and the event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using De.Lantavo.Common;
using De.Lantavo.Common.FileSystem;

namespace De.MidaNor
{
  public class MidaNorModuleWrapper : INotifyPropertyChanged, IDisposable
  {
    #region Variables

    /// <summary>
    /// Every operation goes through this module, and its MailboxInfo is the source that
    /// SaveSecretAndToken and SaveAuthenticatedStatus copy before reporting changes.
    /// </summary>
    private ILantavoServerMailboxModule _mailboxModule;
    /// <summary>
    /// Receives the client id, the request and the Uri the module returned; the waiting task is
    /// released only by a later FinishAuthentication call or by the timeout.
    /// </summary>
    private Action<Guid, MidaNorRequest, Uri> _authenticationNeededAction;
    /// <summary>
    /// Receives a changed copy of the mailbox info; the bool is true when credentials were replaced
    /// (SaveSecretAndToken) and false for status-only changes.
    /// </summary>
    private Action<MidaNorInfo, bool> _updateMailboxCallback;
    /// <summary>
    /// Holds unstarted tasks; only the consumer starts them, so a returned task finishes only after
    /// every task queued before it has finished.
    /// </summary>
    private BlockingCollection<Task> _requestQueue;
    /// <summary>
    /// Cancelled by Dispose to end the consumer's blocking wait on the queue.
    /// </summary>
    private CancellationTokenSource _consumerCancellationToken;
    private Task _consumerTask;
    /// <summary>
    /// One event serves every authentication round; the consumer runs one queued task at a time, so
    /// at most one queued task waits on it at once.
    /// </summary>
    private ManualResetEventSlim _resetEvent;
    /// <summary>
    /// Passed to ManualResetEventSlim.Wait as milliseconds: 60000 waits up to a minute, -1 waits
    /// without limit, and 0 returns at once, so the task reports AuthenticationCancelled.
    /// </summary>
    private int _mailboxAuthenticationTimer;

    #endregion

    #region Constructor
    public MidaNorModuleWrapper(ILantavoServerMailboxModule mailboxModule, Action<Guid, MidaNorRequest, Uri> authenticationNeededAction, Action<MidaNorInfo, bool> updateMailboxCallback, int mailboxAuthenticationTimer)
    {
      // Only the module is checked; both callbacks are stored as given and invoked without a null
      // check.
      if (mailboxModule == null)
      {
        throw new ArgumentNullException("mailboxModule");
      }

      _mailboxModule = mailboxModule;
      _authenticationNeededAction = authenticationNeededAction;
      _updateMailboxCallback = updateMailboxCallback;
      _requestQueue = new BlockingCollection<Task>();
      _resetEvent = new ManualResetEventSlim();
      _mailboxAuthenticationTimer = mailboxAuthenticationTimer;
      // Subscribed before the consumer starts, so completion events from queued transfers are
      // relayed from the first request on.
      _mailboxModule.DownloadFinished += MailboxModule_DownloadFinished;
      _mailboxModule.UploadFinished += MailboxModule_UploadFinished;
      _consumerCancellationToken = new CancellationTokenSource();
      StartConsumer();
    }
    #endregion

    #region Methods

    public void Initialize()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Runs synchronously on the caller's thread, outside the queue.
      _mailboxModule.Initialize();
    }

    public void UpdateMailboxInfo(MidaNorInfo mailbox, bool ignoreId)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Copies into the module's existing info object in place rather than replacing it; ignoreId
      // is passed through unchanged.
      _mailboxModule.MailboxInfo.CopyContentFrom(mailbox, ignoreId);
    }

    public void SetUseSecureFileShredding(bool useSecureFileShredding)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      _mailboxModule.UseSecureFileShredding = useSecureFileShredding;
    }

    public Task<MidaNorObject> GetRoot(Guid clientId)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Created unstarted; the consumer calls Start when the task reaches the head of the queue.
      Task<MidaNorObject> task = new Task<MidaNorObject>(() =>
      {
        try
        {
          return _mailboxModule.GetRoot(clientId);
        }
        catch (InvalidOperationException)
        {
          // Only InvalidOperationException becomes a null result; any other exception faults the
          // returned task for the caller to observe.
          return null;
        }
      });

      _requestQueue.Add(task);

      return task;
    }

    public Task<Tuple<MidaNorObject, MidaNorException>> GetParent(ILantavoFileInfoBasic sourceFileInfoBasic, Guid clientId, MidaNorRequest request)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      Task<Tuple<MidaNorObject, MidaNorException>> task = new Task<Tuple<MidaNorObject, MidaNorException>>(() =>
      {
        Tuple<MidaNorObject, MidaNorException> resultValue = null;
        // Module result: Item1 is the parent, Item2 a Uri when authentication is needed, Item3 an
        // error.
        Tuple<MidaNorObject, Uri, MidaNorException> result = null;
        try
        {
          result = _mailboxModule.GetParent(sourceFileInfoBasic, request.RequestId);
        }
        catch (Exception exception)
        {
          LantavoTracer.TraceExceptionMessageAndType(exception, "GetParent process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
          return new Tuple<MidaNorObject, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
        }

        // A non-null Uri means the module cannot answer until the user authenticates.
        if (result.Item2 != null)
        {
          // Reset before invoking the callback, so a Set left over from an earlier round is not
          // taken as this round's finish.
          _resetEvent.Reset();
          _authenticationNeededAction(clientId, request, result.Item2);
          // Blocks the consumer thread, so no other queued task runs until FinishAuthentication
          // sets the event or the timeout passes.
          _resetEvent.Wait(_mailboxAuthenticationTimer);
          // Set means FinishAuthentication ran, successful or not; the single retry shows whether
          // the new credentials work.
          if (_resetEvent.IsSet)
          {
            try
            {
              result = _mailboxModule.GetParent(sourceFileInfoBasic, request.RequestId);
            }
            catch (Exception exception)
            {
              LantavoTracer.TraceExceptionMessageAndType(exception, "GetParent process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
              return new Tuple<MidaNorObject, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
            }
            // A second Uri ends the attempt without a third round; the object is dropped and the
            // module's error is kept.
            if (result.Item2 != null)
            {
              resultValue = new Tuple<MidaNorObject, MidaNorException>(null, result.Item3);
            }
            else
            {
              resultValue = new Tuple<MidaNorObject, MidaNorException>(result.Item1, result.Item3);
            }
          }
          else
          {
            // The timeout passed with the event unset, reported as AuthenticationCancelled with an
            // empty message.
            resultValue = new Tuple<MidaNorObject, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.AuthenticationCancelled, string.Empty, GetMailboxInfo().Id));
          }
        }
        else
        {
          resultValue = new Tuple<MidaNorObject, MidaNorException>(result.Item1, result.Item3);
        }

        // A null error marks the mailbox authenticated, any error clears the flag; the callback
        // fires only if this changes the stored status.
        SaveAuthenticatedStatus(resultValue.Item2 == null);
        return resultValue;
      });

      _requestQueue.Add(task);

      return task;
    }

    public Task<Tuple<IEnumerable<MidaNorObject>, MidaNorException>> GetChildren(ILantavoFileInfoBasic sourceFileInfoBasic, Guid clientId, MidaNorRequest request)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Same authenticate-and-retry flow as GetParent, returning the child list instead of a
      // single object.
      Task<Tuple<IEnumerable<MidaNorObject>, MidaNorException>> task = new Task<Tuple<IEnumerable<MidaNorObject>, MidaNorException>>(() =>
      {
        Tuple<IEnumerable<MidaNorObject>, MidaNorException> resultValue = null;
        Tuple<IEnumerable<MidaNorObject>, Uri, MidaNorException> result = null;
        try
        {
          result = _mailboxModule.GetChildren(sourceFileInfoBasic, request.RequestId);
        }
        catch (Exception exception)
        {
          LantavoTracer.TraceExceptionMessageAndType(exception, "GetChildren process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
          return new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
        }

        if (result.Item2 != null)
        {
          _resetEvent.Reset();
          _authenticationNeededAction(clientId, request, result.Item2);
          _resetEvent.Wait(_mailboxAuthenticationTimer);
          if (_resetEvent.IsSet)
          {
            try
            {
              result = _mailboxModule.GetChildren(sourceFileInfoBasic, request.RequestId);
            }
            catch (Exception exception)
            {
              LantavoTracer.TraceExceptionMessageAndType(exception, "GetChildren process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
              return new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
            }
            if (result.Item2 != null)
            {
              resultValue = new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(null, result.Item3);
            }
            else
            {
              resultValue = new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(result.Item1, result.Item3);
            }
          }
          else
          {
            resultValue = new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(null, new MidaNorException(MidaNorExceptionType.AuthenticationCancelled, string.Empty, GetMailboxInfo().Id));
          }
        }
        else
        {
          resultValue = new Tuple<IEnumerable<MidaNorObject>, MidaNorException>(result.Item1, result.Item3);
        }

        SaveAuthenticatedStatus(resultValue.Item2 == null);
        return resultValue;
      });

      _requestQueue.Add(task);

      return task;
    }

    /// <summary>
    /// Runs directly on the caller's thread, not through the queue: at this point the consumer is
    /// blocked in Wait, so a queued call would not run until the timeout had passed.
    /// </summary>
    public void FinishAuthentication(Guid requestId, string authorizationCode, bool canceled)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      Tuple<bool, string, string> resultValue = null;
      try
      {
        // Item1 reports success; Item2 and Item3 are stored as secret and token.
        resultValue = _mailboxModule.FinishAuthentication(requestId, authorizationCode, canceled);
      }
      catch (Exception exception)
      {
        LantavoTracer.TraceExceptionMessageAndType(exception, "FinishAuthentication process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
      }

      // A thrown exception leaves resultValue null and lands in the else branch, the same as a
      // failed or cancelled authentication.
      if (resultValue != null && resultValue.Item1)
      {
        // Credentials are reported before Set, so the update callback has run before the waiting
        // task retries.
        SaveSecretAndToken(resultValue.Item2, resultValue.Item3);
        _resetEvent.Set();
      }
      else
      {
        // Stored credentials are cleared, yet the event is still set so the waiting task retries
        // at once instead of sitting out the timeout.
        SaveSecretAndToken(string.Empty, string.Empty);
        _resetEvent.Set();
      }

    }

    public void DownloadFile(MidaNorRequest mailboxRequest, Guid? interactionId, Action<bool> callbackProcessTransferNeeded)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // No task is returned; the outcome arrives through DownloadFinished, relayed from the
      // module's own event.
      Task task = new Task(() => _mailboxModule.DownloadFile(mailboxRequest, interactionId, callbackProcessTransferNeeded));
      _requestQueue.Add(task);
    }

    public void UploadFile(MidaNorRequest mailboxRequest)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // As with DownloadFile, completion is reported only through UploadFinished.
      Task task = new Task(() => _mailboxModule.UploadFile(mailboxRequest));
      _requestQueue.Add(task);
    }

    public Task<Tuple<bool, MidaNorException>> TestConnection(Guid clientId, MidaNorRequest request)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Rejected before queuing, so a null request throws on the caller's thread rather than
      // inside the task.
      if (request == null)
      {
        throw new ArgumentNullException("request");
      }

      Task<Tuple<bool, MidaNorException>> task = new Task<Tuple<bool, MidaNorException>>(() =>
      {
        Tuple<bool, MidaNorException> resultValue = null;
        // Module result: Item1 success flag, Item2 authentication Uri, Item3 error.
        Tuple<bool, Uri, MidaNorException> result = null;
        try
        {
          result = _mailboxModule.TestConnection(request);
        }
        catch (Exception exception)
        {
          LantavoTracer.TraceExceptionMessageAndType(exception, "TestConnection process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
          return new Tuple<bool, MidaNorException>(false, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
        }

        if (result.Item2 != null)
        {
          _resetEvent.Reset();
          _authenticationNeededAction(clientId, request, result.Item2);
          _resetEvent.Wait(_mailboxAuthenticationTimer);
          if (_resetEvent.IsSet)
          {
            try
            {
              result = _mailboxModule.TestConnection(request);
            }
            catch (Exception exception)
            {
              LantavoTracer.TraceExceptionMessageAndType(exception, "TestConnection process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
              return new Tuple<bool, MidaNorException>(false, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id));
            }
            if (result.Item2 != null)
            {
              resultValue = new Tuple<bool, MidaNorException>(false, result.Item3);
            }
            else
            {
              resultValue = new Tuple<bool, MidaNorException>(result.Item1, result.Item3);
            }
          }
          else
          {
            resultValue = new Tuple<bool, MidaNorException>(false, new MidaNorException(MidaNorExceptionType.AuthenticationCancelled, string.Empty, GetMailboxInfo().Id));
          }
        }
        else
        {
          resultValue = new Tuple<bool, MidaNorException>(result.Item1, result.Item3);
        }

        // Unlike GetParent, the status follows the success flag, so a false result without an
        // error still clears IsAuthenticated.
        SaveAuthenticatedStatus(resultValue.Item1);
        return resultValue;
      });

      _requestQueue.Add(task);

      return task;
    }

    public Task<MidaNorUploadHelper> PrepareFileUpload(string fileDestinationFolder, string fileName, string outputFileTypeExtension, bool doIncrementFileName)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Any exception is traced and turned into a null helper, so this task does not fault.
      Task<MidaNorUploadHelper> task = new Task<MidaNorUploadHelper>(() =>
      {
        try
        {
          return _mailboxModule.PrepareFileUpload(fileDestinationFolder, fileName, outputFileTypeExtension, doIncrementFileName);
        }
        catch (Exception exception)
        {
          LantavoTracer.TraceException(exception);
        }

        return null;
      });

      _requestQueue.Add(task);

      return task;
    }

    public string GetServerFullPath(ILantavoFileInfoBasic sourceFileInfoBasic)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Synchronous and outside the queue, so it can run while a queued task is blocked on
      // authentication.
      return _mailboxModule.GetServerFullPath(sourceFileInfoBasic);
    }

    public int GetMailboxTypeId()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Read straight from the module's current info, so it reflects any earlier UpdateMailboxInfo
      // copy.
      return _mailboxModule.MailboxInfo.MailboxTypeId;
    }

    public Task EmptyMailboxAsync()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // Exceptions fault the returned task; the consumer catches the wait failure and moves on to
      // the next request.
      Task task = new Task(() =>
      {
        _mailboxModule.EmptyMailbox();
      });

      _requestQueue.Add(task);

      return task;
    }

    public Task DeleteMailboxAsync()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      Task task = new Task(() =>
      {
        _mailboxModule.DeleteMailbox();
      });

      _requestQueue.Add(task);

      return task;
    }

    public Task<bool> ZipMailbox(string destinationArchiveName)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // The result comes straight from the module; exceptions fault the task rather than being
      // mapped to false.
      Task<bool> task = new Task<bool>(() => _mailboxModule.ZipMailbox(destinationArchiveName));
      _requestQueue.Add(task);

      return task;
    }

    public MidaNorInfo GetMailboxInfo()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      return _mailboxModule.MailboxInfo;
    }

    public Task<Tuple<bool, string, MidaNorException, string, string, int>> TestPath(Guid clientId, MidaNorRequest request)
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().FullName);
      }

      if (request == null)
      {
        throw new ArgumentNullException("request");
      }

      Task<Tuple<bool, string, MidaNorException, string, string, int>> task = new Task<Tuple<bool, string, MidaNorException, string, string, int>>(() =>
      {
        Tuple<bool, string, MidaNorException, string, string, int> resultValue = null;
        // In the module result the Uri sits at Item3 and the error at Item4; the returned tuple
        // drops the Uri, so every later item moves down one place.
        Tuple<bool, string, Uri, MidaNorException, string, string, int> result = null;
        try
        {
          result = _mailboxModule.TestPath(request);
        }
        catch (InvalidOperationException exception)
        {
          return new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, new MidaNorException(MidaNorExceptionType.InputError, exception.Message, GetMailboxInfo().Id), string.Empty, string.Empty, 0);
        }
        catch (Exception exception)
        {
          LantavoTracer.TraceExceptionMessageAndType(exception, "TestPath process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
          return new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id), string.Empty, string.Empty, 0);
        }

        if (result.Item3 != null)
        {
          _resetEvent.Reset();
          _authenticationNeededAction(clientId, request, result.Item3);
          _resetEvent.Wait(_mailboxAuthenticationTimer);
          if (_resetEvent.IsSet)
          {
            try
            {
              result = _mailboxModule.TestPath(request);
            }
            catch (InvalidOperationException exception)
            {
              return new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, new MidaNorException(MidaNorExceptionType.InputError, exception.Message, GetMailboxInfo().Id), string.Empty, string.Empty, 0);
            }
            catch (Exception exception)
            {
              LantavoTracer.TraceExceptionMessageAndType(exception, "TestPath process for the Mailbox '{1}' with the Id {0} ended with an exception.", GetMailboxInfo().Id, GetMailboxInfo().DisplayName);
              return new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, new MidaNorException(MidaNorExceptionType.Error, exception.Message, GetMailboxInfo().Id), string.Empty, string.Empty, 0);
            }
            if (result.Item3 != null)
            {
              // The failure shape used throughout: false, empty strings, 0 and the module's error.
              resultValue = new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, result.Item4, string.Empty, string.Empty, 0);
            }
            else
            {
              resultValue = new Tuple<bool, string, MidaNorException, string, string, int>(result.Item1, result.Item2, result.Item4, result.Item5, result.Item6, result.Item7);
            }
          }
          else
          {
            resultValue = new Tuple<bool, string, MidaNorException, string, string, int>(false, string.Empty, new MidaNorException(MidaNorExceptionType.AuthenticationCancelled, string.Empty, GetMailboxInfo().Id), string.Empty, string.Empty, 0);
          }
        }
        else
        {
          resultValue = new Tuple<bool, string, MidaNorException, string, string, int>(result.Item1, result.Item2, result.Item4, result.Item5, result.Item6, result.Item7);
        }

        // Uses the error slot, not the success flag, as TestConnection does.
        SaveAuthenticatedStatus(resultValue.Item3 == null);
        return resultValue;
      });

      _requestQueue.Add(task);

      return task;
    }
    #endregion

    #region Events
    //Download finished event
    public event EventHandler<LantavoDownloadFinishedEventArgs> DownloadFinished;

    /// <summary>
    /// Raised from the module's handler, on whatever thread the module raises its event.
    /// </summary>
    protected void OnDownloadFinished(MidaNorRequest request, bool successful)
    {
      LantavoNewToolsPortable.Raise(DownloadFinished, this, new LantavoDownloadFinishedEventArgs(request, successful));
    }

    //upload finished event
    public event EventHandler<LantavoUploadFinishedEventArgs> UploadFinished;

    protected void OnUploadFinished(MidaNorRequest request, bool successful)
    {
      LantavoNewToolsPortable.Raise(UploadFinished, this, new LantavoUploadFinishedEventArgs(request, successful));
    }

    /// <summary>
    /// A failed upload clears IsAuthenticated before the event is relayed; a successful one leaves
    /// the status as it is.
    /// </summary>
    void MailboxModule_UploadFinished(object sender, LantavoUploadFinishedEventArgs e)
    {
      if (e == null)
      {
        return;
      }

      if (!e.Successful)
      {
        SaveAuthenticatedStatus(false);
      }

      OnUploadFinished(e.Request, e.Successful);
    }

    /// <summary>
    /// Same handling as uploads: only failures touch the authenticated flag.
    /// </summary>
    void MailboxModule_DownloadFinished(object sender, LantavoDownloadFinishedEventArgs e)
    {
      if (e == null)
      {
        return;
      }

      if (!e.Successful)
      {
        SaveAuthenticatedStatus(false);
      }

      OnDownloadFinished(e.Request, e.Successful);
    }

    #endregion

    #region Workermethoden

    private void StartConsumer()
    {
      // LongRunning requests a dedicated thread, since this loop blocks for the wrapper's whole
      // lifetime.
      _consumerTask = Task.Factory.StartNew(() =>
      {
        // Blocks until a task is added; cancelling the token makes the enumeration throw
        // OperationCanceledException, which ends the loop.
        foreach (Task task in _requestQueue.GetConsumingEnumerable(_consumerCancellationToken.Token))
        {
          // Starting and then waiting before taking the next item is what runs queued requests
          // strictly one after another.
          task.Start();
          try
          {
            task.Wait();
          }
          catch (AggregateException)
          {
            // The fault stays on the request's own task; the next request still runs.
          }
        }
      },
        TaskCreationOptions.LongRunning);
    }

    private void SaveSecretAndToken(string secret, string token)
    {
      // Changes a copy; the module's own info is updated only if the callback writes it back.
      var updatedMailbox = new MidaNorInfo(_mailboxModule.MailboxInfo);
      // The secret is stored in UserName and the token in Password.
      updatedMailbox.UserName = secret;
      updatedMailbox.Password = token;

      _updateMailboxCallback(updatedMailbox, true);
    }

    /// <summary>
    /// Calls back only when the flag actually changes: with IsAuthenticated already set, true does
    /// nothing and false clears the flag and reports the copy.
    /// </summary>
    private void SaveAuthenticatedStatus(bool isAuthenticated)
    {
      var updatedMailbox = new MidaNorInfo(_mailboxModule.MailboxInfo);
      if (isAuthenticated && !updatedMailbox.Status.HasFlag(MidaNorStatus.IsAuthenticated))
      {
        updatedMailbox.Status |= MidaNorStatus.IsAuthenticated;
        _updateMailboxCallback(updatedMailbox, false);
      }
      else if (!isAuthenticated && updatedMailbox.Status.HasFlag(MidaNorStatus.IsAuthenticated))
      {
        updatedMailbox.Status &= ~MidaNorStatus.IsAuthenticated;
        _updateMailboxCallback(updatedMailbox, false);
      }
    }

    #endregion

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
      LantavoNewToolsPortable.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    #region IsBusy

    public const string IsBusyPropertyName = "IsBusy";

    private bool _isBusy;

    /// <summary>
    /// Raises PropertyChanged only when the value changes, so setting the same value twice raises
    /// it once.
    /// </summary>
    public bool IsBusy
    {
      get { return _isBusy; }
      set
      {
        if (_isBusy == value)
        {
          return;
        }

        _isBusy = value;
        OnPropertyChanged(IsBusyPropertyName);
      }
    }

    #endregion

    #region Dispose

    private bool _disposed;

    private void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        if (disposing)
        {
          if (_consumerCancellationToken != null)
          {
            // Cancellation wakes the consumer if it is blocked waiting for the next task.
            _consumerCancellationToken.Cancel();
            _consumerCancellationToken.Dispose();
            _consumerCancellationToken = null;
          }

          if (_consumerTask != null)
          {
            // Task.Dispose throws on a task that has not completed, so a consumer still running is
            // only released, not disposed.
            if (_consumerTask.IsCompleted)
            {
              _consumerTask.Dispose();
            }
            _consumerTask = null;
          }

          if (_resetEvent != null)
          {
            _resetEvent.Dispose();
            _resetEvent = null;
          }

          if (_requestQueue != null)
          {
            _requestQueue.Dispose();
            _requestQueue = null;
          }
        }

        // Set even when disposing is false; afterwards every guarded public method throws
        // ObjectDisposedException.
        _disposed = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      // Dispose(true) has already released everything, so no finalizer needs to run.
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
