/*
 * Data carrier identifying a screenshot by user id, environment id, capture time and sequence
 * number. Create sets all four properties in one call.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
   public string? OpenIdConnectUserId { get; set; }
   public string? EnvironmentId { get; set; }
   public DateTimeOffset ScreenshotTime { get; set; }
   public long Sequence { get; set; }

   public static ScreenshotDocumentsResource Create(string? OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
   {
      return new ScreenshotDocumentsResource {OpenIdConnectUserId = OpenIdConnectUserId, EnvironmentId = environmentId, ScreenshotTime = screenshotTime, Sequence = sequence};
   }
}
