namespace Common.Interfaces
{
    /// <summary>
    /// Marks a class whose properties tagged with LogItem are written when it is logged.
    /// </summary>
    public interface ILogSupported
    {
    }
}
