/*
 * Declares FanDataEx, a plain holder that pairs one fan's item id and device info with its
 * collection time and a testable flag.
 */
using System;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins
{
    #region ExtendedInfoClasses
    public class FanDataEx
    {
        public string ItemId { get; set; }
        public DateTimeOffset CollectionTime { get; set; }
        public FanDeviceInfo Info { get; set; }
        public bool IsTestable { get; set; }
    }
    #endregion
}
