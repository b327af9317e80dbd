/*
 * Hands out one async lock per key, with keys compared by ordinal rules, case-sensitive or not. A
 * key's semaphore lives only while someone holds or waits for it.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key: holders of the same key wait for each other, other keys don't.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
   /// <summary>
   /// Users counts the holder and the waiters; the entry goes when it drops to zero, so unused keys
   /// are not kept.
   /// </summary>
   private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
      new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

   public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
   {
      SemaphoreSlim semaphore;
      lock (_locks)
      {
         var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1), Users: 0);
         semaphore = entry.Semaphore;
         // Counted before waiting, so a releasing holder never removes a semaphore someone still
         // waits on.
         _locks[key] = (semaphore, entry.Users + 1);
      }

      try
      {
         await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
      }
      catch
      {
         // A cancelled wait lowers the count but releases nothing, as it never got the semaphore.
         Release(key, false);
         throw;
      }
      return new Releaser(() => Release(key, true));
   }

   private void Release(string key, bool acquired)
   {
      lock (_locks)
      {
         var (semaphore, users) = _locks[key];
         if (users == 1)
            _locks.Remove(key);
         else
            _locks[key] = (semaphore, users - 1);
         if (acquired)
            semaphore.Release();
      }
   }

   private sealed class Releaser(Action release) : IDisposable
   {
      public void Dispose() => release();
   }
}
