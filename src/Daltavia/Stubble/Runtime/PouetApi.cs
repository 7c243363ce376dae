/*
 * Queries a JSON web API over HTTP and deserializes the replies into result types. Every query
 * goes through TryGetResult, which downloads with a five-second timeout, parses with
 * DataContractJsonSerializer and turns any exception into a result flagged as an error. As a
 * result, the public methods report failure through their bool instead of throwing.
 * TryGetSingleProd chains two requests: it lists a group's prods, keeps those whose names match a
 * pattern, and fetches details only when exactly one remains.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    public class PouetApi
    {

        #region Constants

        public const int SpacePigsId = 4620;
        public const int SyvidorId = 1589;
        /// <summary>
        /// The appSetting PouetApi of the config, or else the real service.
        /// </summary>
        private static readonly string PouetApiV1 = System.Configuration.ConfigurationManager.AppSettings["PouetApi"] ?? "http://api.pouet.net/v1";
        private const double DefaultTimeoutInSeconds = 5;

        #endregion

        #region Static methods
        public static bool TryGetGroup(int groupId, out GroupResult result)
        {
            return TryGetResult($"{PouetApiV1}/group/?id={groupId}", out result);
        }

        public static bool TryGetProd(int prodId, out ProdResult result)
        {
            return TryGetResult($"{PouetApiV1}/prod/?id={prodId}", out result);
        }

        public static bool TryGetComments(int prodId, out ProdResult result)
        {
            return TryGetResult($"{PouetApiV1}/prod/comments?id={prodId}", out result);
        }

        public static bool TryGetSingleProd(int groupId, string regexPattern, out Prod prod)
        {
            GroupResult groupResult;
            if (TryGetGroup(groupId, out groupResult))
            {
                // Matching is case-insensitive and culture-invariant. IgnorePatternWhitespace
                // means unescaped spaces in the pattern are ignored, and Singleline lets "." match
                // newlines.
                Regex regex = new Regex(regexPattern, RegexOptions.IgnoreCase
                                                      | RegexOptions.IgnorePatternWhitespace
                                                      | RegexOptions.Singleline
                                                      | RegexOptions.CultureInvariant
                );

                if (groupResult?.Group?.Prods != null)
                {
                    // Null prods and null names are tested as an empty string. Zero or several
                    // matches fail: for example, a pattern matching two names in the group returns
                    // false without a second request.
                    var prods = groupResult.Group.Prods.Where(p => regex.IsMatch(p?.Name ?? "")).ToArray();
                    ProdResult prodResult;
                    if (prods.Length == 1 && TryGetProd(prods[0].Id, out prodResult))
                    {
                        prod = prodResult.Prod;
                        return true;
                    }
                }
            }
            prod = null;
            return false;
        }

        private static bool TryGetResult<TResult>(string address, out TResult result)
            where TResult : Result, new()
        {
            try
            {
                using (TimeoutEnabledWebClient webClient = new TimeoutEnabledWebClient { Timeout = TimeSpan.FromSeconds(DefaultTimeoutInSeconds) })
                using (var stream = PouetApi.GenerateStreamFromString(webClient.DownloadString(address)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TResult));
                    // A reply that does not deserialize to TResult leaves result null, which the
                    // return treats as failure.
                    result = serializer.ReadObject(stream) as TResult;
                }
            }
            catch (Exception e)
            {
                result = new TResult() {
                    Error = true,
                    Exception = e,
                };
            }
            // The result's own Success decides the outcome, and a null result counts as false.
            return result?.Success ?? false;
        }

        public static Stream GenerateStreamFromString(string json)
        {
            var stream = new MemoryStream();
            // leaveOpen is true so disposing the writer does not close the memory stream, and the
            // position is reset so the caller reads from the start. The caller owns and disposes
            // the returned stream, and the encoding writes no byte-order mark.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 512, true))
            {
                writer.Write(json);
                writer.Flush();
                stream.Position = 0;
                return stream;
            }
        }

        #endregion
    }
}
