namespace SelveNor
{
    /// <summary>
    /// The library's entry points for the program, over one class factory.
    /// </summary>
    public class CoreLogic
    {
        public CoreLogic(IClassFactory factory)
        {
            Factory = factory;
            TracingModule = new TracingModule();
            EmailParser = new EmailParser();
        }

        public IClassFactory Factory { get; }

        public TracingModule TracingModule { get; }

        public EmailParser EmailParser { get; }
    }
}
