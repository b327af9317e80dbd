/*
 * Response body carrying one optional screenshot location string.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public class ScreenshotLocationResponse
{
   public string? Location { get; set; }
}
