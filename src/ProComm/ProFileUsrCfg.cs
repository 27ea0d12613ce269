/*
 * User export settings: Type picks the writer in ProFileTrans.Init, Path is the output folder, and
 * each format has its own sub-settings.
 */
namespace PelteTor.Communication
{
    public class ProFileUsrCfg
    {
        public ProFileType Type;
        public string Path = "";
        public NingBoUsrCfg NingBo = new NingBoUsrCfg();
        public AMAUsrCfg AMA = new AMAUsrCfg();
        public FuJianUsrCfg FuJian = new FuJianUsrCfg();
        public AgilentUsrCfg Agilent = new AgilentUsrCfg();
    }
}
