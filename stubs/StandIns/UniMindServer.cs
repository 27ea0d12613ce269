// PLACEHOLDER: verb 'unimind-server', to be written.
namespace StandIns
{
    public static class UniMindServer
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
