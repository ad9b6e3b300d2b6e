namespace SelveNor
{
    /// <summary>
    /// Registers one part's services; ClassFactory.Bootstrap calls Preregister, Register and Load
    /// on every service of a bootstrapper, in that order.
    /// </summary>
    public interface IClassFactoryAssemblyService
    {
        void Preregister();

        void Register(IClassFactory factory);

        void Load(IClassFactory factory);
    }
}
