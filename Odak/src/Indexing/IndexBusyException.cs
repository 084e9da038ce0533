namespace Odak.Indexing;

/// <summary>İndeks başka bir bilgisayarda ya da işlemde işlendiği için işlem yapılamıyor.</summary>
public class IndexBusyException : Exception
{
    public IndexBusyException(string message)
        : base(message)
    {
    }
}
