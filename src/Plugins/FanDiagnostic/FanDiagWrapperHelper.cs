/*
 * Adapts the fan diagnostic wrapper to the shared helper contract. Each override forwards to one
 * wrapper instance that lives as long as this helper, converts tuple results into DiagResultInfo,
 * and pulls item ids out of the configuration text.
 */
using Torritix.TechHub.Common.Utilities.Helpers;
using System.Collections.Generic;
using Torritix.TechHub.DiagnosticResults;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.Common.DiagWrapper.Helper;

namespace Torritix.TechHub.Plugins
{
    internal class FanDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly FanDiag.DiagWrapper _wrapper = new();
        /// <summary>
        /// The greedy first group makes the capture the second-to-last comma field of each line, so
        /// for "a,b,c,d" group 1 is "c". Lines with fewer than two commas yield no match.
        /// </summary>
        private static readonly string _pattern = ".*,(.*),.*";

        public override List<string> GetValidItemIds()
        {
            var regex = new Regex(_pattern);
            return regex.Matches(_wrapper.GetConfiguration()).Select(m => m.Groups[1]?.Value).ToList();
        }
        

        public override List<DiagResultInfo> GetResultList()
        {
            return _wrapper.GetResultList()
                .Select(info => new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5))
                .ToList();
        }

        public override bool Run(int testCase, string itemId, RunTestCallback callback)
        {
            return _wrapper.RunTest(testCase, itemId, callback);
        }

        public override string GetResultsString()
        {
            return _wrapper.GetResults();
        }

        public override void SetCancelFlag(bool flag)
        {
            _wrapper.SetCancelFlag(flag);
        }
    }
}
