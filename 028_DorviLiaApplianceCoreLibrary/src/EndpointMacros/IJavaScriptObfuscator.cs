namespace DorviLia.Appliance.Core.Library.EndpointMacros;

// This interface defines methods for obfuscating JavaScript code before deploying and more.
public interface IJavaScriptObfuscator
{
    /// <summary>
    /// The file variant reads from inputPath. The content variant works on text in memory and
    /// returns the result.
    /// </summary>
    Task ObfuscateFileAsync(string inputPath, string outputPath);
    Task<string> ObfuscateContentAsync(string inputContent, string outputPath);
    bool IsEnabled { get; }
}
