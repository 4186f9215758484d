// Stand-in for the maker's common library, which can't be had; it holds only the members this
// project calls.
namespace De.Lantavo.Common.FileSystem
{
    /// <summary>
    /// A file or folder of a mailbox, passed through to the module unchanged.
    /// </summary>
    public interface ILantavoFileInfoBasic
    {
    }
}
