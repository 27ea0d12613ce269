/*
 * Holds no state; ProFileTrans locks one instance around each background refresh.
 */
namespace PelteTor.Communication
{
    public class ProFileStatus
    {
        public ProFileStatus()
        {
        }
    }
}
