/// <summary>
/// Carries a Base64 captcha image, its retry count and a gateway activity id.
/// </summary>
public class CaptchaImage
{
    public string? GatewayCallActivityId { get; set; }
    public string? CaptchaImageBase64 { get; set; }
    public int CaptchaRetryCounter { get; set; }
}
