/*
 * Holds where an upload goes: whether a temporary path is needed, that temporary path, and the
 * final file name, full path and mailbox id. Every value is set once in the constructor, and the
 * private setters keep them read-only to callers.
 */
namespace De.MidaNor
{
    public class MidaNorUploadHelper
    {
        public MidaNorUploadHelper(
            bool tempFilePathNeeded,
            string tempFullFilePath,
            string finalFileNameWithExtension,
            string finalFullFilePath,
            int finalMailboxId)
        {
            this.TemporaryFilePathNeeded = tempFilePathNeeded;
            this.TemporaryFullFilePath = tempFullFilePath;
            this.FinalFileNameWithExtension = finalFileNameWithExtension;
            this.FinalFullFilePath = finalFullFilePath;
            this.FinalMailboxId = finalMailboxId;
        }

        public bool TemporaryFilePathNeeded { get; private set; }

        public string TemporaryFullFilePath { get; private set; }

        public string FinalFileNameWithExtension { get; private set; }

        public string FinalFullFilePath { get; private set; }

        public int FinalMailboxId { get; private set; }
    }
}
