// Stand-in for the TechHub common data types: datatype metadata and the common format of collected data.
namespace Torritix.TechHub.Metadata
{
    public record DatatypeMetadata(Guid DatatypeGuid, string Name);
}

namespace Torritix.TechHub.Common
{
    using Torritix.TechHub.Metadata;

    public class CommodityDataCommonFormat
    {
        public DatatypeMetadata Metadata { get; set; }
        public object Data { get; set; }
        public string DeviceID { get; set; }
        public bool IsTested { get; set; }

        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object data, string deviceID, bool isTested) =>
            new() { Metadata = metadata, Data = data, DeviceID = deviceID, IsTested = isTested };
    }
}
