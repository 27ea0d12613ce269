// PLACEHOLDER: verb 'adam4024', to be written.
namespace StandIns
{
    public static class Adam4024
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
