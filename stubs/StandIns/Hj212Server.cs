// PLACEHOLDER: verb 'hj212-server', to be written.
namespace StandIns
{
    public static class Hj212Server
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
