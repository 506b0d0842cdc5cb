/*
 * Result of an import: a success flag and a message.
 */
namespace DorviLia.ConfigTool.Models;

public class ImportResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
