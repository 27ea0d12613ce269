// PLACEHOLDER: verb 'workstation', to be written.
namespace StandIns
{
    public static class Workstation
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
