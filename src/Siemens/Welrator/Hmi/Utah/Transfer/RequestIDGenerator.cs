/*
 * Hands out request IDs from a lock-guarded counter, so concurrent readers of NextId each get a
 * distinct value until it wraps.
 */
using System;


namespace Siemens.Welrator.Hmi.Utah.Transfer
{
  /// <summary>
  /// Generation of unique request IDs.
  /// </summary>
  public sealed class RequestIDGenerator : IDisposable
  {
    readonly object idRoot = new object();
    int newID = 0;

    public int NextId
    {
      get
      {
        lock (idRoot)
        {
          // At Int32.MaxValue the counter wraps to 1 rather than 0, so IDs stay positive and the
          // first read returns 1.
          if (newID == Int32.MaxValue)
            newID = 1;
          else
            ++newID;
          return newID;
        }
      }
    }

    public void Dispose()
    {
    }
  }
}
