// Stand-in for the maker's common library, which can't be had; it holds only the members this
// project calls.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;

namespace De.Lantavo.Common
{
    public enum LantavoDeviceType
    {
    }

    public class LantavoAuthenticationNeededEventArgs : EventArgs
    {
    }

    public class LantavoDownloadFinishedEventArgs : EventArgs
    {
        public LantavoDownloadFinishedEventArgs(MidaNorRequest request, bool successful)
        {
            this.Request = request;
            this.Successful = successful;
        }

        public MidaNorRequest Request { get; private set; }

        public bool Successful { get; private set; }
    }

    public class LantavoUploadFinishedEventArgs : EventArgs
    {
        public LantavoUploadFinishedEventArgs(MidaNorRequest request, bool successful)
        {
            this.Request = request;
            this.Successful = successful;
        }

        public MidaNorRequest Request { get; private set; }

        public bool Successful { get; private set; }
    }

    public static class LantavoTracer
    {
        public static void TraceException(Exception exception)
        {
            Trace.TraceError("{0}: {1}", exception.GetType().FullName, exception.Message);
        }

        /// <summary>
        /// Writes the message formatted from format and args, followed by the exception's type and
        /// message.
        /// </summary>
        public static void TraceExceptionMessageAndType(Exception exception, string format, params object[] args)
        {
            Trace.TraceError("{0} {1}: {2}", string.Format(format, args), exception.GetType().FullName, exception.Message);
        }
    }

    public static class LantavoNewToolsPortable
    {
        public static void Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void Raise(PropertyChangedEventHandler handler, object sender, PropertyChangedEventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Returns the name of the member the expression reads, so () => value gives "value".
        /// </summary>
        public static string GetMemberName<T>(Expression<Func<T>> memberExpression)
        {
            return ((MemberExpression)memberExpression.Body).Member.Name;
        }
    }
}
