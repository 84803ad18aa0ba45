/*
 * Fetches a numeric seed for a unique id with a blocking HTTP GET, showing a wait cursor
 * meanwhile, and reads it from the reply body; 0 means no seed.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal static class CloudConnection
    {
        public static uint GetMACAddressSeed(string uniqueId)
        {
            try
            {
                using (WaitCursor.EnableAndLock())
                {
                    using HttpClient httpClient = new HttpClient();
                    using HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, $"https://www.service.example/api/service/macId/{uniqueId}");
                    using HttpResponseMessage sendResponse = httpClient.Send(httpRequest);
                    using StreamReader content = new StreamReader(sendResponse.Content.ReadAsStream());

                    string result = content.ReadToEnd();

                    var match = macIdRegex_.Match(result);
                    if (!match.Success)
                        return 0;

                    // A body of {"macId":42} yields 42; digits beyond the uint range make Parse
                    // throw, which the catch turns into 0.
                    return uint.Parse(match.Groups["seed"].ValueSpan, NumberStyles.Integer);
                }
            }
            catch
            {
                // Any failure, including network errors, also returns 0, so callers cannot tell it
                // apart from a real seed of 0.
                return 0;
            }
        }

        /// <summary>
        /// Anchored at both ends, so the body must be exactly this object with no whitespace or
        /// extra fields.
        /// </summary>
        private static readonly Regex macIdRegex_ = new Regex("^\\{\"macId\":(?'seed'([0-9]+))\\}$");
    }
}
