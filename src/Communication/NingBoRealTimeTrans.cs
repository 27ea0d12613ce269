/*
 * Holds plain configuration data: a device identifier and a list of data entries, each with a name
 * and an id.
 */
namespace PelteTor.Communication
{
    public class NingBoDataCfg
    {
        public string Name = "";
        public string Id = "";
    }
    public class NingBoUsrCfg
    {
        public string DeviceId = "";
        public System.Collections.Generic.List<NingBoDataCfg> DataList = new System.Collections.Generic.List<NingBoDataCfg>();
    }
}
