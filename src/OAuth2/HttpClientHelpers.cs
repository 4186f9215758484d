/*
 * Builds request URIs and turns HTTP responses into results. The three response readers follow one
 * pattern. A success status returns the parsed body, or null or default when Content is null. A
 * 401 throws MidaNorUnauthorizedException, and any other status throws MidaNorGenericException
 * with the status name, so callers need to handle just these two types. Bodies are read
 * synchronously by blocking on Result. A multipart boundary generator, a stream copier and a small
 * folder-and-file pair sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using De.Lantavo.Common;
using De.MidaNor.CustomExceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace De.MidaNor.OAuth2
{
    public static class HttpClientHelpers
    {
        /// <summary>
        /// The boundary is a fixed dash prefix followed by four non-negative random ints in
        /// invariant culture. For example, draws of 17, 4021, 9 and 733 append 1740219733, with no
        /// separators or signs.
        /// </summary>
        public static string CreateMultipartBoundary()
        {
            var random = new Random();
            var boundary = new StringBuilder();

            boundary.Append("---------------------------");
            boundary.Append(random.Next().ToString(CultureInfo.InvariantCulture));
            boundary.Append(random.Next().ToString(CultureInfo.InvariantCulture));
            boundary.Append(random.Next().ToString(CultureInfo.InvariantCulture));
            boundary.Append(random.Next().ToString(CultureInfo.InvariantCulture));

            return boundary.ToString();
        }

        /// <summary>
        /// The shorter overloads pass null for path and parameters, and the full overload skips
        /// both when they are null.
        /// </summary>
        public static Uri BuildUriWithParameters(Uri basisUrl)
        {
            return BuildUriWithParameters(basisUrl, null, null);
        }

        public static Uri BuildUriWithParameters(Uri basisUrl, string path)
        {
            return BuildUriWithParameters(basisUrl, path, null);
        }

        public static Uri BuildUriWithParameters(Uri basisUrl, string path, Dictionary<string, string> parameters)
        {
            var uriBuilder = new UriBuilder(basisUrl);
            // The path is appended, not replaced, so the slash between the two parts must come
            // from one of them. For example, base path /api/ plus v1/files gives /api/v1/files.
            if (!string.IsNullOrEmpty(path))
            {
                uriBuilder.Path += path;
            }

            // Port -1 makes UriBuilder emit no port, so the scheme's default port is used and any
            // explicit port in basisUrl is dropped.
            uriBuilder.Port = -1;
            if (parameters != null)
            {
                // Existing query pairs are parsed first, so parameters add to or overwrite them
                // key by key instead of replacing the whole query. ToString then URL-encodes the
                // result.
                var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                foreach (var parameter in parameters)
                    query[parameter.Key] = parameter.Value;
                uriBuilder.Query = query.ToString();
            }
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Only 200 and 201 count as success. A 401 becomes MidaNorUnauthorizedException; every
        /// other status throws MidaNorGenericException with the status name as its message. The
        /// body is read by blocking on Result.
        /// </summary>
        public static T TryDeserializeResponse<T>(HttpResponseMessage httpResponse)
        {
            if (httpResponse == null) throw new ArgumentNullException(LantavoNewToolsPortable.GetMemberName(() => httpResponse));

            if (httpResponse.StatusCode == HttpStatusCode.OK ||
                httpResponse.StatusCode == HttpStatusCode.Created)
            {
                if (httpResponse.Content != null)
                    return JsonConvert.DeserializeObject<T>(httpResponse.Content.ReadAsStringAsync().Result);
                // A success status with no Content yields default(T): null for reference types and
                // the zero value for value types.
                return default(T);
            }
            if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                throw new MidaNorUnauthorizedException();
            throw new MidaNorGenericException(httpResponse.StatusCode.ToString());
        }

        /// <summary>
        /// Unlike TryDeserializeResponse, only 200 counts as success here; a 201 throws
        /// MidaNorGenericException.
        /// </summary>
        public static byte[] TryGetResponseRawBytes(HttpResponseMessage httpResponse)
        {
            if (httpResponse == null) throw new ArgumentNullException(LantavoNewToolsPortable.GetMemberName(() => httpResponse));

            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                if (httpResponse.Content != null)
                    return httpResponse.Content.ReadAsByteArrayAsync().Result;
                // Null here means success with no Content, distinct from the exceptions thrown on
                // failure.
                return null;
            }
            if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                throw new MidaNorUnauthorizedException();
            throw new MidaNorGenericException(httpResponse.StatusCode.ToString());
        }

        /// <summary>
        /// Uses the same status rules as TryGetResponseRawBytes. JObject.Parse throws a
        /// JsonReaderException if the body is not a JSON object, for example an array.
        /// </summary>
        public static JObject TryGetResponseGenericObject(HttpResponseMessage httpResponse)
        {
            if (httpResponse == null) throw new ArgumentNullException(LantavoNewToolsPortable.GetMemberName(() => httpResponse));

            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                if (httpResponse.Content != null)
                    return JObject.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                return null;
            }
            if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                throw new MidaNorUnauthorizedException();
            throw new MidaNorGenericException(httpResponse.StatusCode.ToString());
        }

        /// <summary>
        /// Copies from the stream's current position into memory in 16 KB chunks until Read returns
        /// 0. Read may return fewer bytes than requested, which the loop tolerates. Assuming full
        /// reads, a 40000-byte stream arrives as 16384 + 16384 + 7232. The input stream is not
        /// disposed.
        /// </summary>
        public static byte[] ReadToEnd(System.IO.Stream input)
        {
            if (input == null) throw new ArgumentNullException(LantavoNewToolsPortable.GetMemberName(() => input));

            var buffer = new byte[16*1024];
            using (var ms = new System.IO.MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Mutable pair of a folder and a file name with extension, with no validation or path joining
    /// of its own.
    /// </summary>
    public class TargetFileInfo
    {
        public string TargetFolder { get; set; }
        public string FileNameWithExtension { get; set; }
    }
}
