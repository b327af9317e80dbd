/*
 * Streams an async sequence to a stream as newline-delimited JSON. Each item is serialized
 * compactly and followed by a newline, then the stream is flushed so a reader gets each line as it
 * arrives. The enumerator is disposed even when enumeration or writing throws.
 */
using System.Text;
using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
   private static readonly byte[] NewLine = UTF8Encoding.UTF8.GetBytes("\n");

   public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
   {
      var enumerator = items.WithCancellation(cancellationToken).GetAsyncEnumerator();
      try
      {
         while (await enumerator.MoveNextAsync())
         {
            // Serialization is passed CancellationToken.None, so cancellation only takes effect
            // while enumerating, writing the newline or flushing.
            await JsonSerializer.SerializeAsync(stream, enumerator.Current, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
         }
      }
      finally
      {
         await enumerator.DisposeAsync();
      }
   }
}
