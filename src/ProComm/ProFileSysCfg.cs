/*
 * Empty configuration type that ProFileTrans loads from the system config file or creates as a
 * default.
 */
namespace PelteTor.Communication
{
    public class ProFileSysCfg
    {
        public ProFileSysCfg()
        {
        }
    }
}
