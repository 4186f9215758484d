// Stand-in for the maker's common library, which can't be had; it holds only the members this
// project calls.
using System;

namespace De.Lantavo.Common
{
    [Flags]
    public enum MidaNorStatus
    {
        None = 0,
        IsAuthenticated = 1
    }

    public class MidaNorInfo
    {
        public MidaNorInfo()
        {
        }

        public MidaNorInfo(MidaNorInfo source)
        {
            this.CopyContentFrom(source, false);
        }

        public int Id { get; set; }

        public string DisplayName { get; set; }

        public int MailboxTypeId { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public MidaNorStatus Status { get; set; }

        /// <summary>
        /// Copies every property from source; the Id only when ignoreId is false.
        /// </summary>
        public void CopyContentFrom(MidaNorInfo source, bool ignoreId)
        {
            if (!ignoreId)
            {
                this.Id = source.Id;
            }

            this.DisplayName = source.DisplayName;
            this.MailboxTypeId = source.MailboxTypeId;
            this.UserName = source.UserName;
            this.Password = source.Password;
            this.Status = source.Status;
        }
    }

    public class MidaNorRequest
    {
        public Guid RequestId { get; set; }
    }

    public class MidaNorObject
    {
    }

    public class MidaNorType
    {
    }

    public enum MidaNorExceptionType
    {
        Error,
        AuthenticationCancelled,
        InputError
    }

    public class MidaNorException : Exception
    {
        public MidaNorException(MidaNorExceptionType exceptionType, string message, int mailboxId)
            : base(message)
        {
            this.ExceptionType = exceptionType;
            this.MailboxId = mailboxId;
        }

        public MidaNorExceptionType ExceptionType { get; private set; }

        public int MailboxId { get; private set; }
    }
}
