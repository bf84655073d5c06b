using System;
using System.Collections.Generic;
using System.Linq;

namespace SecondScreen.Services.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gives "?key=value&amp;..." with each value escaped for a URL.
        /// </summary>
        public static string ToQueryString(this Dictionary<string, string> queryString)
        {
            return "?" + string.Join("&", queryString.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)));
        }
    }
}
