/*
 * Adapts a WriteHandler delegate to ILogProvider; LogManager uses it to fan each entry out to
 * every registered provider.
 */
namespace Styx.Logging
{
  class FakeLogProvider : ILogProvider
  {
    private readonly WriteHandler _writeHandler;

    public FakeLogProvider(WriteHandler handler)
    {
      _writeHandler = handler;
    }

    #region ILogProvider Members

    public void Write(Severity severity, Category category, string component, string message, string extendedInfo, string stack, int threadId)
    {
      // A null handler turns every write into a no-op.
      if (_writeHandler != null)
        _writeHandler(severity, category, component, message, extendedInfo, stack, threadId);
    }

    #endregion
  }
}
