/*
 * Factory contract that lists the supported mailbox type ids, maps an id to its MidaNorType, fills
 * in a MidaNorInfo, and builds wrapped mailbox modules from callbacks for authentication and info
 * updates.
 */
using System;
using System.Collections.Generic;
using De.Lantavo.Common;

namespace De.MidaNor
{
    public interface IMidaNorFactory
    {
        IEnumerable<int> MailboxTypeIds { get; }

        MidaNorModuleWrapper CreateMailbox(
            MidaNorInfo mailboxInfo,
            string rootPath,
            Action<Guid, MidaNorRequest, Uri> authenticationCallback,
            Action<MidaNorInfo, bool> updateMailboxCallback,
            int mailboxAuthenticationTimer);

        MidaNorType MailboxType(int mailboxTypeId);

        void AutoCompleteMailboxInfo(MidaNorInfo mailboxInfo);
    }
}
