/*
 * String constants naming call actions. Most use nameof, so each value equals its identifier, and
 * renaming such a constant changes the string that is sent and matched.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;

public static class CallActionTypes
{
    public const string CaptchaSplash = nameof(CaptchaSplash);
    public const string CaptchaResult = nameof(CaptchaResult);
    /// <summary>
    /// This constant's value is not its own name. Code that compares strings must use
    /// "ToggleRaiseHand", not "RaiseHand".
    /// </summary>
    public const string RaiseHand = "ToggleRaiseHand";
    public const string ControlsPageQR = nameof(ControlsPageQR);
    public const string PostScanControlsPageQR = nameof(PostScanControlsPageQR);
    public const string ChangeLayout = nameof(ChangeLayout);
    public const string ViewRoster = nameof(ViewRoster);
    public const string ViewChat = nameof(ViewChat);
    public const string ClosedCaptions = nameof(ClosedCaptions);
    public const string ThumbsUpEmoji = nameof(ThumbsUpEmoji);
    public const string LoveEmoji = nameof(LoveEmoji);
    public const string ApplauseEmoji = nameof(ApplauseEmoji);
    public const string LaughEmoji = nameof(LaughEmoji);
    public const string LowerHand = nameof(LowerHand);

}
