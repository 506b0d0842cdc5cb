namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Transform functions can be added that will be applied to a database script before its run. 
/// Can be used for instance to modify script for database compatability.
/// </summary>
public class DBScriptTransformer
{
    /// <summary>
    /// Applied in the order they were added. Each one receives the previous one's output.
    /// </summary>
    private List<Func<string, string>> transformations = new();

    public void AddTransformation(Func<string, string> transformation)
    {
        this.transformations.Add(transformation);
    }

    public void Clear()
    {
        this.transformations.Clear();
    }

    /// <summary>
    /// Applies all tranformation function
    /// </summary>
    /// <param name="script">script to be altered</param>
    /// <returns>altered script</returns>
    public string Transform(string script)
    {
        // With no transformations registered, the script is returned unchanged.
        string transformed = script;
        foreach (Func<string, string> transform in transformations)
        {
            transformed = transform(transformed);
        }

        return transformed;
    }
}
